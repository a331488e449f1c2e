/*
 * Checks a chart's Name as required and at most 24 characters, with no character rule. It then
 * checks each data source with StrategyChartSourceValidator, which reaches down to the columns.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class StrategyChartValidator : BaseValidator<StrategyChartResource>
    {
        public StrategyChartValidator()
        {
            RuleFor(o => o.Name)
                .NotEmpty()
                .WithName("图表名称")
                .WithMessage("{PropertyName}不能为空");

            RuleFor(o => o.Name)
                .MaximumLength(24)
                .WithName("图表名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleForEach(o => o.DataSources).SetValidator(new StrategyChartSourceValidator());
        }
    }
}
