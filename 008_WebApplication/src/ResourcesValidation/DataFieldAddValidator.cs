/*
 * Checks a data field before it is added: name, cell address, data type and base type must be
 * non-empty, the name is limited to 24 characters and checked by
 * ValidationInternal.NoInvalidCharSymbol, and FieldLength may not be negative.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 数据项验证类
    /// </summary>
    public class DataFieldAddValidator : BaseValidator<DataFieldResource>
    {
        public DataFieldAddValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("数据项").WithMessage("{PropertyName}不能为空");
            // The length rule is skipped for blank names, so an empty name reports only the
            // non-empty error.
            RuleFor(o => o.Name).MaximumLength(24).When(o => !string.IsNullOrWhiteSpace(o.Name)).WithName("数据项").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.Name).Must(ValidationInternal.NoInvalidCharSymbol).WithName("数据项名称").WithMessage("{PropertyName}不能含有特殊字符");
            RuleFor(o => o.FieldRange).NotEmpty().WithName("数据项单元格地址").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.DataType).NotEmpty().WithName("数据项类型").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.BaseType).NotEmpty().WithName("数据基础类型").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.FieldLength).GreaterThanOrEqualTo(0).WithName("数据项长度属性").WithMessage("{PropertyName}需大于等于0");
        }
    }
}
