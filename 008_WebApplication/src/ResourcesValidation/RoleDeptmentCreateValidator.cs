/*
 * Validates the Name of a RoleDepartmentCreateRequest: it is required and may hold at most 24
 * characters, with errors shown under 角色名称.
 */
using FluentValidation;
using WebApplication.ResourcesRequest;

namespace WebApplication.ResourcesValidation
{
    public class RoleDeptmentCreateValidator : BaseValidator<RoleDepartmentCreateRequest>
    {
        public RoleDeptmentCreateValidator()
        {
            RuleFor(o => o.Name)
               .NotEmpty()
               .WithName("角色名称")
               .WithMessage("{PropertyName}不可为空");

            // Length is checked only when Name has visible characters, so blank input yields a
            // single error.
            RuleFor(o => o.Name).
                MaximumLength(24)
                .When(o => !string.IsNullOrWhiteSpace(o.Name))
                .WithName("角色名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
