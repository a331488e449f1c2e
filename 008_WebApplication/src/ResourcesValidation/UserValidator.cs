/*
 * Validates one UserImportResource and is applied per element by UserImportValidator. Name and
 * LoginName are required, limited to 50 and 24 characters. Mobile and Email are optional, with
 * limits of 24 and 50.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 验证UserImportResource数据
    /// </summary>
    public class UserValidator : BaseValidator<UserImportResource>
    {
        /// <summary>
        /// 验证规则
        /// </summary>
        public UserValidator()
        {
            // The custom message applies only to NotEmpty; NotNull reports with the default
            // message under the display name 用户姓名.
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

            // Without a When guard, a whitespace-only LoginName of more than 24 characters gets
            // both the emptiness and the length error.
            RuleFor(o => o.LoginName)
                .MaximumLength(24)
                .WithName("登录名")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.Mobile)
                .MaximumLength(24)
                .WithName("移动电话")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            // A null Email passes; only its length is checked, not its format.
            RuleFor(o => o.Email)
                .MaximumLength(50)
                .WithName("邮件地址")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }

}
