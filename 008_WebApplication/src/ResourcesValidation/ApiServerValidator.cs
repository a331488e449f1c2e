/*
 * Validates an API server resource: Name must be non-empty and at most 64 characters.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class ApiServerValidator : BaseValidator<ApiServerResource>
    {
        public ApiServerValidator() : base()
        {
            RuleFor(o => o.Name).NotEmpty()
                .WithName("API服务").WithMessage("{PropertyName}不可为空");

            // Length is checked only for non-blank names, which leaves blank ones to the NotEmpty
            // rule.
            RuleFor(o => o.Name).MaximumLength(64).When(o => !string.IsNullOrWhiteSpace(o.Name))
                .WithName("API服务").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
