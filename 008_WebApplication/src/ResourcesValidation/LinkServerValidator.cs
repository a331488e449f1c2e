/*
 * Validates a linked server data source: Name and NativeName are both required and limited to 24
 * characters.
 */
using FluentValidation;
using Renvevio.Resources;
using WebApplication.Services;

namespace WebApplication.ResourcesValidation
{
    public class LinkServerValidator : BaseValidator<LinkServerResource>
    {
        public LinkServerValidator() : base()
        {
            RuleFor(o => o.Name).NotEmpty()
                .WithName("数据源名称").WithMessage("{PropertyName}不可为空");

            // The length rule is skipped for blank values, so a missing name gets only the
            // not-empty message and not a second error.
            RuleFor(o => o.Name).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Name))
                .WithName("数据源名称").WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.NativeName).NotEmpty()
                .WithName("昵称").WithMessage("{PropertyName}不可为空");

            RuleFor(o => o.NativeName).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.NativeName))
                .WithName("昵称").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
