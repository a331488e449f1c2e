/*
 * Applies the same Name rules as the add validator to a workflow attribute resource. The name must
 * be non-empty and at most 24 characters, and each failed rule gives its own message.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class WorkFlowAttributeValidator : BaseValidator<WorkFlowAttributeResource>
    {
        public WorkFlowAttributeValidator()
        {
            RuleFor(o => o.Name)
                .NotEmpty()
                .WithName("流程名称")
                .WithMessage("{PropertyName}不可为空");

            RuleFor(o => o.Name)
                .MaximumLength(24)
                .WithName("流程名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
