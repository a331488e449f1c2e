/*
 * Checks that a trigger's CronExpression is accepted by Quartz's CronExpression.IsValidExpression,
 * and reports one failure when it is not.
 */
using FluentValidation;
using Quartz;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class CronJobTriggerValidator : BaseValidator<CronJobTriggerResource>
    {
        public CronJobTriggerValidator()
        {         
            RuleFor(o => o.CronExpression)
                .Must(IsValidCronExpression)
                .WithName("定时任务")
                .WithMessage("{PropertyName}表达式不正确");
        }

        /// <summary>
        /// Public predicate passed to Must; the decision is left entirely to Quartz's parser.
        /// </summary>
        public bool IsValidCronExpression(string cronExpression)
        {
            return CronExpression.IsValidExpression(cronExpression);
        }
    }
}
