/*
 * Validates a ShortTemplatePermissionResource: the template ID must be positive, and the
 * permission ID's rule depends on RowState, so the rules for Added, Modified and Deleted rows
 * never overlap.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    class InternalShortPermissionValidator : BaseValidator<ShortTemplatePermissionResource>
    {
        public InternalShortPermissionValidator()
        {
            RuleFor(o => o.TemplateId).GreaterThan(0).WithName("模板ID").WithMessage("{PropertyName}需大于0");
            // Modified or Deleted rows must carry an existing positive Id, while rows in any other
            // RowState skip both Id rules.
            RuleFor(o => o.Id).GreaterThan(0).When(o => o.RowState == Renvevio.DomainModels.RowState.Modified || o.RowState == Renvevio.DomainModels.RowState.Deleted).WithName("权限ID").WithMessage("删除项或更新项{PropertyName}需大于0");
            RuleFor(o => o.Id).Equal(0).When(o => o.RowState == Renvevio.DomainModels.RowState.Added).WithName("权限ID").WithMessage("新增项{PropertyName}需等于0");
        }
    }
}
