/*
 * Validates a permission list resource: the Permission collection must be present and non-empty,
 * and each entry is checked by the internal per-item validator.
 */
using FluentValidation;
using Renvevio.Repository;
using Renvevio.Resources;
namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// TemplateComposePermissionList类验证器
    /// </summary>
    public class TemplateComposePermissionListValidator : BaseValidator<TemplateComposePermissionListResource>
    {
        /// <summary>
        /// 实例化 TemplateComposePermissionListValidator
        /// </summary>
        public TemplateComposePermissionListValidator()
        {
            RuleFor(o => o.Permission).NotNull().NotEmpty().WithName("模板权限列表").WithMessage("{PropertyName}不能为空");
            RuleForEach(o => o.Permission).SetValidator(new InternalTemplateComposePermissionValidator());
        }
    }
    /// <summary>
    /// Per-entry rules whose ID checks depend on the entry's RowState value.
    /// </summary>
    internal class InternalTemplateComposePermissionValidator : BaseValidator<TemplateComposePermissionResource>
    {
        public InternalTemplateComposePermissionValidator()
        {
            // TemplateId must be positive only when RowState is 16 or 8; other states skip this
            // check.
            RuleFor(o => o.TemplateId).GreaterThan(0).When(o => (o.RowState == 16) || (o.RowState == 8)).WithName("模板ID").WithMessage("{PropertyName}需大于0");
            // RoleId must be positive when RowState is 4 or 16, so state 16 requires both IDs.
            RuleFor(o => o.RoleId).GreaterThan(0).When(o => (o.RowState == 4 || o.RowState == 16)).WithName("角色ID").WithMessage("{PropertyName}需大于0");
            // DeptGroup is required for every entry regardless of RowState.
            RuleFor(o => o.DeptGroup).NotEmpty().WithName("部门组").WithMessage("{PropertyName}不能为空");
        }
    }
}
