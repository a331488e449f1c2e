/*
 * Applies the same rules to a strategy category's Name as to a category update: it is required, it
 * has at most 24 characters, and it must pass NoInvalidCharSymbol.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class StrategyCategoryValidator : BaseValidator<StrategyCategoryResource>
    {
        public StrategyCategoryValidator()
        {
            RuleFor(o => o.Name)
                .NotEmpty()
                .WithName("分类名称")
                .WithMessage("{PropertyName}不能为空");

            // Example: a 25-character name fails this rule while NotEmpty passes, which gives one
            // failure with {MaxLength} filled in as 24.
            RuleFor(o => o.Name)
                .MaximumLength(24)
                .WithName("分类名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.Name)
                .Must(ValidationInternal.NoInvalidCharSymbol)
                .WithName("分类名称")
                .WithMessage(@"不能含有 \ / : * ? < > | [ ]");
        }
    }
}
