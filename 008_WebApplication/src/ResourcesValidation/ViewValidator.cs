/*
 * Validates a view resource: name and filter rules, duplicate-free relations and output columns,
 * then hands each column, source and relation to its own validator. C# overload resolution picks
 * the matching NoDuplicates from the property type passed to each Must call.
 */
using FluentValidation;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Renvevio.DomainModels;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class ViewValidator : BaseValidator<ViewResource>
    {
        public ViewValidator()
        {
            RuleFor(o => o.NativeName).NotEmpty().WithName("视图名称").WithMessage("{PropertyName}不可为空");
            // The When guard keeps null or blank names away from the regex, leaving them to the
            // NotEmpty rule alone.
            RuleFor(o => o.NativeName).Must(NoInvalidSymbol).WithMessage("视图名称不能包含非法字符，只能包含汉字、字母和数字").When(o => { return !string.IsNullOrWhiteSpace(o.NativeName); });
            RuleFor(o => o.NativeName).MaximumLength(24).WithName("视图名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.RawFilter).MaximumLength(4000).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符")
                .When(o => { return !string.IsNullOrWhiteSpace(o.RawFilter); });
            RuleFor(o => o.Relations).Must(NoDuplicates).WithMessage("关联关系不允许包含重复项");
            RuleFor(o => o.Columns).NotEmpty().WithMessage("视图输出列不能为空");
            RuleFor(o => o.Columns).Must(NoDuplicates).WithMessage("视图输出列中存在同名列");
            RuleForEach(o => o.Columns).SetValidator(new ViewFieldValidator());
            RuleForEach(o => o.Sources).SetValidator(new SourceTableValidator());
            RuleForEach(o => o.Relations).SetValidator(new SourceRelationValidator());
        }

        public bool NoDuplicates(IList<SourceRelationResource> relations)
        {
            var coll = new List<KeyValuePair<int, int>>(relations.Count);
            foreach (var relation in relations)
            {
                // Ordering the pair makes direction irrelevant: a relation 5→3 and one 3→5 both
                // become (3,5) and count as duplicates.
                var min = System.Math.Min(relation.LeftTableId, relation.RightTableId);
                var max = System.Math.Max(relation.LeftTableId, relation.RightTableId);
                var item = new KeyValuePair<int, int>(min, max);
                // List.Contains compares the pairs by value, scanning the list once per relation.
                if (coll.Contains(item)) return false;

                coll.Add(item);
            }

            return true;
        }

        public bool NoInvalidSymbol(string s)
        {
            var regex = new Regex(@"^[a-zA-Z\u4e00-\u9fa5]?[a-zA-Z\u4e00-\u9fa50-9]+[0-9]*$");
            return regex.IsMatch(s);
        }

        public bool NoDuplicates(IList<ViewFieldResource> columns)
        {
            var coll = new HashSet<string>(columns.Count);
            // Unlike the combined-view check, rows marked Deleted are skipped, so a deleted column
            // may share a name with a live one.
            return columns.Where(e => e.RowState != RowState.Deleted).All(@field => coll.Add(@field.Name));
        }
    }
}
