/*
 * Validates a combined view resource with FluentValidation: name rules, at least two inputs, live
 * output columns with unique names each checked by ViewCombineFieldValidator, unique view names,
 * and a check that each view and each source's fills cover exactly the live output columns.
 */
using FluentValidation;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Renvevio.DomainModels;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class ViewCombineValidator : BaseValidator<ViewCombineResource>
    {
        public ViewCombineValidator()
        {
            RuleFor(o => o.NativeName).NotEmpty().WithName("视图名称").WithMessage("{PropertyName}不可为空");
            RuleFor(o => o.NativeName).Must(NoInvalidSymbol).WithMessage("{PropertyName}不能包含非法字符，只能包含汉字、字母和数字").When(o => { return !string.IsNullOrWhiteSpace(o.NativeName); }).WithName("视图名称");
            RuleFor(o => o.NativeName).MaximumLength(24).WithName("视图名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.Columns).NotEmpty().WithMessage("视图输出字段为空");

            //数据源合法性检查：2个及以上
            RuleFor(o => o).Must(e => e.Views.Count + e.Sources.Count > 1).WithMessage("组合视图数据源数据需大于2个，单个数据源请选用常规视图");
            //视图字段合法性检查 1.不为空(不含删除的项) 2.名称不重复
            RuleFor(o => o.Columns).Must(e => e.Any(c => c.RowState != RowState.Deleted)).WithMessage("组合视图的输出字段不能为空(不含删除项)");
            RuleFor(o => o.Columns).Must(NoDuplicateColumns).WithMessage("视图字段名不能重复");
            //表格数据和输出字段的匹配
            RuleFor(o => o).Must(TableFillMatchColumn).WithMessage("数据源输出表达式和视图字符存在不匹配的项");
            //视图输出
            RuleForEach(o => o.Columns).SetValidator(new ViewCombineFieldValidator());
            //视图名称的重复项检查
            RuleFor(o => o.Views).Must(e => e.Select(f => f.NativeName).GroupBy(x => x).All(x => x.Count() == 1)).WithMessage("联合数据源名称不能重复");
        }

        /// <summary>
        /// 数据填写和数据源匹配
        /// 1.数据源列表需和视图列表和表格数据的并集一致
        /// 2.表格数据和视图列表一致
        /// </summary>
        private bool TableFillMatchColumn(ViewCombineResource resource)
        {
            var isFull = true;
            // Only non-deleted column Ids form the target set, and both checks below compare
            // against its size.
            var output = new System.Collections.Generic.HashSet<int>(resource.Columns.Where(e => e.RowState != RowState.Deleted).Select(e => e.Id));
            foreach (var item in resource.Views)
            {
                // For example, output {1,2,3} and a view whose live columns map 1 and 2 gives 2 ≠
                // 3, so the loop stops with false.
                isFull = item.Columns.Where(e => e.RowState != RowState.Deleted).ToList().Where(e => output.Contains(e.FieldId)).Count() == output.Count;
                if (!isFull)
                    break;
            }
            // Each source's live fills, matched by TableId, must all point at output Ids and
            // number exactly output.Count; with no sources this part is true.
            bool match = resource.Sources.Select(source => resource.Fills.Where(e => e.TableId == source.TableId && e.RowState != RowState.Deleted).ToList()).All(current => current.All(e => output.Contains(e.FieldId)) && current.Count == output.Count);
            return match && isFull;
        }

        public bool NoInvalidSymbol(string s)
        {
            var regex = new Regex(@"^[a-zA-Z\u4e00-\u9fa5]?[a-zA-Z\u4e00-\u9fa50-9]+[0-9]*$");
            return regex.IsMatch(s);
        }
        public bool NoDuplicateColumns(IList<ViewCombineFieldResource> columns)
        {
            var n = new HashSet<string>();
            // HashSet.Add returns false on a repeat and All stops there; deleted columns are
            // counted too.
            return columns.All(resource => n.Add(resource.Name));
        }

    }
}
