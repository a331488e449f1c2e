/*
 * Validates a new department before it is added: the parent id must be non-empty, and the name
 * must be non-empty and at most 24 characters.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class DepartmentAddValidator : BaseValidator<DepartmentAddResource>
    {
        public DepartmentAddValidator() : base()
        {
            RuleFor(o => o.ParentId).NotEmpty().WithName("父级部门").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).NotEmpty().WithName("部门名称").WithMessage("{PropertyName}不能为空");
            // A second rule on Name is kept separate so each failure reports its own message, with
            // {MaxLength} filled in as 24.
            RuleFor(o => o.Name).MaximumLength(24).WithName("部门名称").WithMessage("{PropertyName}不能超过{MaxLength}个字符");
        }
    }

}
