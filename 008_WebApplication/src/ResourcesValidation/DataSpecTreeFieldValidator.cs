/*
 * Checks one tree output field. A name is required only once an expression is given, and length
 * limits apply only to non-blank values, so a fully blank row passes.
 */
using FluentValidation;
using Newtonsoft.Json.Linq;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class DataSpecTreeFieldValidator : BaseValidator<DataSpecTreeFieldResource>
    {
        public DataSpecTreeFieldValidator() : base()
        {
            // A blank expression with a blank name is allowed; a non-blank expression needs a
            // name.
            RuleFor(o => o.Name).NotEmpty().WithName("输出列名").WithMessage("{PropertyName}不能为空").When(o => !string.IsNullOrWhiteSpace(o.RawExpression));
            RuleFor(o => o.Name).MaximumLength(24).WithName("输出列名").WithMessage("{PropertyName}最多{MaxLength}个字符").When(o => !string.IsNullOrWhiteSpace(o.Name));
            RuleFor(o => o.RawExpression).MaximumLength(4000).WithName("输出表达式").WithMessage("{PropertyName}最多{MaxLength}个字符").When(o => !string.IsNullOrWhiteSpace(o.RawExpression));
        }
    }
}
