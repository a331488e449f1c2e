/*
 * Requires a strategy data spec's SpecId; NotEmpty rejects null, empty and default values with one
 * failure.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class StrategyDataSpecValidator : BaseValidator<StrategyDataSpecResource>
    {
        public StrategyDataSpecValidator()
        {   
            RuleFor(o => o.SpecId)
                .NotEmpty()
                .WithName("数据规范")
                .WithMessage("{PropertyName}不能为空");
        }
    }
}
