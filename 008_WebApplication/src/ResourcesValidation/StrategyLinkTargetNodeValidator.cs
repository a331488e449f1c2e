/*
 * No rules are declared, so a link target node never adds a failure of its own.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class StrategyLinkTargetNodeValidator : BaseValidator<StrategyLinkTargetNodeResource>
    {
        public StrategyLinkTargetNodeValidator()
        {
        }
    }
}
