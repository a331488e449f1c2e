/*
 * Validates the Name of a view combine field: it is required, at most 24 characters, and free of
 * the characters that ValidationInternal.NoInvalidCharSymbol rejects.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Renvevio.Resources;
using WebApplication.Services;

namespace WebApplication.ResourcesValidation
{
    public class ViewCombineFieldValidator : BaseValidator<ViewCombineFieldResource>
    {
        public ViewCombineFieldValidator() : base()
        {

            RuleFor(o => o.Name).NotEmpty()
                .WithName("视图字段").WithMessage("{PropertyName}不可为空");

            RuleFor(o => o.Name).MaximumLength(24)
                .WithName("视图字段").WithMessage("{PropertyName}最多{MaxLength}个字符");


            // Unlike the two rules above, this message has no field label. All three rules run, so
            // one bad name can report several errors.
            RuleFor(o => o.Name).Must(ValidationInternal.NoInvalidCharSymbol)
                .WithName("视图字段").WithMessage("不能有特殊字符");

        }
    }
}
