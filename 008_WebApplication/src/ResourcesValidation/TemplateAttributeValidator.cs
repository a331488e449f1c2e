/*
 * Validates a template attribute resource by requiring a name of at most 64 characters.
 */
using FluentValidation;
using Renvevio.Repository;
using Renvevio.Resources;
namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 模板属性验证器
    /// </summary>
    public class TemplateAttributeValidator : BaseValidator<TemplateAttributeResource>
    {
        /// <summary>
        /// 验证规则
        /// </summary>
        public TemplateAttributeValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("模板名称").WithMessage("{PropertyName}不能为空");

            // This length rule has no blank-name guard, so it is checked alongside the empty-name
            // rule.
            RuleFor(o => o.Name).MaximumLength(64).WithName("模板名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
