/*
 * Checks a switch resource. The name, the close value and the open value must each be non-empty
 * and at most 24 characters long. Each property has separate emptiness and length rules, so each
 * failure reports its own message.
 */
using FluentValidation;
using System.Linq;
using Renvevio.Resources;
using static System.Linq.Enumerable;

namespace WebApplication.ResourcesValidation
{
    public class DataSpecSwitchValidator : BaseValidator<DataSpecSwitchResource>
    {
        public DataSpecSwitchValidator() : base()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("名称").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.CloseValue).NotEmpty().WithName("左值").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.CloseValue).MaximumLength(24).WithName("左值").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.OpenValue).NotEmpty().WithName("右值").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.OpenValue).MaximumLength(24).WithName("右值").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
