/*
 * Requires a WeiXin option's AppId and AppSecret to be non-empty. Neither gets a length or format
 * check.
 */
using FluentValidation;
using Renvevio.Options;

namespace WebApplication.ResourcesValidation
{
    public class WeiXinOptionValidator : BaseValidator<WeiXinOption>
    {
        public WeiXinOptionValidator()
        {
            RuleFor(o => o.AppId).NotEmpty().WithName("AppId").WithMessage("{PropertyName}不可为空");
            RuleFor(o => o.AppSecret).NotEmpty().WithName("AppSecret").WithMessage("{PropertyName}不可为空");
        }
    }
}
