/*
 * Validates a view field resource: Name must be non-empty, at most 24 characters and made only of
 * letters, the CJK range, digits and underscores, and a non-blank RawExpression is capped at 4000
 * characters.
 */
using FluentValidation;
using System.Text.RegularExpressions;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class ViewFieldValidator : BaseValidator<ViewFieldResource>
    {
        public ViewFieldValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("视图字段").WithMessage("{PropertyName}不可为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("视图字段").WithMessage("{PropertyName}最多{MaxLength}个字符");
            // A null Name is skipped here, since Regex.IsMatch would throw
            // ArgumentNullException, and NotEmpty alone reports it.
            RuleFor(o => o.Name).Must(NoInvalidSymbol).WithMessage("视图字段不能包含非法字符，只能包含汉字、字母和数字")
                .When(o => o.Name != null);
            RuleFor(o => o.RawExpression).MaximumLength(4000).WithName("输出表达式").WithMessage("{PropertyName}最多{MaxLength}个字符")
                .When(o => { return !string.IsNullOrWhiteSpace(o.RawExpression); });
        }

        public bool NoInvalidSymbol(string s)
        {
            // Taken together, the pattern accepts any string of one or more such characters, so
            // "1a" and "名称_2" pass while "a-b" fails.
            var regex = new Regex(@"^[a-zA-Z\u4e00-\u9fa5_]?[a-zA-Z\u4e00-\u9fa50-9_]+[0-9]*$");
            return regex.IsMatch(s);
        }
    }
}
