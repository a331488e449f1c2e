/*
 * Validates the RawFilter of a view combine source: null or blank is accepted, and otherwise it
 * may have at most 4000 characters, double the 2000 allowed for linked-server object collections.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Renvevio.Resources;
using WebApplication.Services;

namespace WebApplication.ResourcesValidation
{
    public class ViewCombineSourceValidator : BaseValidator<ViewCombineSourceResource>
    {
        public ViewCombineSourceValidator() : base()
        {
            RuleFor(o => o.RawFilter)
                .MaximumLength(4000)
                .When(o => !string.IsNullOrWhiteSpace(o.RawFilter))
                .WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
