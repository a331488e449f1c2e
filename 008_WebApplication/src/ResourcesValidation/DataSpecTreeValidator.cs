/*
 * Validates a data set definition: the name is required and limited to 24 characters, the raw
 * filter to 4000, and each source, relation and output column is checked by its own validator.
 * Three helper predicates then check the collections as a whole for repeated table pairs, at least
 * one usable output column and repeated output names.
 */
using FluentValidation;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 数据集的验证类
    /// </summary>
    public class DataSpecTreeValidator : BaseValidator<DataSpecTreeResource>
    {
        public DataSpecTreeValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空"); 
            RuleFor(o => o.Name).MaximumLength(24).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.RawFilter).MaximumLength(4000).When(o=>!string.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleForEach(o => o.Sources).SetValidator(new SourceTableValidator());
            RuleForEach(o => o.Relations).SetValidator(new SourceRelationValidator());
            RuleFor(o => o.Relations).Must(NoDuplicates).WithMessage("关联关系不允许包含重复项");
            RuleFor(o => o.Columns).Must(HasOutputColumns).WithMessage("填充方式至少要指定一个非空的输出项");
            RuleForEach(o => o.Columns).SetValidator(new DataSpecTreeFieldValidator());
            RuleFor(o => o.Columns).Must(NoDuplicateOutput).WithMessage("填充方式中存在重复的列名");
        }

        public bool NoDuplicates(IList<SourceRelationResource> relations)
        {
            // Each pair is stored as (smaller id, larger id), so Left 3/Right 5 and Left 5/Right 3
            // both give (3, 5) and count as duplicates.
            List<KeyValuePair<int, int>> encountered = new List<KeyValuePair<int, int>>(relations.Count);
            foreach (var item in relations)
            {
                var min = System.Math.Min(item.LeftTableId, item.RightTableId);
                var max = System.Math.Max(item.LeftTableId, item.RightTableId);
                var target = new KeyValuePair<int, int>(min, max);
                if (encountered.Contains(target))
                {
                    return false;
                }

                encountered.Add(target);
            }

            return true;
        }

        public bool HasOutputColumns(IList<DataSpecTreeFieldResource> columns)
        {
            // An empty list returns false, as does one where no column has both a non-blank name
            // and a non-blank expression.
            return columns.Any(col => !string.IsNullOrWhiteSpace(col.RawExpression) && !string.IsNullOrWhiteSpace(col.Name));
        }

        public bool NoDuplicateOutput(IList<DataSpecTreeFieldResource> list)
        {
            var set = new HashSet<string>();
            // Only columns with a non-empty expression are compared, so repeated names among
            // expression-less columns pass; a whitespace-only expression still counts.
            return list.Where(e => !string.IsNullOrEmpty(e.RawExpression)).All(e => set.Add(e.Name));
        }
    }
}
