/*
 * Validates a linked-server object: Name and NativeName must each be non-empty and at most 50
 * characters, and Columns must be non-empty.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class LinkServerObjectValidator : BaseValidator<LinkServerObjectResource>
    {
        public LinkServerObjectValidator() : base()
        {
            RuleFor(o => o.Name).NotEmpty()
                .WithName("名称").WithMessage("{PropertyName}不可为空");
            RuleFor(o => o.NativeName).NotEmpty()
                .WithName("昵称").WithMessage("{PropertyName}不可为空");

            RuleFor(o => o.Name).MaximumLength(50)
                .WithName("名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.NativeName).MaximumLength(50)
                .WithName("昵称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.Columns)
                .NotEmpty().WithName("选择的数据列").WithMessage("{PropertyName}不能为空");

            // Each column is also checked by LinkServerObjectColumnValidator, so a single column
            // with State false or an unsupported type fails the whole object.
            RuleForEach(o => o.Columns).SetValidator(new LinkServerObjectColumnValidator());
        }
    }
}
