/*
 * Validates a TemplateCodeResource: the name must be present and at most 24 characters, and the
 * Nodes list gets rules picked by Function. Each node check builds its own set per call, so the
 * rules share no state.
 */
using FluentValidation;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Resources;
namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// TemplateCode类验证器
    /// </summary>
    public class TemplateCodeValidator : BaseValidator<TemplateCodeResource>
    {
        /// <summary>
        /// 实例化 TemplateCodeValidator
        /// </summary>
        public TemplateCodeValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空");
            // The When guard stops a blank name from also failing this rule, so only the NotEmpty
            // message shows.
            RuleFor(o => o.Name).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Name)).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");

            // Any Function but 4 needs nodes, and 1, 2 and 3 each add one duplicate check below.
            When(o => o.Function != 4, new Action(() =>
            {
                RuleFor(o => o.Nodes).Must(NoEmptyNodes).WithName("数据传递设置").WithMessage("{PropertyName}不能为空");
            }));
            When(o => o.Function == 1, new Action(() =>
            {
                RuleFor(o => o.Nodes).Must(NoDuplicateNameMap).WithMessage("数据传递设置中有重复名称");
            }));
            When(o => o.Function == 2 || o.Function == 3, new Action(() =>
            {
                RuleFor(o => o.Nodes).Must(NoDuplicateMapping).WithMessage("数据传递设置中有重复项");
            }));
        }
        private bool NoEmptyNodes(IList<TemplateCodeNodeResource> nodes) => nodes == null ? false : nodes.Any(e => e.RowState != 8);
        private bool NoDuplicateNameMap(IList<TemplateCodeNodeResource> nodes)
        {
            var array = new System.Collections.Generic.HashSet<string>();
            // All stops at the first name that Add rejects, so two counted nodes named "a" fail.
            // No counted nodes also fails, through the Count check.
            return nodes != null && nodes.Where(e => e.RowState != 8 && e.FromField > 0).All(e => array.Add(e.DestFieldName)) && array.Count > 0;
        }
        private bool NoDuplicateMapping(IList<TemplateCodeNodeResource> nodes)
        {
            if (nodes == null) return false;
            var hashSet = new System.Collections.Generic.HashSet<int>(nodes.Count);
            // A null DestField makes DestField > 0 false, so .Value only runs when a value is
            // present. RowState is not checked here.
            return nodes.Where(mapping => mapping.FromField > 0 && mapping.DestField > 0).Select(mapping => mapping.DestField.Value).All(e => hashSet.Add(e)) && hashSet.Count > 0;
        }
    }
}
