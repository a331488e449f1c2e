/*
 * Limits a query formula column's raw expression to 4000 characters, checking it only when it has
 * visible content.
 */
using FluentValidation;
using System.Linq.Expressions;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class QueryFormulaFieldValidator : BaseValidator<QueryFormulaFieldResource>
    {
        public QueryFormulaFieldValidator()
        {
            RuleFor(o => o.RawExpression).MaximumLength(4000)
                .When(o => !string.IsNullOrWhiteSpace(o.RawExpression))
                .WithName("输出表达式").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
