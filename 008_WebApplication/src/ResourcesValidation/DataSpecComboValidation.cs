/*
 * Validates combo resources and their nodes with FluentValidation. Each node needs a non-empty
 * Item of at most 24 characters. The combo and add-combo validators apply the same rules to the
 * name, the conditional source fields, each node and the filter, passing every ComboNode element
 * to DataSpecComboNodeValidator.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class DataSpecComboNodeValidator : BaseValidator<DataSpecComboNodeResource>
    {
        public DataSpecComboNodeValidator()
        {
            RuleFor(o => o.Item).NotEmpty().WithName("节点名称").WithMessage("{PropertyName}不能为空");
            // Length is checked only once Item has text, so a blank Item reports just the
            // emptiness message, not both.
            RuleFor(o => o.Item).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Item)).WithName("节点名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
    public class DataSpecComboValidator : BaseValidator<DataSpecComboResource>
    {
        public DataSpecComboValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            // {PropertyName} in the message is replaced by the WithName text, and {MaxLength} by
            // the configured limit.
            RuleFor(o => o.TableId).NotEmpty().When(o => o.SourceType == true).WithName("取值来源表").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.ValueFieldId).NotEmpty().When(o => o.SourceType == true).WithName("取值字段").WithMessage("{PropertyName}不能为空");
            // One node validator instance is built at construction and reused for every element. A
            // null ComboNode collection is skipped rather than reported.
            RuleForEach(o => o.ComboNode).SetValidator(new DataSpecComboNodeValidator());
            RuleFor(o => o.RawFilter).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
    public class DataSpecComboAddValidator : BaseValidator<DataSpecComboAddResource>
    {
        public DataSpecComboAddValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.TableId).NotEmpty().When(o => o.SourceType == true).WithName("取值来源表").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.ValueFieldId).NotEmpty().When(o => o.SourceType == true).WithName("取值字段").WithMessage("{PropertyName}不能为空");
            // Matches the ComboNode rule above, so node errors read the same whichever resource
            // type is validated.
            RuleForEach(o => o.ComboNode).SetValidator(new DataSpecComboNodeValidator());
            RuleFor(o => o.RawFilter).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
