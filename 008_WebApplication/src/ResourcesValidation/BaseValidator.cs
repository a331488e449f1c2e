/*
 * Both the synchronous and asynchronous validation entry points are replaced so they run the same
 * loop over the declared rules. Each loop collects the non-null failures into one result, in the
 * order the rules were declared. When the validator's CascadeMode is StopOnFirstFailure, the first
 * failure from any rule ends validation, so later rules never run.
 */
using FluentValidation;
using FluentValidation.Internal;
using FluentValidation.Results;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public abstract class BaseValidator<T> : AbstractValidator<T>
    {
        protected BaseValidator()
        {
        }

        public override ValidationResult Validate(ValidationContext<T> context)
        {
            var result = new ValidationResult();
            // If PreValidate returns false, validation ends with whatever PreValidate put into the
            // result, before the null check and before any rule.
            if (!PreValidate(context, result))
            {
                return result;
            }
            EnsureInstanceNotNull(context.InstanceToValidate);
            // This is read once per call; under StopOnFirstFailure a failing Name rule means child
            // collection rules declared after it are skipped entirely.
            var cascade = CascadeMode == CascadeMode.StopOnFirstFailure;
            foreach (var rule in this)
            {
                // Null entries from a rule are dropped so they never reach Errors.
                var failures = rule.Validate(context).Where(failure => failure != null);
                foreach (var failure in failures)
                {
                    result.Errors.Add(failure);
                    if (cascade)
                    {
                        return result;
                    }
                }
            }

            return result;
        }

        public override async Task<ValidationResult> ValidateAsync(ValidationContext<T> context, CancellationToken cancellation = new CancellationToken())
        {
            var result = new ValidationResult();
            if (!PreValidate(context, result))
            {
                return result;
            }
            EnsureInstanceNotNull(context.InstanceToValidate);
            var cascade = CascadeMode == CascadeMode.StopOnFirstFailure;
            foreach (var rule in this)
            {
                // Cancellation is checked before each rule, so a token cancelled mid-run throws
                // instead of returning partial errors.
                cancellation.ThrowIfCancellationRequested();
                var failures = (await rule.ValidateAsync(context, cancellation)).Where(failure => failure != null);
                foreach (var failure in failures)
                {
                    result.Errors.Add(failure);
                    if (cascade)
                    {
                        return result;
                    }
                }
            }
            return result;
        }
    }
}
