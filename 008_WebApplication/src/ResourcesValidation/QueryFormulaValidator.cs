/*
 * Validates a query formula resource with FluentValidation, but only when its From value is zero
 * or negative; otherwise no rule runs. Within that branch it checks the name and target table,
 * hands each column, source and relation to its own validator, and rejects relation lists that
 * join the same two tables twice.
 */
using FluentValidation;
using System.Collections.Generic;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class QueryFormulaValidator : BaseValidator<QueryFormulaResource>
    {
        public QueryFormulaValidator()
        {
            this.When(o => o.From <= 0, () =>
             {
                 RuleFor(o => o.Name).NotEmpty().WithName("公式名称").WithMessage("{PropertyName}不可为空");
                 // The length check is skipped for blank names, so a missing name yields only the
                 // not-empty message.
                 RuleFor(o => o.Name).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Name))
                        .WithName("公式名称").WithMessage("{PropertyName}最多{MaxLength}个字符");

                 RuleFor(o => o.TableId).NotEmpty().WithName("填充目标").WithMessage("{PropertyName}未设置");

                 RuleForEach(o => o.Columns).SetValidator(new QueryFormulaFieldValidator());

                 RuleForEach(o => o.Sources).SetValidator(new SourceTableValidator());

                 RuleForEach(o => o.Relations).SetValidator(new SourceRelationValidator());

                 // The inner When repeats the outer condition and also skips a missing relations list.
                 RuleFor(o => o.Relations).Must(NoDuplicates).When(o => o.From <= 0 && o.Relations != null)
                        .WithMessage("关联关系不允许包含重复项");

                 RuleFor(o => o.RawFilter).MaximumLength(4000)
                        .When(o => !string.IsNullOrWhiteSpace(o.RawFilter))
                        .WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
             });
        }

        /// <summary>
        /// 不得包含重码的关联关系
        /// </summary>
        /// <param name="relations"></param>
        /// <returns></returns>
        public bool NoDuplicates(IList<SourceRelationResource> relations)
        {
            // Each relation becomes a (smaller id, larger id) pair, so direction is ignored:
            // relations 3→5 and 5→3 both become (3,5), and the second makes the method return
            // false. An empty list returns true.
            var list = new List<KeyValuePair<int, int>>(relations.Count);
            foreach (var item in relations)
            {
                var minId = System.Math.Min(item.LeftTableId, item.RightTableId);
                var maxId = System.Math.Max(item.LeftTableId, item.RightTableId);
                var key = new KeyValuePair<int, int>(minId, maxId);
                // Contains scans the list linearly, so the check grows quadratically with the
                // number of relations.
                if (list.Contains(key))
                {
                    return false;
                }
                else
                {
                    list.Add(key);
                }
            }
            return true;
        }
    }
}
