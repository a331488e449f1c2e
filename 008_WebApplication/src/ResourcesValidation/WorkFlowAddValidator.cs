/*
 * Validates a new workflow resource. Its Name must be non-empty and at most 24 characters, and
 * each of the two rules reports its own message under the same display name.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class WorkFlowAddValidator : BaseValidator<WorkFlowAddResource>
    {
        public WorkFlowAddValidator()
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
