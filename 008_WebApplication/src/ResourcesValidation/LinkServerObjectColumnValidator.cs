/*
 * Validates a link-server object column: its name is required and limited to 24 characters, its
 * State must be true, and both Type and DataType must pass CheckType.
 */
using System.Text.RegularExpressions;
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class LinkServerObjectColumnValidator : BaseValidator<LinkServerObjectColumnResource>
    {
        public LinkServerObjectColumnValidator() : base()
        {
            RuleFor(o => o.Name).NotNull().NotEmpty()
                .WithName("数据列名称")
                .WithMessage("{PropertyName}不可为空");

            RuleFor(o => o.Name)
                .MaximumLength(24)
                .WithName("数据列名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.State).Equal(true).WithName("数据列注册状态")
                .WithMessage("{PropertyName}不可为false");

            RuleFor(o => o.Type).Must(CheckType).WithName("数据列注册类型").WithMessage("{PropertyName}不支持");

            RuleFor(o => o.DataType).Must(CheckType).WithName("数据列原生类型").WithMessage("{PropertyName}不支持");
        }

        /// <summary>
        /// Rejects null, and rejects any value the ValidationInternal.LinkObjectColumnType pattern
        /// matches, ignoring case. A match means the type is unsupported, so only non-matching
        /// strings pass.
        /// </summary>
        public bool CheckType(string typeString)
        {
            var regex = new Regex(ValidationInternal.LinkObjectColumnType, RegexOptions.IgnoreCase);
            return typeString != null && !regex.IsMatch(typeString);
        }
    }
}
