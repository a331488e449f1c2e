/*
 * Validates one output column of a list spec. The column name is required only when an expression
 * is given, and the name and expression are each length-limited only when they contain text.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class DataSpecListColumnValidator : BaseValidator<DataSpecListFieldResource>
    {
        public DataSpecListColumnValidator()
        {
            // For example, an empty Name with RawExpression "a+b" fails, while both empty passes.
            RuleFor(o => o.Name).NotEmpty().When(o => !string.IsNullOrWhiteSpace(o.RawExpression)).WithName("输出列名").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Name)).WithName("输出列名").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.RawExpression).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawExpression)).WithName("输出表达式").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
