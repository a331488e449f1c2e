/*
 * Checks a chart data source by passing each column, source table and relation to its own child
 * validator, and limits RawFilter to 4000 characters.
 */
using System;
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class StrategyChartSourceValidator : BaseValidator<StrategyChartSourceResource>
    {
        public StrategyChartSourceValidator()
        {
            RuleForEach(o => o.Columns).SetValidator(new StrategyChartSourceFieldValidator());

            RuleForEach(o => o.Sources).SetValidator(new SourceTableValidator());

            RuleForEach(o => o.Relations).SetValidator(new SourceRelationValidator());

            // Blank or whitespace filters skip the length check, so RawFilter is optional.
            RuleFor(o => o.RawFilter).MaximumLength(4000).When(o => !String.IsNullOrWhiteSpace(o.RawFilter)).WithName("筛选条件").WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
