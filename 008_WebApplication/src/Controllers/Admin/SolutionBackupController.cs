/*
 * Exposes admin HTTP endpoints that, for one project found by id, read and store a recurring
 * backup setting, schedule recurring or immediate backup jobs in Quartz, run a database restore,
 * and return backup log entries as a text file. Each action first looks up the project through
 * IProjectManager and answers 404 if there is none. It then injects the project into the request's
 * ICurrentDbConnection before resolving repositories or the scheduler, so those services act on
 * that project's database. Recurring and manual backups share one job name but use different
 * groups, so each replaces only its own earlier job.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Quartz;
using WebApplication.Filters;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using System.Text;
using Renvevio.Logging;

namespace WebApplication.Controllers.Admin
{
    /// <summary>
    /// Besides bearer-token authorization, the four type filters carry explicit Order values 1 to
    /// 4, which fix the sequence in which they run.
    /// </summary>
    [ApiController]
    [Route("api/v1/admin/backups")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]                         //AccessToken 驗證
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true, Order = 1)]
    [TypeFilter(typeof(ConsoleFilterAttribute), IsReusable = true, Order = 2)]
    [TypeFilter(typeof(ClientIpCheckFilterAttribute), IsReusable = true, Order = 3)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true, Order = 4)]
    public class SolutionBackupController : Controller
    {
        /// <summary>
        /// Used only to build the localized messages returned with 404 and 400 responses.
        /// </summary>
        private readonly IStringLocalizer _localizer;
        private readonly IProjectManager _projectManager;

        public SolutionBackupController(
            IStringLocalizer localizer,
            IProjectManager projectManager)
        {
            _localizer = localizer;
            _projectManager = projectManager;
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetBackup(
            string id,
            [FromServices] IServiceProvider serviceProvider)
        {
            //針對專案的資料庫執行
            var project = _projectManager.FirstOrDefault(e => e.Id == id);
            if (project == null)
                return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.Project));

            // The project is injected before the repository is resolved, so that the repository
            // works against this project's database.
            serviceProvider.GetService<ICurrentDbConnection>().Inject(project);
            var configurationRepository = serviceProvider.GetService<IConfigurationRepository>();

            var objectString = await configurationRepository.GetSettingAsync(SystemSetting.BackUp)
                                                            .ConfigureAwait(false);
            // When no backup setting has been stored, the response is 200 with an empty body
            // rather than 404.
            if (objectString == null)
                return Ok();
            
            // The setting holds the JSON that CreateBackup serialized, so it deserializes back
            // into the same BackUpObject shape.
            var backUpObject = JsonConvert.DeserializeObject<BackUpObject>(objectString.ToString());
            return Ok(backUpObject);
        }

        /// <summary>
        /// Interval and KeepTime holding their default value (for Interval, zero hours) are
        /// rejected with 400 before any project lookup.
        /// </summary>
        [HttpPost("{id}")]
        public async Task<IActionResult> CreateBackup(
            string id,
            [FromBody] BackUpObject backUpObject,
            [FromServices] IServiceProvider serviceProvider)
        {
            //檢查輸入參數
            if (backUpObject.Interval == default || backUpObject.KeepTime == default )
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));

            //針對專案的資料庫執行
            var project = _projectManager.FirstOrDefault(e => e.Id == id);
            if (project == null)
                return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.Project));

            serviceProvider.GetService<ICurrentDbConnection>().Inject(project);
            var scheduler = serviceProvider.GetService<ICurrentScheduler>();
            var configurationRepository = serviceProvider.GetService<IConfigurationRepository>();

            //序列化備份設定
            var backUpObjectString = JsonConvert.SerializeObject(backUpObject);

            //儲存至Setting
            await configurationRepository.UpsertSettingAsync(SystemSetting.BackUp, backUpObjectString)
                                         .ConfigureAwait(false);
            // The setting is saved before the job is rescheduled, so if scheduling later throws,
            // the new setting is still persisted.
            await configurationRepository.SaveAsync()
                                         .ConfigureAwait(false);

            //如果有找到的話，要先刪除原有的JOB
            var jobkey = new JobKey(SystemSetting.BackUp.ToString(), "BackUpJob");
            // Quartz rejects scheduling a job whose key already exists, so the previous recurring
            // job is deleted first. Deleting the job also removes its triggers.
            if (await scheduler.SolutionInstance.CheckExists(jobkey).ConfigureAwait(false))
            {
                await scheduler.SolutionInstance.DeleteJob(jobkey)
                                                .ConfigureAwait(false);
            }

            var job = JobBuilder.Create<BackUpJob>()
                                .WithIdentity(jobkey)
                                .Build();

            // The trigger reuses the job key's name and group. It fires first at StartTime and
            // then every Interval hours with no end; for example, Interval 24 with a 02:00 start
            // runs once a day at 02:00.
            var trigger = TriggerBuilder.Create()
                                        .WithIdentity(jobkey.Name, jobkey.Group)
                                        .StartAt(backUpObject.StartTime)
                                        .WithSimpleSchedule(s => { s.WithIntervalInHours(backUpObject.Interval)
                                                                    .RepeatForever(); })
                                        .Build();

            await scheduler.SolutionInstance
                           .ScheduleJob(job, trigger)
                           .ConfigureAwait(false);

            return Ok();
        }

        /// <summary>
        /// Uses the group manualBackupJob instead of BackUpJob, so a manual run never deletes or
        /// replaces the recurring schedule.
        /// </summary>
        [HttpPost("{id}/manualbackup")]
        public async Task<IActionResult> CreateManualBackup(
            string id,
            [FromServices] IServiceProvider serviceProvider)
        {
            //針對專案的資料庫執行
            var project = _projectManager.FirstOrDefault(e => e.Id == id);
            if (project == null)
                return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.Project));
            
            serviceProvider.GetService<ICurrentDbConnection>().Inject(project);
            var scheduler = serviceProvider.GetService<ICurrentScheduler>();

            //如果有找到的話，要先刪除原有的JOB
            var jobkey = new JobKey(SystemSetting.BackUp.ToString(), "manualBackupJob");
            // A job left under the manual key by an earlier request is removed, so the new job can
            // be scheduled without a key clash.
            if (await scheduler.SolutionInstance.CheckExists(jobkey).ConfigureAwait(false))
            {
                await scheduler.SolutionInstance
                               .DeleteJob(jobkey)
                               .ConfigureAwait(false);
            }


            var job = JobBuilder.Create<BackUpJob>()
                                .WithIdentity(jobkey)
                                .Build();

            // With no schedule, this trigger fires once, as soon as the scheduler picks it up.
            var trigger = TriggerBuilder.Create()
                                        .WithIdentity(SystemSetting.BackUp.ToString(), "manualBackupJob")
                                        .StartNow()
                                        .Build();

            await scheduler.SolutionInstance
                           .ScheduleJob(job, trigger)
                           .ConfigureAwait(false);

            return Ok();
        }

        [HttpPost("{id}/manualrestore")]
        public async Task<IActionResult> CreateManualRestore(
            string id,
            [FromBody] BackUpObject backUpObject,
            [FromServices] IServiceProvider serviceProvider)
        {
            //針對專案的資料庫執行
            var project = _projectManager.FirstOrDefault(e => e.Id == id);
            if (project == null)
                return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.Project));

            serviceProvider.GetService<ICurrentDbConnection>().Inject(project);

            // RestoreDatabaseAsync signals success with null. Any non-null value is returned as
            // the body of a 409 response.
            var result = await _projectManager.RestoreDatabaseAsync(serviceProvider, backUpObject, project).ConfigureAwait(false);
            
            if (result != null)
                return Conflict(result);

            return Ok();
        }

        /// <summary>
        /// Answers the GET log route and returns a downloadable text file rather than JSON.
        /// </summary>
        [HttpGet("{id}/log")]
        public async Task<IActionResult> CreateManualRestore(
            string id,
            [FromServices] IServiceProvider serviceProvider)
        {
            var project = _projectManager.FirstOrDefault(e => e.Id == id);
            if (project == null)
                return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.Project));

            serviceProvider.GetService<ICurrentDbConnection>().Inject(project);

            // Selects every log entity whose ObjectType equals the numeric value of
            // SystemSetting.BackUp.
            var logs = await serviceProvider.GetService<IRepositoryBase>()
                                             .GetEntityListAsync<LogEntity>(e => e.ObjectType == (int)SystemSetting.BackUp)
                                             .ConfigureAwait(false);
            // 100 is only the starting capacity. Each entry becomes one line, "LogDateTime
            // Operation", in the order the repository returned them. An empty list yields an empty
            // file.
            var logBuilder = new StringBuilder(100);
            foreach (var entity in logs)
            {
                logBuilder.Append(entity.LogDateTime).Append(" ").AppendLine(entity.Operation);
            }

            // Encoding.UTF8.GetBytes writes no byte-order mark. The file name is backup_log_
            // followed by 14 digits of server-local time, from year down to second.
            return File(Encoding.UTF8
                                .GetBytes(logBuilder.ToString()),
                        "text/plain", $"backup_log_{DateTime.Now:yyyyMMddHHmmss}.txt");
        }
    }
}
