/*
 * Quartz job that reminds handlers of pending workflow tasks. It loads tasks with reminders on
 * whose alert or deadline hours since creation have passed and whose last prompt is older than the
 * reminder interval. It stamps each task's LastPrompt, and IsExpired when past the deadline,
 * queues one message per distinct handler and saves. It then pushes a new-message notification for
 * those users; failures are logged, not rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// 工作流办理任务到期提醒作业，前提已经开启了提醒的任务
    /// 如果满足提醒条件，则给对应办理人发送消息
    /// </summary>
    public class WorkflowJob : DisposeJob
    {
        public const string GroupName = "Workflow";

        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        public WorkflowJob(ILogger<IJob> logger, IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public override async Task Execute(IJobExecutionContext context)
        {
            try
            {
                // In the query, AlertUnit is added as seconds while AlertDay and DeadDay are added
                // as hours. Example: AlertUnit 3600 and LastPrompt 10:00 skip the task at 10:30
                // and include it after 11:00.
                DateTime now = DateTime.Now;
                // Cast to int so the query compares State against a plain int value.
                int pending = (int)WorkflowTaskState.Pending; //未办理 Pending = 0
                var dbcontext = _serviceProvider.GetService<IDbContextProvider>().Context;
                //获取所有的及时提醒任务和逾期提醒任务，获取在正在办理中的
                var query = dbcontext.Set<WorkFlowTaskEntity>().AsNoTracking()
                    .Where(e => e.State == pending && e.AlertUnit > 0) //在办理中的，且打开了提醒设置的任务
                    .Where(e =>
                    //当前时间 < 上次通知 + 提醒间隔  则 不提醒
                    (e.LastPrompt == null || now > e.LastPrompt.Value.AddSeconds(e.AlertUnit))
                    && ((e.AlertDay > 0 && now > e.CreateDate.AddHours(e.AlertDay)) //及时提醒
                        || (e.DeadDay > 0 && now > e.CreateDate.AddHours(e.DeadDay)) //逾期提醒
                    ))
                    //避免不必要的错误，这里的字段列表只提供过滤功能和提醒的过滤，以便注册 LastPrompt 修改
                    .Select(e => new WorkFlowTaskEntity
                    {
                        Id = e.Id,
                        ExecUser = e.ExecUser,
                        CreateDate = e.CreateDate,
                        DeadDay = e.DeadDay,
                        AlertDay = e.AlertDay,
                        AlertUnit = e.AlertUnit,
                        LastPrompt = e.LastPrompt
                    });

                // This second timestamp, not the query's now, is used for the expiry check,
                // LastPrompt and SendTime.
                DateTime currentTime = DateTime.Now;
                // Collects receivers across all tasks, so a user handling three due tasks gets one
                // message.
                var notifyUser = new HashSet<int>();
                var messages = new List<MessageEntity>();
                //从字典获取文本内容
                var localizer = _serviceProvider.GetService<IStringLocalizer>();
                var msgContent = localizer.GetRawString(LoggingEvents.WorkFlowMsgAlertForPrompt);
                var tasks = await query.ToListAsync();
                foreach (var task in tasks)
                {
                    //更新任务提醒时间
                    var dbentry = dbcontext.Entry(task);
                    // Same as currentTime > CreateDate + DeadDay hours: a task created at 08:00
                    // with DeadDay 24 is expired after 08:00 the next day.
                    if (task.DeadDay > 0 && currentTime.AddHours(-task.DeadDay) > task.CreateDate)
                    {
                        task.IsExpired = true;
                        // Only the flagged properties are marked modified, so the save writes
                        // these columns without the values the projection left empty.
                        dbentry.Property(e => e.IsExpired).IsModified = true;
                    }
                    task.LastPrompt = currentTime;
                    dbentry.Property(e => e.LastPrompt).IsModified = true;

                    //创建消息
                    foreach (int receiver in task.ExecUser.SplitAndParseNumber(e => e > 0).Where(e => notifyUser.Add(e)))
                    {
                        // ExecUser yields ids above zero, and notifyUser.Add passes only a user's
                        // first occurrence. Content is the same dictionary text for every task.
                        var message = new MessageEntity
                        {
                            Receiver = receiver,
                            Sender = 0,
                            Content = msgContent,
                            Expression = null,
                            SendTime = currentTime,
                            TemplateId = 0,
                            RecordId = 0,
                            Type = 0,
                            Status = 0
                        };
                        messages.Add(message);
                    }
                }

                string? first = tasks.FirstOrDefault()?.Id;
                _logger.LogInformation($"Background workflow prompt notification task count {tasks.Count}, first.id = {first}");

                // The LastPrompt and IsExpired changes are saved only in this branch, together
                // with the messages.
                if (notifyUser.Any())
                {
                    await dbcontext.AddRangeAsync(messages);
                    await dbcontext.SaveChangesAsync();

                    var currentDatabase = _serviceProvider.GetService<ICurrentDbConnection>();
                    // The notification is scoped by the current database key and carries the whole
                    // receiver set.
                    await _serviceProvider.GetService<INotificationHubProxy>().SendNewMessageNotify(currentDatabase.Key, notifyUser);
                }
                string sendTo = string.Join(',', notifyUser);
                _logger.LogInformation($"Background workflow prompt notification sended to user {sendTo}");
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the job run itself ends without an error.
                _logger?.LogWarning(ex, "Execute workflow prompt job failed.");
            }
        }
    }
}
