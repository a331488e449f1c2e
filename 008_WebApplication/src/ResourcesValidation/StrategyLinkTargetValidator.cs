/*
 * Limits a link target's RawFilter to 2000 characters when it is not blank, half the chart filter
 * limit, and runs each node through StrategyLinkTargetNodeValidator.
 */
using FluentValidation;
using System;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class StrategyLinkTargetValidator : BaseValidator<StrategyLinkTargetResource>
    {
        public StrategyLinkTargetValidator()
        {
            RuleFor(o => o.RawFilter).MaximumLength(2000).When(o => !String.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleForEach(o => o.Nodes).SetValidator(new StrategyLinkTargetNodeValidator());
        }
    }
}
