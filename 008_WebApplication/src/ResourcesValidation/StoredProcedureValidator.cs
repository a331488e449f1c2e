/*
 * Validates a stored procedure resource: Name and Alias must both be non-empty. Each of them is
 * limited to 24 characters only when it has visible content, so a blank value reports just the
 * empty-value message.
 */
using FluentValidation;
using System.Linq.Expressions;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class StoredProcedureValidator : BaseValidator<StoredProcedureResource>
    {
        public StoredProcedureValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Name)).WithName("名称")
                    .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.Alias).NotEmpty().WithName("别名").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Alias).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Alias)).WithName("别名")
                    .WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
