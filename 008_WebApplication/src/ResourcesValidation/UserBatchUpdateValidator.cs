/*
 * Validates a UserBatchUpdateResource: the Users list and the Permissions list must each be
 * non-null and contain at least one element. The entries themselves are not checked in this
 * validator.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 验证UserBatchUpdateResource数据
    /// </summary>
    public class UserBatchUpdateValidator : BaseValidator<UserBatchUpdateResource>
    {
        /// <summary>
        /// 验证规则
        /// </summary>
        public UserBatchUpdateValidator()
        {
            RuleFor(r => r.Users)
                .NotEmpty()
                .WithName("用户列表")
                .WithMessage("{PropertyName}不可为空");

            RuleFor(r => r.Permissions)
                .NotEmpty()
                .WithName("部门角色列表")
                .WithMessage("{PropertyName}不可为空");
        }
    }

}
