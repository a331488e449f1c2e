/*
 * Validates a write-back formula resource, but only when its From value is zero or negative; any
 * other From leaves every rule below inactive. Within that scope, nested validators check each
 * column, source table and relation. The helper predicates check that no relation repeats in
 * either direction, that the write type is exactly one allowed flag, and that data-writing types
 * map at least one column expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Renvevio.DomainModels;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class WriteBackFormulaValidator : BaseValidator<WriteFormulaResource>
    {
        public WriteBackFormulaValidator()
        {
            When(o => o.From <= 0, () => {
                RuleFor(o => o.Name).NotEmpty()
                    .WithName("公式名称").WithMessage("{PropertyName}不可为空");
                RuleFor(o => o.Name).MaximumLength(24)
                    .WithName("公式名称").WithMessage("{PropertyName}最多{MaxLength}个字符")
                    .When(o => !string.IsNullOrWhiteSpace(o.Name));

                RuleFor(o => o.TargetId)
                    .NotEmpty()
                    .WithName("回写目标")
                    .WithMessage("{PropertyName}未设置");

                //各回写字段
                RuleForEach(o => o.Columns)
                    .SetValidator(new WriteBackFormulaFieldValidator());

                //各回写字段
                RuleFor(o => o.Columns)
                    .Must(HasValidColumns)
                    .WithName("公式的回写映射关系")
                    .WithMessage("{PropertyName}不可为空")
                    .When(o => HasValidDateWriteType(o.WriteType));

                RuleForEach(o => o.Sources)
                    .SetValidator(new SourceTableValidator());

                RuleForEach(o => o.Relations)
                    .SetValidator(new SourceRelationValidator());

                RuleFor(o => o.Relations)
                    .Must(NoDuplicates)
                    .WithMessage("关联关系不允许包含重复项");

                RuleFor(o => o.RawFilter).MaximumLength(4000)
                    .WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符")
                    .When(o => !string.IsNullOrWhiteSpace(o.RawFilter));

                RuleFor(o => o.WriteType)
                    .Must(HasValidWriteType)
                    .WithName("执行方式")
                    .WithMessage("{PropertyName}非法");

                RuleFor(o => o.WorkFlowId)
                    .GreaterThan(0)
                    .WithMessage("没有选择应用流程")
                    .When(o => o.ApplyWorkFlow);
            });
        }

        /// <summary>
        /// Each relation is normalised to (smaller id, larger id) and checked against the pairs
        /// seen so far. Relations 3→5 and 5→3 both become (3,5), so the second one makes this
        /// return false. The linear Contains scan makes the check quadratic in the number of
        /// relations.
        /// </summary>
        public bool NoDuplicates(IList<SourceRelationResource> relations)
        {
            List<KeyValuePair<int, int>> existing = new List<KeyValuePair<int, int>>(relations.Count);
            foreach (var relation in relations)
            {
                int minId = Math.Min(relation.LeftTableId, relation.RightTableId);
                int maxId = Math.Max(relation.LeftTableId, relation.RightTableId);

                KeyValuePair<int, int> key = new KeyValuePair<int, int>(minId, maxId);
                if (existing.Contains(key))
                    return false;

                existing.Add(key);
            }

            return true;
        }

        public bool HasValidWriteType(int type)
        {
            // (type & (type - 1)) is zero only for zero or a power of two, so combined flags fail
            // here; for example, 6 & 5 = 4 rejects 6. Zero passes this test but then fails the
            // mask check below, which requires the single bit to be one of the five listed
            // WriteType flags.
            if ((type & (type - 1)) != 0)//保证是2的幂
                return false;

            return (type & (int)(WriteType.UpdateRecord 
                | WriteType.AddRecord
                | WriteType.DeleteRecord
                | WriteType.DeleteReport
                | WriteType.NewReport)) > 0;
        }

        /// <summary>
        /// This uses exact equality, so only these three single types require at least one
        /// non-blank column expression.
        /// </summary>
        public bool HasValidDateWriteType(int type)
        {
            return type == (int)WriteType.UpdateRecord 
                || type == (int)WriteType.AddRecord
                || type == (int)WriteType.NewReport;
        }

        /// <summary>
        /// An empty list has no match, so it fails and produces the 不可为空 error.
        /// </summary>
        public bool HasValidColumns(IList<WriteFormulaFieldResource> list)
        {
            return list.Any(o => !string.IsNullOrWhiteSpace(o.RawExpression));
        }
    }
}
