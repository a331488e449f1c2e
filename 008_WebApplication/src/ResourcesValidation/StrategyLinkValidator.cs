/*
 * Checks a link's Name as required and at most 24 characters, without the invalid-character rule
 * used for strategy names, then checks each target with StrategyLinkTargetValidator.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class StrategyLinkValidator : BaseValidator<StrategyLinkResource>
    {
        public StrategyLinkValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("联动名称").WithMessage("{PropertyName}不能为空");      
            RuleFor(o => o.Name).MaximumLength(24).WithName("联动名称").WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleForEach(o => o.Targets).SetValidator(new StrategyLinkTargetValidator());
        }
    }
}
