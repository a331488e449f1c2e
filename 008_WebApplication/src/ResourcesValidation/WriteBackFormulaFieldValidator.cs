/*
 * Validates a write-back formula field by limiting a non-blank raw expression to 4000 characters;
 * blank expressions pass unchecked.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class WriteBackFormulaFieldValidator : BaseValidator<WriteFormulaFieldResource>
    {
        public WriteBackFormulaFieldValidator()
        {
            RuleFor(o => o.RawExpression).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawExpression)).WithName("输出表达式").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
