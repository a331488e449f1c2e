/*
 * Validates the RawExpression of a view combine fill: null or blank is allowed, and otherwise it
 * is limited to 4000 characters.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Renvevio.Resources;
using WebApplication.Services;

namespace WebApplication.ResourcesValidation
{
    public class ViewCombineFillValidator : BaseValidator<ViewCombineFillResource>
    {
        public ViewCombineFillValidator() : base()
        {
            RuleFor(o => o.RawExpression).MaximumLength(4000)
                .When(o => !string.IsNullOrWhiteSpace(o.RawExpression))
                .WithName("输出表达式").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
