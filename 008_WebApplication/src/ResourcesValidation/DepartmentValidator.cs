/*
 * Validates a DepartmentResource: Name is required and limited to 50 characters, and Code is
 * optional but also limited to 50 characters.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 验证DepartmentResource数据
    /// </summary>
    public class DepartmentValidator : BaseValidator<DepartmentResource>
    {
        /// <summary>
        /// 验证规则
        /// </summary>
        public DepartmentValidator()
        {
            RuleFor(o => o.Name)
                .NotEmpty()
                .WithName("部门名称")
                .WithMessage("{PropertyName}不能为空");

            // There is no When guard here, so a whitespace-only name longer than 50 characters
            // reports both the emptiness and the length error.
            RuleFor(o => o.Name)
                .MaximumLength(50)
                .WithName("部门名称")
                .WithMessage("{PropertyName}不能超过{MaxLength}个字符");

            // A null Code passes, since the length check only applies to non-null strings.
            RuleFor(o => o.Code)
                .MaximumLength(50)
                .WithName("部门编码")
                .WithMessage("{PropertyName}不能超过{MaxLength}个字符"); 
            
        }
    }

}
