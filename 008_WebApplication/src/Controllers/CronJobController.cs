/*
 * Exposes a JWT-protected REST API for cron jobs: listing, reading, creating, updating, deleting
 * and re-sequencing them, switching their state, reading and deleting their logs, and running one
 * immediately. Writes go through the repository, add a system log entry, and are committed by a
 * single SaveAsync whose result decides success. After a successful save, the job's State decides
 * whether StartCronJobAsync or StopCronJobAsync brings the Quartz scheduler in line with the
 * stored triggers. Both helpers and InvokeCronJob keep their Quartz jobs in the group
 * "CronJobHeadJob", and DeleteExistJob clears an old job before a new one with the same key is
 * scheduled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl.Matchers;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action requires JWT bearer authentication and runs through TokenFilterAttribute and
    /// KnownExceptionFilterAttribute; the write actions also add DesignerFilterAttribute.
    /// </summary>
    [Route("api/v1/cronjobs")]
    [ApiController]
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class CronJobController : Controller
    {
        private readonly ILogger _logger;
        private readonly ICronJobRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;
        private readonly IScheduler _scheduler;

        public CronJobController(ILogger<CronJobController> logger, ICronJobRepository repository, ICurrentScheduler scheduler, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            // The scheduler comes from the injected ICurrentScheduler's SolutionInstance, and
            // every scheduling helper in this class uses that one instance.
            _scheduler = scheduler.SolutionInstance;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        [HttpGet]
        public async Task<IActionResult> Index([FromQuery]CronJobPagingRequest request)
        {
            // A null request or a failed model binding is rejected before any repository call.
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var result = await _repository.GetCronJobListAsync(request);

            // The paging metadata of the result goes into response headers through AddXPagination,
            // and the body carries only the mapped items.
            Response.Headers.AddXPagination(result);

            var payload = _mapper.Map<IList<ShortCronJobResource>>(result);

            return Ok(payload);
        }

        [HttpGet("{id}", Name = "GetCronJob")]
        public async Task<IActionResult> GetCronJob(int id)
        {
            // Ids of zero or below are rejected without a repository lookup.
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var entity = await _repository.GetCronJobEntityAsync(id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.CronJob));
            }

            var payload = _mapper.Map<CronJobResource>(entity);

            return Ok(payload);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "AddCronJob")]
        public async Task<IActionResult> AddCronJob([FromBody]CronJobResource cronjobResource)
        {
            // The cast assumes the authenticated principal is a UserPrincipal; its Profile
            // supplies the creator id and the log fields.
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<CronJobEntity>(cronjobResource);
            // Forcing Id to 0 makes the new record ignore any Id sent in the body, so the name
            // predicate below compares against every existing record.
            entity.Id = 0;
            entity.LastExecutionTime = DateTime.Now;
            entity.CreateUser = profile.Id;
            entity.CreateDate = DateTime.Now;

            Expression<Func<CronJobEntity, bool>> predicate = e => e.Id != entity.Id && e.Name == entity.Name;
            if (entity.Id == 0 && await _repository.CheckConflictAsync(predicate))
            {
                // A name already used by another cron job answers 409 before anything is added.
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.CronJob));
            }
            await _repository.AddCronJobAsync(entity);
            LogEntity log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.CronJob),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            // The system log entry is added before the save, so the new job and its log entry are
            // committed by the same SaveAsync call.
            await _repository.AddSystemLog(log);
            // A save that reports zero or fewer changes is treated as a failure and returns a
            // server error without touching the scheduler.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.CronJob));
            }

            var payload = _mapper.Map<CronJobResource>(entity);
            _logger.LogInformation("CronJob {id} {name} create by {uid} {username} in {solution}", payload.Id, payload.Name, profile.Id, profile.Name, profile.Solution);

            // Scheduling happens only after the save succeeded, so the scheduler is changed only
            // for a committed record.
            if(entity.State)
            {
                await StartCronJobAsync(entity);
            }
            else
            {
                await StopCronJobAsync(entity);
            }

            // The Location header points to the GetCronJob route with the id held by the entity
            // after the save.
            return CreatedAtRoute("GetCronJob", new { id = entity.Id }, payload);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCronJob(int id)
        {
            Expression<Func<CronJobEntity, bool>> predicate = e => e.Id == id;
            // The repository's CheckConflictAsync is used here as an existence test: false means
            // no record has this id.
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.CronJob));
            };
            var entity = await _repository.GetCronJobEntityAsync(id);
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            // The entity is loaded first so its Name and Triggers are still available for the log
            // and for unscheduling after deletion.
            await _repository.DeleteCronJobAsync(entity);
            LogEntity log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.CronJob),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.CronJob));
            }

            _logger.LogInformation("CronJob {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            // Unscheduling uses the Triggers of the entity loaded before deletion, and it runs
            // only after the delete was saved.
            await StopCronJobAsync(entity);

            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateCronJob(int id, [FromBody]CronJobResource cronJobResource)
        {
            if (cronJobResource == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            Expression<Func<CronJobEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.CronJob));
            };

            // A record whose ExecutionState is negative is refused with a 409, so no update
            // happens while that state holds.
            Expression<Func<CronJobEntity, bool>> predicate2 = e => e.Id == id && e.ExecutionState < 0;
            if (await _repository.CheckConflictAsync(predicate2))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotEditWithExecutingConflict, CoreString.CronJob));
            };

            var profile = ((UserPrincipal)HttpContext.User).Profile;
            // The route id overrides any Id in the body, so the checks and the update target the
            // same record.
            var entity = _mapper.Map<CronJobEntity>(cronJobResource);
            entity.Id = id;
            // The name check excludes the record being edited, so keeping its own name is allowed,
            // while taking another job's name returns 409.
            Expression<Func<CronJobEntity, bool>> predicate3 = e => e.Id != entity.Id && e.Name == entity.Name;

            if (await _repository.CheckConflictAsync(predicate3))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.CronJob));
            }
            await _repository.UpdateCronJobAsync(entity);
            LogEntity log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.CronJob),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.CronJob));
            }
            _logger.LogInformation("CronJob {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            // The State sent in the body decides the scheduling, just as on create; a disabled job
            // has its trigger jobs removed.
            if (entity.State)
            {
                await StartCronJobAsync(entity);
            }
            else
            {
                await StopCronJobAsync(entity);
            }

            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/seq")]
        public async Task<IActionResult> UpdateCronJobSeq(int id, [FromBody]ShortCronJobResource request)
        {
            Expression<Func<CronJobEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.CronJob));
            };

            // The route id is copied into the request before mapping, so the mapped entity targets
            // the record checked above.
            request.Id = id;
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<CronJobEntity>(request);
            // Only the sequence update is stored here; unlike the other writes, no system log
            // entry is added.
            await _repository.UpdateCronJobSeqAsync(entity);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.CronJob));
            }
            _logger.LogInformation("CronJob {id} {name} set {seq} by {uid} {username} in {solution}", entity.Id, entity.Name, entity.Seq, profile.Id, profile.Name, profile.Solution);
            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/state")]
        public async Task<IActionResult> UpdateCronJobState(int id, [FromQuery]int state)
        {
            Expression<Func<CronJobEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.CronJob));
            };

            // The new state is saved before the record is reloaded, so the start or stop decision
            // below reads the stored State and Triggers.
            await _repository.PatchCronJobAsync(id, state);
            await _repository.SaveAsync();

            var entity = await _repository.GetCronJobEntityAsync(id);

            if(entity.State)
            {
                await StartCronJobAsync(entity);
            }
            else
            {
                await StopCronJobAsync(entity);
            }

            return Ok();
        }

        [HttpGet("{id}/log")]
        public async Task<IActionResult> GetCronJobLog(int id, [FromQuery]CronJobPagingRequest request)
        {
            // The parent cron job must exist, otherwise the log query is not run.
            var result1 = await _repository.GetCronJobEntityAsync(id);
            if(result1 == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.CronJob));
            }

            // Only log rows whose Owner equals the route id are selected, and paging comes from
            // the same request type as the job list.
            Expression<Func<CronJobLogEntity, bool>> predicate = e => e.Owner == id;
            var result = await _repository.GetCronJobLogListAsync(predicate, request);

            var payload = _mapper.Map<IList<CronJobLogResource>>(result);
            Response.Headers.AddXPagination(result);

            return Ok(payload);
        }

        [HttpPost("{id}/invoke")]
        public async Task<IActionResult> InvokeCronJob(int id)
        {
            var entity = await _repository.GetCronJobEntityAsync(id);
            if(entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.CronJob));
            }
            Expression<Func<CronJobEntity, bool>> predicate = e => e.Id == id && e.ExecutionState < 0;
            // A job whose ExecutionState is negative cannot be invoked again until that state
            // changes.
            if (await _repository.CheckConflictAsync(predicate))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotEditWithExecutingConflict, CoreString.CronJob));
            };

            // The scheduler is started on demand, because jobs scheduled on an unstarted scheduler
            // would not fire.
            if (!_scheduler.IsStarted)
            {
                await _scheduler.Start();
            }

            // The leading minus keeps this one-off job apart from the recurring jobs, which are
            // named by trigger id; for id 7 the invoke job is "-7" while a trigger with id 7 owns
            // the job "7".
            var jobName = "-" + $"{entity.Id}";
            var jobKeys = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("CronJobHeadJob"));

            // An earlier one-off job for the same cron job is removed first, so a repeated invoke
            // replaces it instead of colliding on the same key.
            if(jobKeys.Any(e => e.Name == jobName))
            {
                await DeleteExistJob(jobKeys.FirstOrDefault(e => e.Name == jobName));
            } 

            // The job data key "id" hands the cron job id, not a trigger id, to CronJobHeadJob.
            IJobDetail job = JobBuilder.Create<CronJobHeadJob>()
                 .WithIdentity(jobName, "CronJobHeadJob")
                 .UsingJobData("id", entity.Id)
                 .Build();

            // StartNow with a repeat count of 0 makes the trigger fire exactly once, immediately.
            ITrigger trigger = TriggerBuilder.Create()
            .WithIdentity(jobName, "CronJobHeadJob")
            .StartNow()
            .WithSimpleSchedule(s => s.WithRepeatCount(0))
            .Build();

            await _scheduler.ScheduleJob(job, trigger);

            var profile = ((UserPrincipal)HttpContext.User).Profile;
            _logger.LogInformation("CronJob {id} {name} invoke by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}/log")]
        public async Task<IActionResult> DeleteLog(int id, [FromBody]LogPagingRequest request)
        {
            // FromDate is converted to UTC before the repository applies the deletion.
            request.FromDate = request.FromDate.ToUniversalTime();
            await _repository.DeleteLog(id, request);

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            LogEntity log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Log)
            };
            await _repository.AddSystemLog(log);
            // The log deletion and the system log entry are committed together, and a non-positive
            // save result returns a server error.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Log));
            }

            return Ok();
        }

        /// <summary>
        /// Rebuilds one recurring Quartz job per selected trigger of the entity, each keyed by the
        /// trigger id and fired by that trigger's cron expression.
        /// </summary>
        private async Task StartCronJobAsync(CronJobEntity entity)
        {
            if (!_scheduler.IsStarted)
            {
                await _scheduler.Start();
            }

            // For recurring jobs only triggers whose StartTime is already at or before now are
            // scheduled; triggers with a later StartTime are skipped on this pass. Type 0 takes all.
            var triggers = entity.Triggers.Where(e => entity.Type == 0 || e.StartTime <= DateTime.Now).ToList();
            // Example: with Type 0 and the clock at 12:00:00, a trigger starting at 12:00:05 is
            // skipped, while one starting at 12:00:30 is scheduled.
            foreach (var item in triggers)
            {

                if(entity.Type == 0)
                {
                    // For Type 0 a trigger is skipped when its StartTime is earlier than now plus
                    // 10 seconds.
                    if(item.StartTime < DateTime.Now.AddSeconds(10))
                    {
                        continue;
                    }
                }

                // The keys are read again on every iteration because earlier iterations delete and
                // add jobs in the same group.
                var jobKeys1 = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("CronJobHeadJob"));
                var jobKeys = jobKeys1.FirstOrDefault(e => e.Name == $"{item.Id}");
                if (jobKeys != null)
                {
                    // An existing job for this trigger is paused before it is replaced, and the
                    // same key is resumed after the new job is scheduled.
                    await _scheduler.PauseJob(jobKeys);
                };


                IJobDetail job = JobBuilder.Create<CronJobHeadJob>()
                     .WithIdentity($"{item.Id}", "CronJobHeadJob")
                     .UsingJobData("id", entity.Id)
                     .Build();

                // Scheduling a job whose key already exists makes Quartz throw, so any job with
                // this trigger's key is deleted first.
                await DeleteExistJob(job.Key);

                ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity($"{item.Id}", "CronJobHeadJob")
                .WithCronSchedule(item.CronExpression)
                .Build();

                // WithCronSchedule parses item.CronExpression when the trigger is built, so an
                // invalid expression throws before this call.
                await _scheduler.ScheduleJob(job, trigger);

                if (jobKeys != null)
                {
                    await _scheduler.ResumeJob(jobKeys);
                };
            }
        }

        /// <summary>
        /// Removes the job named after each trigger id of the entity; one-off invoke jobs named
        /// "-{id}" are not matched by these names.
        /// </summary>
        private async Task StopCronJobAsync(CronJobEntity entity)
        {
            var triggers = entity.Triggers.ToList();
            foreach (var item in triggers)
            {
                // A trigger with no matching job key in the group is skipped, so stopping a job
                // that was never scheduled does nothing.
                var jobKeys = (await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("CronJobHeadJob"))).FirstOrDefault(e => e.Name == $"{item.Id}");
                if(jobKeys != null)
                {
                    await DeleteExistJob(jobKeys);
                }
            }
        }

        /// <summary>
        /// Does nothing when the key is not registered; otherwise it deletes the job and then
        /// unschedules any triggers still returned for that key.
        /// </summary>
        private async Task DeleteExistJob(JobKey jobKey)
        {
            if (await _scheduler.CheckExists(jobKey))
            {
                await _scheduler.DeleteJob(jobKey);
                var triggers = await _scheduler.GetTriggersOfJob(jobKey);
                foreach (var item in triggers)
                {
                    await _scheduler.PauseTrigger(item.Key);
                    await _scheduler.UnscheduleJob(item.Key);
                };
            }
        }
    }
}
