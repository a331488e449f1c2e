/*
 * Validates a warning output field: the field name is required, and a non-blank raw expression is
 * limited to 4000 characters and checked for disallowed SQL symbols.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class WarningFieldValidator : BaseValidator<WarningFieldResource>
    {
        public WarningFieldValidator()
        {
            RuleFor(o => o.FieldName).NotEmpty().WithName("预警显示字段").WithMessage("{PropertyName}不可为空");
            RuleFor(o => o.RawExpression).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawExpression)).WithName("输出表达式").WithMessage("{PropertyName}最多{MaxLength}个字符");
            // Delegates the symbol check to ValidationInternal.NoInvalidSqlSymbol and skips blank
            // expressions, so empty expressions are accepted.
            RuleFor(o => o.RawExpression).Must(ValidationInternal.NoInvalidSqlSymbol).When(o => !string.IsNullOrWhiteSpace(o.RawExpression)).WithName("输出表达式").WithMessage("{PropertyName}包含非法字符");
        }
    }
}
