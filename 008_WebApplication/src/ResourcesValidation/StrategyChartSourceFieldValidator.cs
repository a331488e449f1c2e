/*
 * Requires a chart source field's RawExpression and limits it to 4000 characters.
 */
using FluentValidation;
using System;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class StrategyChartSourceFieldValidator : BaseValidator<StrategyChartSourceFieldResource>
    {
        public StrategyChartSourceFieldValidator()
        {
            RuleFor(o => o.RawExpression).NotEmpty().WithName("填充字段").WithMessage("{PropertyName}不能为空");

            // Because of the When guard, a blank expression reports only the NotEmpty failure,
            // while a 4001-character expression fails only this rule.
            RuleFor(o => o.RawExpression).MaximumLength(4000).When(o => !String.IsNullOrWhiteSpace(o.RawExpression)).WithName("填充字段").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
