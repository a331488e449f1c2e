/*
 * Checks a template connection resource. Name and alias must be present and at most 24 characters,
 * and the node list must not be empty. A non-empty node list is then checked for repeated
 * destination fields. The constructor only registers the rules; FluentValidation runs them later
 * against each resource.
 */
using System.Linq;
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class TemplateConnectValidator : BaseValidator<TemplateConnectResource>
    {
        public TemplateConnectValidator()
        {
            RuleFor(o => o.Name)
                .NotEmpty()
                .WithName("名称")?.WithMessage("{PropertyName}不能为空");

            // Length is checked only on a non-blank name, so a blank name reports just the
            // emptiness message and not two errors.
            RuleFor(o => o.Name)
                .MaximumLength(24)
                .When(o => !string.IsNullOrWhiteSpace(o.Name))
                .WithName("名称")?.WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.Alias)
                .NotEmpty()
                .WithName("别名")?.WithMessage("{PropertyName}不能为空");

            RuleFor(o => o.Alias)
                .MaximumLength(24)
                .When(o => !string.IsNullOrWhiteSpace(o.Alias))
                .WithName("别名")?.WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.Nodes)
                .NotEmpty()
                .WithName("Nodes属性")?.WithMessage("{PropertyName}不能为null");

            // This guard means NoDuplicate never receives a null or empty list. Its Where calls
            // would throw on a null list.
            When(o => o.Nodes?.Any() == true, () =>
            {
                RuleFor(o => o.Nodes)
                    .Must(NoDuplicate)?.WithMessage("填充中存在重复项");
            });
        }

        /// <summary>
        /// One set is shared by all three passes, so fields are compared across passes too. For
        /// example, an Added node with DestField 5 and a Modified node with DestField 5 fail on the
        /// second pass. Nodes that match no filter, such as those with FromField 0, are not
        /// counted. Each All stops at the first Add that returns false.
        /// </summary>
        public bool NoDuplicate(System.Collections.Generic.IList<TemplateConnectNodeResource> nodes)
        {
            var set = new System.Collections.Generic.HashSet<int>();

            if (nodes.Where(e => e.RowState == Renvevio.DomainModels.RowState.Added
                    && e.FromField > 0
                    && e.DestField > 0
                    && e.Id == 0)
                .All(e => set.Add(e.DestField)) == false)
            {
                return false;
            }

            if (nodes.Where(e => e.RowState == Renvevio.DomainModels.RowState.Deleted
                    && e.FromField > 0
                    && e.DestField > 0
                    && e.Id > 0)
                .All(e => set.Add(e.DestField)) == false)
            {
                return false;
            }

            if (nodes.Where(e => e.RowState == Renvevio.DomainModels.RowState.Modified
                    && e.FromField > 0
                    && e.DestField > 0
                    && e.Id > 0)
                .All(e => set.Add(e.DestField)) == false)
            {
                return false;
            }

            return true;
        }
    }
}
