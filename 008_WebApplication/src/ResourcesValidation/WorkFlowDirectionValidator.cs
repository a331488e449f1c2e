/*
 * Validates one workflow link. Both endpoint nodes must be set, and each data transfer mapping on
 * the link must pass WorkFlowDataTransferValidator. The optional message and raw condition are
 * length-limited, and the condition is also screened by ValidationInternal.NoInvalidSqlSymbol.
 */
using System;
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class WorkFlowDirectionValidator : BaseValidator<WorkFlowDirectionResource>
    {
        public WorkFlowDirectionValidator()
        {
            RuleFor(o => o.From)
                .NotNull()
                .WithName("流程流向")
                .WithMessage("{PropertyName}的来源结点不能为空");

            RuleFor(o => o.To)
                .NotNull()
                .WithName("流程流向")
                .WithMessage("{PropertyName}的目标结点不能为空");

            // Each mapping in the list is checked by the nested validator, so its errors are
            // reported against that element.
            RuleForEach(o => o.DataTransfers)
                .SetValidator(new WorkFlowDataTransferValidator());

            RuleFor(o => o.Message)
                .MaximumLength(128)
                .When(o => !String.IsNullOrWhiteSpace(o.Message))
                .WithName("提示内容")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            // The limit is 4000 characters. Like the message rule, this limit and the symbol check
            // below are skipped when the condition is null or blank, so an empty condition is
            // accepted.
            RuleFor(o => o.RawCondition)
                .MaximumLength(1000 * 4)
                .When(o => !String.IsNullOrWhiteSpace(o.RawCondition))
                .WithName("判断条件")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.RawCondition)
                .Must(ValidationInternal.NoInvalidSqlSymbol)
                .When(o => !String.IsNullOrWhiteSpace(o.RawCondition))
                .WithName("判断条件")
                .WithMessage("{PropertyName}包含非法字符");
        }
    }
}
