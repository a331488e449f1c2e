/*
 * Validates a warning definition: it checks the name, message and columns, runs nested validators
 * over columns, sources and relations, rejects repeated table relations, and limits and screens
 * the raw filter.
 */
using FluentValidation;
using System.Collections.Generic;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class WarningValidator : BaseValidator<WarningResource>
    {
        public WarningValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("预警名称").WithMessage("{PropertyName}不可为空");
            RuleFor(o => o.Name).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Name)).WithName("预警名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.Message).NotEmpty().WithName("预警消息").WithMessage("{PropertyName}不可为空");
            // NotEmpty fails on a null or empty collection, so every warning needs at least one
            // output column.
            RuleFor(o => o.Columns).NotEmpty().WithName("预警输出").WithMessage("{PropertyName}不可为空");
            RuleForEach(o => o.Columns).SetValidator(new WarningFieldValidator());
            RuleForEach(o => o.Sources).SetValidator(new SourceTableValidator());
            RuleForEach(o => o.Relations).SetValidator(new SourceRelationValidator());
            // Relations are compared as unordered table pairs by NoDuplicates below.
            RuleFor(o => o.Relations).Must(NoDuplicates).WithMessage("关联关系不允许包含重复项");
            RuleFor(o => o.RawFilter).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
            // The filter is screened for disallowed SQL symbols only when it is non-blank.
            RuleFor(o => o.RawFilter).Must(ValidationInternal.NoInvalidSqlSymbol).When(o => !string.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}包含非法字符");
        }

        /// <summary>
        /// Each relation is reduced to a (min, max) pair of table IDs, so direction does not
        /// matter: (7, 3) becomes (3, 7) and is rejected if (3, 7) already appeared. Contains scans
        /// the list linearly, and KeyValuePair compares both values.
        /// </summary>
        public bool NoDuplicates(IList<SourceRelationResource> relations)
        {
            List<KeyValuePair<int, int>> relationList = new List<KeyValuePair<int, int>>(relations.Count);
            foreach (var item in relations)
            {
                var left = System.Math.Min(item.LeftTableId, item.RightTableId);
                var right = System.Math.Max(item.LeftTableId, item.RightTableId);
                var kv = new KeyValuePair<int, int>(left, right);
                if (relationList.Contains(kv))
                {
                    return false;
                }

                relationList.Add(kv);
            }

            return true;
        }
    }
}
