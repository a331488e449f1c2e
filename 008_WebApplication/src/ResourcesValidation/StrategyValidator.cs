/*
 * Root validator for a strategy: it checks Name the same way as category names, then walks Charts,
 * DataSpecs and Links through their child validators. A single call therefore reports failures
 * from the whole nested resource.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class StrategyValidator : BaseValidator<StrategyResource>
    {
        public StrategyValidator()
        {
            RuleFor(o => o.Name)
                .NotEmpty()
                .WithName("决策名称")
                .WithMessage("{PropertyName}不能为空");

            RuleFor(o => o.Name)
                .MaximumLength(24)
                .WithName("决策名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.Name)
                .Must(ValidationInternal.NoInvalidCharSymbol)
                .WithName("决策名称")
                .WithMessage(@"不能含有 \ / : * ? < > | [ ]");

            // Failures from nested items come back through the child validators, and Charts reach
            // down as far as chart source fields.
            RuleForEach(o => o.Charts).SetValidator(new StrategyChartValidator());

            RuleForEach(o => o.DataSpecs).SetValidator(new StrategyDataSpecValidator());

            RuleForEach(o => o.Links).SetValidator(new StrategyLinkValidator());
        }
    }
}
