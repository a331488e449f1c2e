/*
 * Validates a relation between two source tables. Each side needs an id greater than zero, a
 * non-empty table name and a non-empty native name, each at most 24 characters. The join needs a
 * non-empty operator and a non-empty condition of at most 4000 characters.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class SourceRelationValidator : BaseValidator<SourceRelationResource>
    {
        public SourceRelationValidator()
        {
            // 表名
            RuleFor(o => o.LeftTableId).GreaterThan(0).WithName("左数据表ID值").WithMessage("{PropertyName}非法");
            RuleFor(o => o.LeftTableName).NotEmpty().WithName("左数据英文名").WithMessage("{PropertyName}为空");
            // The When guard skips the length check for null or blank names, so a blank value
            // yields only the "empty" message. A 25-character name fails this rule and a
            // 24-character one passes.
            RuleFor(o => o.LeftTableName).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.LeftTableName))
                .WithName("左数据英文名").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.LeftNativeName).NotEmpty().WithName("左数据表名").WithMessage("{PropertyName}为空");
            RuleFor(o => o.LeftNativeName).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.LeftNativeName))
                .WithName("左数据表名").WithMessage("{PropertyName}最多{MaxLength}个字符");

            // GreaterThan(0) rejects both 0 and negative ids, so an unset integer id fails here.
            RuleFor(o => o.RightTableId).GreaterThan(0).WithName("右数据表ID值").WithMessage("{PropertyName}非法");
            RuleFor(o => o.RightTableName).NotEmpty().WithName("右数据表英文名").WithMessage("{PropertyName}为空");
            RuleFor(o => o.RightTableName).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.RightTableName))
                .WithName("右数据表英文名").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.RightNativeName).NotEmpty().WithName("右数据表名").WithMessage("{PropertyName}为空");
            RuleFor(o => o.RightNativeName).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.RightNativeName))
                .WithName("右数据表名").WithMessage("{PropertyName}最多{MaxLength}个字符");

            // 过滤条件
            RuleFor(o => o.Operator).NotEmpty().WithName("运算符").WithMessage("{PropertyName}为空");
            // Operator has no length rule, but the raw condition is capped because it can be long
            // free text.
            RuleFor(o => o.RawCondition).NotEmpty().WithName("关联条件").WithMessage("{PropertyName}为空");
            // The cap is 4000 characters, matching the shared Length_4000 constant. The When guard
            // again keeps a blank condition from reporting twice.
            RuleFor(o => o.RawCondition).MaximumLength(4000).When(o => !string.IsNullOrWhiteSpace(o.RawCondition))
                .WithName("关联条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
