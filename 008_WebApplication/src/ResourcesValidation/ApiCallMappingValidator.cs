/*
 * Checks one API call field mapping so that its Name is present and no longer than 24 characters.
 */
using FluentValidation;
using Renvevio.Resources;
using WebApplication.Services;

namespace WebApplication.ResourcesValidation
{
    public class ApiCallMappingValidator : BaseValidator<ApiCallMappingResource>
    {
        public ApiCallMappingValidator() : base()
        {
            RuleFor(o => o.Name).NotEmpty()
                .WithName("映射名称").WithMessage("{PropertyName}不可为空");

            // This rule has no whitespace guard, but an empty Name has length zero and so fails
            // only the NotEmpty rule above.
            RuleFor(o => o.Name).MaximumLength(24)
                .WithName("映射名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
