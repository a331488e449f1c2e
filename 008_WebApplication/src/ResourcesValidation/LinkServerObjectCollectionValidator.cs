/*
 * Validates the optional RawFilter of a linked-server object collection. A null or blank filter is
 * accepted; otherwise it must be at most 2000 characters and pass
 * ValidationInternal.NoInvalidSqlSymbol.
 */
using FluentValidation;
using Renvevio.Resources;
using WebApplication.Services;
namespace WebApplication.ResourcesValidation
{
    public class LinkServerObjectCollectionValidator : BaseValidator<LinkServerObjectCollectionResource>
    {
        public LinkServerObjectCollectionValidator() : base()
        {
            RuleFor(o => o.RawFilter)
                .MaximumLength(2000)
                .When(o => !string.IsNullOrWhiteSpace(o.RawFilter))
                .WithName("筛选条件")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            // The two rules run independently, so an overlong filter that also has a rejected
            // symbol reports two errors.
            RuleFor(o => o.RawFilter)
                .Must(ValidationInternal.NoInvalidSqlSymbol)
                .When(o => !string.IsNullOrWhiteSpace(o.RawFilter))
                .WithName("筛选条件")
                .WithMessage("{PropertyName}包含非法字符");
        }
    }
}
