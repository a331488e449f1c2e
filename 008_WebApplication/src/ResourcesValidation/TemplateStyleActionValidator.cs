/*
 * Validates a style action: the name is required and limited to 24 characters, and the raw filter
 * is limited to 4000 characters.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class TemplateStyleActionValidator : BaseValidator<TemplateStyleActionResource>
    {
        public TemplateStyleActionValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不可为空");
            // The length check runs only on non-blank names, so a blank name reports just the
            // empty-name error.
            RuleFor(o => o.Name).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Name)).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.RawFilter).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
