/*
 * Checks a DataSpecCheckNodeResource's Item: it must not be empty and may hold at most 24
 * characters, with both errors shown under the display name 节点名称.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class DataSpecCheckNodeValidator : BaseValidator<DataSpecCheckNodeResource>
    {
        public DataSpecCheckNodeValidator()
        {
            RuleFor(o => o.Item)
                .NotEmpty()
                .WithName("节点名称")
                .WithMessage("{PropertyName}不能为空");

            // The When guard skips the length check for a null or whitespace-only Item, so such
            // input gets only the emptiness error.
            RuleFor(o => o.Item).
                MaximumLength(24)
                .When(o => !string.IsNullOrWhiteSpace(o.Item))
                .WithName("节点名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
