/*
 * Validates a category name with three separate rules: it must be non-empty, at most 24 characters
 * long, and free of the shared invalid symbols.
 */
using System.Text.Json;
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class CategoryValidator : BaseValidator<CategoryAddResource>
    {
        public CategoryValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("分类名称").WithMessage("{PropertyName}不能为空");
            // FluentValidation's length check passes a null Name, so a missing Name is reported
            // only by the NotEmpty rule above.
            RuleFor(o => o.Name).MaximumLength(24).WithName("分类名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.Name).Must(ValidationInternal.NoInvalidCharSymbol).WithName("分类名称")
                .WithMessage("不能含有 \\ / : * ? < > | [ ]");
        }
    }
}
