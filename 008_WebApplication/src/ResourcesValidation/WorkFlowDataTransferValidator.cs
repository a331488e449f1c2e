/*
 * Requires that a data transfer mapping on a workflow link has both a source field and a target
 * field selected, with both failures sharing one message.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class WorkFlowDataTransferValidator : BaseValidator<WorkFlowDataTransferResource>
    {
        public WorkFlowDataTransferValidator()
        {
            RuleFor(o => o.SourceField)
                .NotEmpty()
                .WithMessage("没有选择模板字段");

            RuleFor(o => o.TergetField)
                .NotEmpty()
                .WithMessage("没有选择模板字段");
        }
    }
}
