/*
 * Checks a list data-spec resource with FluentValidation rules. Name and filter get length limits,
 * and sources, relations and columns each go through their own child validator. The public
 * predicate methods below then check each collection as a whole. Every predicate receives the
 * entire list and returns false to fail its rule with the attached message.
 */
using FluentValidation;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Resources;
using static System.Math;

namespace WebApplication.ResourcesValidation
{
    public class DataSpecListValidator : BaseValidator<DataSpecListResource>
    {
        public DataSpecListValidator() : base()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.RawFilter).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleForEach(o => o.Sources).SetValidator(new SourceTableValidator());
            RuleForEach(o => o.Relations).SetValidator(new SourceRelationValidator());
            RuleFor(o => o.Relations).Must(NoDuplicates).WithMessage("关联关系不允许包含重复项");
            RuleFor(o => o.Columns).Must(HasOutputColumns).WithMessage("填充方式至少要指定一个非空的输出项");
            RuleForEach(o => o.Columns).SetValidator(new DataSpecListColumnValidator());
            RuleFor(o => o.Columns).Must(NoDuplicateOutput).WithMessage("填充方式中存在重复的列名");
            RuleFor(o => o.Columns).Must(MaxClassLevelLimit).WithMessage("有效的分类组合层数最大为3层");
            RuleFor(o => o.Columns).Must(HasOrderColumns).WithMessage("列表填充方式至少设置一个排序字段");
        }

        public bool NoDuplicates(IList<SourceRelationResource> relations)
        {
            var pairs = new List<KeyValuePair<int, int>>(relations.Count);
            foreach (var row in relations)
            {
                // Each relation is stored as an unordered pair, with the smaller table id first,
                // so tables 3→5 and 5→3 both become (3,5) and count as duplicates.
                var min = Min(row.LeftTableId, row.RightTableId);
                var max = Max(row.LeftTableId, row.RightTableId);
                var pair = new KeyValuePair<int, int>(min, max);
                if (pairs.Contains(pair))
                {
                    return false;
                }
                pairs.Add(pair);
            }
            return true;
        }

        public bool HasOutputColumns(IList<DataSpecListFieldResource> columns)
        {
            // A column counts only when both its expression and its name are non-blank, so an
            // empty list or a list of blank rows fails.
            return columns.Any(col => !string.IsNullOrWhiteSpace(col.RawExpression) && !string.IsNullOrWhiteSpace(col.Name));
        }

        public bool HasOrderColumns(IList<DataSpecListFieldResource> columns)
        {
            // Only OrderBy values of 1 or -1 mark a sort column; 0 or any other value does not
            // count.
            return columns.Any(e => e.OrderBy == 1 || e.OrderBy == -1);
        }

        public bool NoDuplicateOutput(IList<DataSpecListFieldResource> list)
        {
            var names = new HashSet<string>();
            // Only columns with a non-empty expression are checked, and HashSet.Add returns false
            // on a repeated name, which makes All fail at the first duplicate.
            return list
                .Where(e => !string.IsNullOrEmpty(e.RawExpression))
                .All(e => names.Add(e.Name));
        }
        public bool MaxClassLevelLimit(IList<DataSpecListFieldResource> list)
        {
            // Counts visible, classified columns that have an expression; a fourth such column
            // fails the three-level limit.
            return list.Count(e => !string.IsNullOrWhiteSpace(e.RawExpression) && !e.Hide && e.Classify) <= 3;
        }
    }

}
