/*
 * Validates a data field's name and its flag properties: the name must be non-empty, at most 24
 * characters and free of the characters NoInvalidCharSymbol rejects, and a primary-key field must
 * also be marked required.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 数据项验证类
    /// </summary>
    public class DataFieldValidator : BaseValidator<DataFieldResource>
    {
        public DataFieldValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("字段名").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("字段名").WithMessage("{PropertyName}最多{MaxLength}个字符");
            // The character check runs only for non-blank names, so a blank name is reported once,
            // by the NotEmpty rule.
            RuleFor(o => o.Name).Must(ValidationInternal.NoInvalidCharSymbol).WithName("字段名").When(o => !string.IsNullOrWhiteSpace(o.Name)).WithMessage("{PropertyName}不能含有()[]{}等字符");
            RuleFor(o => o.PrimaryKey).NotNull().WithName("主键属性").WithMessage("{PropertyName}不能为null");
            RuleFor(o => o.Required).NotNull().WithName("必填属性").WithMessage("{PropertyName}不能为null");
            // Example: PrimaryKey true with Required false fails, while PrimaryKey false skips
            // this rule entirely.
            RuleFor(o => o.Required).Equal(true).When(i=>i.PrimaryKey).WithName("必填属性").WithMessage("勾选主键时,{PropertyName}的属性值不能为{ComparisonValue} ");
            RuleFor(o => o.Hide).NotNull().WithName("预览隐藏属性").WithMessage("{PropertyName}不能为null");
            RuleFor(o => o.Editable).NotNull().WithName("可编辑属性").WithMessage("{PropertyName}不能为null");
            RuleFor(o => o.Clean).NotNull().WithName("清空属性").WithMessage("{PropertyName}不能为null");
        }
    }
}
