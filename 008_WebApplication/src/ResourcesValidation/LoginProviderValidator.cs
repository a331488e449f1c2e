/*
 * Validates a login provider resource. The display name gets the same rules as a category name,
 * with a 64-character limit. The identity name is optional but may contain only letters and
 * digits. Option must be set, and Type must be a declared LoginProviderType value.
 */
using System;
using System.Linq;
using System.Text.Json;
using FluentValidation;
using Renvevio.DomainModels;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class LoginProviderValidator : BaseValidator<LoginProviderResource>
    {
        public LoginProviderValidator()
        {
            RuleFor(o => o.Name).NotEmpty().WithName("显示名称").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(64).WithName("显示名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.Name).Must(ValidationInternal.NoInvalidCharSymbol).WithName("显示名称")
                .WithMessage("不能含有 \\ / : * ? < > | [ ]");

            RuleFor(o => o.IdentityName).MaximumLength(64).WithName("显示名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");
            // Null passes, and so does an empty string, because All is true on an empty sequence.
            // "ab_1" fails on the underscore, while non-Latin letters pass, since
            // char.IsLetterOrDigit accepts any Unicode letter.
            RuleFor(o => o.IdentityName).Must(s => s == null || s.All(e => char.IsLetterOrDigit(e))).WithName("显示名称")
                .WithMessage("只允许使用字母和数字");

            RuleFor(o => o.Option).NotNull().WithName("配置项").WithMessage("{PropertyName}不能为空");
            // No WithName is set here, so {PropertyName} falls back to the property's own name.
            RuleFor(o => o.Type).Must(SupportedType).WithMessage("{PropertyName}设置了不在允许范围内值");
        }

        /// <summary>
        /// Enum.IsDefined accepts only values declared in the enum. A combination of values that is
        /// not itself declared returns false.
        /// </summary>
        private static bool SupportedType(int t) => Enum.IsDefined(typeof(LoginProviderType), t);
    }
}
