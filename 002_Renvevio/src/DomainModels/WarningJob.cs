/*
 * Runs one scheduled warning. The job key name is parsed as the warning Id, the warning row is
 * loaded untracked, and its AST query is evaluated through the warning repository. If the first
 * result cell parses to 1 or more, earlier type-1 messages for this warning are deleted. A new
 * message is then added for each listed receiver that exists as a user, the messages are saved,
 * and those users are notified with the connection key. A missing row unschedules the trigger,
 * while an inactive row or a result below 1 simply returns. Errors are logged and swallowed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.Interfaces;
using Renvevio.Request;
using Z.EntityFramework.Plus;

namespace Renvevio.DomainModels
{
    public class WarningJob : DisposeJob
    {
        public const string GroupName = "WarningJob";

        private readonly ILogger _logger;

        private readonly IServiceProvider _provider;

        public WarningJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            _logger = logger;

            _provider = provider;
        }

        public override async Task Execute(IJobExecutionContext context)
        {

            ILogger logger = null;

            try
            {
                var provider = _provider;
                logger = _logger;

                // If the key name is not numeric, TryParse leaves id at 0 and the lookup below
                // searches for Id 0.
                int.TryParse(context.JobDetail.Key.Name, out int id);
                var dbContext = provider.GetService<IDbContextProvider>().Context;

                var entity = await dbContext.Set<WarningEntity>().Where(e => e.Id == id).AsNoTracking().FirstOrDefaultAsync();

                if (entity == null)
                {
                    // Only the firing trigger is removed, so a deleted warning stops running
                    // without touching other jobs.
                    await context.Scheduler.UnscheduleJob(context.Trigger.Key);
                    logger?.LogError($"Warning job related entity not found, entity.id={id}");
                    return;
                }

                // Inactive warnings keep their schedule and just do nothing on each firing.
                if (!entity.State)
                {
                    logger?.LogError($"Warning job related entity is not active, entity.id={id}");
                    return;
                }

                var repository = provider.GetService<IWarningRepository>();

                entity.Sources = await dbContext.Set<WarningSourceEntity>().Where(e => e.Owner == id).AsNoTracking().ToListAsync();

                entity.Relations = await dbContext.Set<WarningSourceRelationEntity>().Where(e => e.Owner == id).AsNoTracking().ToListAsync();

                var output = 0;

                if (entity.AstQuery != null)
                {
                    await repository.DecompressEntityAsync(entity, (int)ExpressionPart.Ast);

                    var data = await repository.GetWarningEntityAstOutputAsync(entity, new WarningPagingRequest(), new UserContext());

                    if (data.Rows.Count > 0 && data.Columns.Count > 0)
                    {
                        // Only the first cell counts. "3" gives output 3 and sends messages, while
                        // a non-numeric cell, or a warning with no AstQuery, leaves output 0.
                        int.TryParse(data.Rows[0][0].ToString(), out output);
                    }
                }

                if (output < 1)
                {
                    logger?.LogInformation("Warning job result in false result");
                    return;
                }

                // Receiver is a comma-separated Id list, e.g. " 3,5,,7, " trims to "3,5,,7" and
                // yields [3,5,7]. A non-numeric part makes int.Parse throw into the catch.
                var receiver = entity.Receiver.Trim(new char[] { ' ', ',' }).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();

                // Ids with no matching user are dropped, so they get no message and no
                // notification.
                var receivers = await dbContext.Set<UserEntity>().Where(e => receiver.Contains(e.Id)).Select(e => new UserEntity { Id = e.Id }).AsNoTracking().ToListAsync();

                // This batch delete runs in the database at once, separately from
                // SaveChangesAsync. Old messages for this warning therefore go even when no
                // receivers remain.
                await dbContext.Set<MessageEntity>().Where(e => e.Type == 1 && e.RecordId == entity.Id).DeleteAsync();

                if (receivers.Any())
                {
                    var message = entity.Message;

                    foreach (var user in receivers)
                    {
                        var item = new MessageEntity()
                        {
                            Receiver = user.Id,

                            Sender = 0,

                            Content = message,

                            Expression = "",

                            SendTime = DateTime.Now,

                            TemplateId = 0,

                            RecordId = entity.Id,

                            Type = 1,

                            Status = 0
                        };

                        dbContext.Set<MessageEntity>().Add(item);
                    }

                    // All new messages are saved in one call before the notification, so
                    // recipients are notified only after their messages are stored.
                    await dbContext.SaveChangesAsync();

                    var connection = provider.GetService<ICurrentDbConnection>();

                    await provider.GetService<INotificationHubProxy>().SendNewWarningNotify(connection.Key, receivers.Select(e => e.Id).ToList());
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Execute warning job error");
            }
        }
    }
}
