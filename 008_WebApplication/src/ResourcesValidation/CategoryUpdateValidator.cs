/*
 * Checks a category update's Name with three separate rules: it is required, it has at most 24
 * characters, and it must pass ValidationInternal.NoInvalidCharSymbol. Each rule reports its own
 * failure.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class CategoryUpdateValidator : BaseValidator<CategoryUpdateResource>
    {
        public CategoryUpdateValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("分类名称").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("分类名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.Name)
                .Must(ValidationInternal.NoInvalidCharSymbol)
                .WithName("分类名称")
                .WithMessage(@"不能含有 \ / : * ? < > | [ ]");
        }
    }
}
