/*
 * Validates a template action resource: a name is required, and both the name and the alias are
 * capped at 24 characters.
 */
using FluentValidation;
using Renvevio.Repository;
using Renvevio.Resources;
namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 模板场景响应验证器
    /// </summary>
    public class TemplateActionValidator : BaseValidator<TemplateActionResource>
    {
        /// <summary>
        /// 验证规则
        /// </summary>
        public TemplateActionValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空");

            // The length check runs only when the name has non-whitespace text, so a blank name
            // reports just the empty-name message.
            RuleFor(o => o.Name).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Name)).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");

            // Alias is optional; a null or whitespace alias skips the length rule entirely.
            RuleFor(o => o.Alias).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Alias)).WithName("别名").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
