/*
 * Defines FluentValidation rules for check resources in two near-identical validators, one for the
 * stored resource and one for the add resource. Each checks the name, requires the table and value
 * field only when SourceType is true, passes every CheckNode element to DataSpecCheckNodeValidator
 * and caps RawFilter length.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class DataSpecCheckValidator : BaseValidator<DataSpecCheckResource>
    {
        public DataSpecCheckValidator()
        {
            // NotEmpty fails on null, empty or whitespace-only names. The 24-character cap is a
            // separate rule that passes on null, so a 25-character name fails only the second
            // rule.
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            // These rules are conditional: when SourceType is not true, an empty TableId or
            // ValueFieldId is accepted.
            RuleFor(o => o.TableId).NotEmpty().When(o => o.SourceType == true).WithName("取值来源表").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.ValueFieldId).NotEmpty().When(o => o.SourceType == true).WithName("取值字段").WithMessage("{PropertyName}不能为空");
            RuleForEach(o => o.CheckNode).SetValidator(new DataSpecCheckNodeValidator());
            // A whitespace-only filter skips the 4000-character limit entirely.
            RuleFor(o => o.RawFilter).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
    public class DataSpecCheckAddValidator : BaseValidator<DataSpecCheckAddResource>
    {
        public DataSpecCheckAddValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.TableId).NotEmpty().When(o => o.SourceType == true).WithName("取值来源表").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.ValueFieldId).NotEmpty().When(o => o.SourceType == true).WithName("取值字段").WithMessage("{PropertyName}不能为空");
            RuleForEach(o => o.CheckNode).SetValidator(new DataSpecCheckNodeValidator());
            RuleFor(o => o.RawFilter).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
