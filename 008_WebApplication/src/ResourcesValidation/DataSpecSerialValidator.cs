/*
 * Validates a serial-number spec resource with FluentValidation. The name and start index are
 * always checked, and the Advanced flag chooses the other rules. In simple mode the prefix and
 * sequence length are checked. In advanced mode the Rules list is checked through TimeRules and
 * CountRules.
 */
using FluentValidation;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Resources;
using static System.Linq.Enumerable;

namespace WebApplication.ResourcesValidation
{
    public class DataSpecSerialValidator : BaseValidator<DataSpecSerialResource>
    {
        public DataSpecSerialValidator() : base()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            // GreaterThan(-1) accepts zero, so a SeqStart of 0 passes and -1 fails.
            RuleFor(o => o.SeqStart).GreaterThan(-1).WithName("起始序号").WithMessage("{PropertyName}不能小于0");
            When(o => !o.Advanced, () =>
            {
                RuleFor(o => o.Prefix).MaximumLength(24).WithName("编号前缀").WithMessage("{PropertyName}最多{MaxLength}个字符");
                RuleFor(o => o.SeqLength).GreaterThan(0).WithName("流水号位数").WithMessage("{PropertyName}需大于0");
            });
            When(o => o.Advanced, () =>
            {
                RuleFor(o => o.Rules).Must(TimeRules).WithMessage("时间规则不能多于一个");
                RuleFor(o => o.Rules).Must(CountRules).WithMessage("计数规则必须仅有一个");
                // The When guard keeps First from throwing when no Type 1 rule exists; CountRules
                // reports that case on its own.
                RuleFor(o => o.Rules.First(e => e.Type == 1).SeqLength).GreaterThan(0).WithMessage("流水号位数需大于0").When(o => o.Rules.Any(e => e.Type == 1));
            });
        }
        public bool TimeRules(IList<DataSpecSerialRuleResource> nodes)
        {
            // Zero or one Type 2 entries pass; two or more fail.
            return nodes.Count(e => e.Type == 2) < 2;
        }
        public bool CountRules(IList<DataSpecSerialRuleResource> nodes)
        {
            // Exactly one Type 1 entry passes, so none or duplicates fail.
            return nodes.Count(e => e.Type == 1) == 1;
        }

    }
}
