/*
 * Requires a non-empty Permission list and runs InternalShortPermissionValidator on each of its
 * elements.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class TemplatePermissionListValidator : BaseValidator<ShortTemplatePermissionListResource>
    {
        public TemplatePermissionListValidator()
        {
            RuleFor(o => o.Permission)
                .NotNull()
                .NotEmpty()
                .WithName("模板权限列表")?.WithMessage("{PropertyName}不能为空");

            // Failures found in an element are reported under that element's index in the list.
            RuleForEach(o => o.Permission).SetValidator(new InternalShortPermissionValidator());
        }
    }
}
