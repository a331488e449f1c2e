/*
 * Validates a user import batch. The Users list must be present and non-empty. Each entry must
 * have a Name and LoginName and must pass UserValidator's length limits. Neither names nor login
 * names may repeat within the list.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Renvevio.Resources;
using WebApplication.ResourcesRequest;

namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 验证UserImportRequest数据
    /// </summary>
    public class UserImportValidator : BaseValidator<UserImportRequest>
    {
        /// <summary>
        /// 验证规则
        /// </summary>
        public UserImportValidator()
        {
            //添加User Import验证
            RuleFor(o => o.Users).NotNull()
                .WithName("导入用户信息")
                .NotEmpty()
                .WithMessage("{PropertyName}不可为空");

            //添加User验证
            RuleForEach(o => o.Users).Must(d => !string.IsNullOrWhiteSpace(d.Name))
                .WithMessage("用户姓名不可为空");

            RuleForEach(o => o.Users).Must(d => !string.IsNullOrWhiteSpace(d.LoginName))
                .WithMessage("登录名不可为空");

            // Runs UserValidator on every entry, and its errors carry the element path, such as
            // Users[2].LoginName.
            RuleForEach(o => o.Users).SetValidator(new UserValidator());

            // The two uniqueness checks are independent, so a list can fail one, both or neither.
            RuleFor(o => o.Users).Must(NoDuplicateName)
                .WithMessage("用户姓名不能重复");
            
            RuleFor(o => o.Users).Must(NoDuplicateLoginName)
                .WithMessage("登录名不能重复");
        }

        /// <summary>
        /// HashSet.Add returns false on the first repeat and All stops there. The comparison is
        /// case-sensitive, so "Li" and "li" count as distinct. A null list passes here and is
        /// reported by NotNull.
        /// </summary>
        private bool NoDuplicateName(IList<UserImportResource> user)
        {
            var treasure = new HashSet<string>();

            return user == null || user.All(resource => treasure.Add(resource.Name));
        }

        /// <summary>
        /// Same scan keyed on LoginName; two entries with a null LoginName count as a duplicate.
        /// </summary>
        private bool NoDuplicateLoginName(IList<UserImportResource> user)
        {
            var treasure = new HashSet<string>();

            return user == null || user.All(resource => treasure.Add(resource.LoginName));
        }
    }

}
