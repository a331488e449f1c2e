/*
 * Checks a cron job's Name with the same three rules used for category names, then checks each
 * entry of Triggers with CronJobTriggerValidator.
 */
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class CronJobValidator : BaseValidator<CronJobResource>
    {
        public CronJobValidator()
        {
            RuleFor(o => o.Name)
                .NotEmpty()
                .WithName("定时任务名称")
                .WithMessage("{PropertyName}不能为空");

            RuleFor(o => o.Name)
                .MaximumLength(24)
                .WithName("定时任务名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.Name)
                .Must(ValidationInternal.NoInvalidCharSymbol)
                .WithName("定时任务名称")
                .WithMessage(@"不能含有 \ / : * ? < > | [ ]");

            // One child validator is built per CronJobValidator and reused for every trigger, so a
            // bad expression in any trigger fails the job.
            RuleForEach(o => o.Triggers).SetValidator(new CronJobTriggerValidator());
        }       
    }
}
