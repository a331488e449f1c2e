/*
 * Validates a UserAddResource. Name and LoginName are required, with Name limited to 50 characters
 * and LoginName to 24. Mobile and Email are optional, with limits of 24 and 50. These match the
 * limits UserValidator applies to imported users.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 验证UserAddResource数据
    /// </summary>
    public class UserAddValidator : BaseValidator<UserAddResource>
    {
        /// <summary>
        /// 验证规则
        /// </summary>
        public UserAddValidator()
        {
            // WithName sets the display name for both checks, but the custom message attaches only
            // to NotEmpty, so a null Name fails NotNull with the library's default message.
            RuleFor(o => o.Name).NotNull()
                .WithName("用户姓名")
                .NotEmpty()
                .WithMessage("{PropertyName}不可为空");

            RuleFor(o => o.Name)
                .MaximumLength(50)
                .WithName("用户姓名")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.LoginName).NotNull()
                .WithName("登录名")
                .NotEmpty()
                .WithMessage("{PropertyName}不可为空");

            RuleFor(o => o.LoginName)
                .MaximumLength(24)
                .WithName("登录名")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            // Length counts characters, so 24 passes and 25 fails; a null Mobile passes.
            RuleFor(o => o.Mobile)
                .MaximumLength(24)
                .WithName("移动电话")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.Email)
                .MaximumLength(50)
                .WithName("邮件地址")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");
             
            
        }
    }

}
