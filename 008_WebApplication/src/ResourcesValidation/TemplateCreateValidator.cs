/*
 * Checks a new template's name (required, at most 64 characters) and its category owner (-1 or
 * higher). These rules run only when From is zero or negative; with a positive From, no rule
 * applies.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class TemplateCreateValidator : BaseValidator<TemplateAddResource>
    {
        public TemplateCreateValidator()
        {
            When(o => o.From <= 0, () =>
            {
                RuleFor(o => o.Name)
                    .NotEmpty()
                    .WithName("模板名称")?.WithMessage("{PropertyName}为空");

                RuleFor(o => o.Name)
                    .MaximumLength(64)
                    .WithName("模板名称")?.WithMessage("{PropertyName}最多{MaxLength}个字符");

                RuleFor(o => o.Owner)
                    .GreaterThanOrEqualTo(-1)
                    .WithName("模板分类")?.WithMessage("{PropertyName}不合法");
            });
        }
    }
}
