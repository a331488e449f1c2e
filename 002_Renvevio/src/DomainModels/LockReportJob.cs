/*
 * Runs the stored lock filters in ascending owner order and executes each filter's command tree
 * for the lock action, resuming where the previous run stopped. Execute first scans command rows
 * of type 1. When those run out, it switches to templates that carry a lock filter and projects
 * them into the same command shape. When the template scan runs dry, it wraps to 0 and stops on
 * coming back to its starting id. The last processed id is put into the job data as "tid", and the
 * class attribute makes Quartz keep that map for the next run.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using WFI = Renvevio.Interfaces;

namespace Renvevio.DomainModels
{
    [PersistJobDataAfterExecution]
    public class LockReportJob : DisposeJob
    {
        public const string GroupName = "LockReportJob";

        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;
        public LockReportJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            this._logger = logger;
            this._provider = provider;
        }
        public async override Task Execute(IJobExecutionContext context)
        {
            ILogger logger = null;
            try
            {
                // Caps a run at about four minutes. The check only happens after an item is
                // processed, so one slow command can overrun it.
                var stopTime = DateTime.Now.AddMinutes(4);
                var provider = this._provider;
                logger = _logger;
                if (string.IsNullOrWhiteSpace(provider.GetService<WFI.ICurrentDbConnection>().Key))
                {
                    logger?.LogError("LockReportJob job run without 'key' parameter");
                    return;
                }
                int templateId = 0;
                if (context.JobDetail.JobDataMap.GetKeys().Any(e => e == "tid"))
                    templateId = context.JobDetail.JobDataMap.GetInt("tid");
                var dbContext = provider.GetService<WFI.IDbContextProvider>().Context;
                // The filter captures the local templateId, so each FirstOrDefaultAsync uses its
                // current value. Assigning templateId = item.Owner below is what moves this cursor
                // forward.
                var query = dbContext.Set<CommandEntity>().Where(e => e.Type == 1 && e.Owner > templateId && !string.IsNullOrEmpty(e.Filter))
                .OrderBy(e => e.Owner);
                var profile = new UserContext();
                WFI.ICommandRepository comRepository = provider.GetService<WFI.ICommandRepository>();
                var connection = dbContext.Database.GetDbConnection();
                bool once = false;
                bool oldQuery = false;
                // stopId keeps the starting point, so a wrapped scan can tell when it has come
                // full circle.
                int stopId = templateId;
                while (true)
                {
                    // Example: starting from tid 5, the scan wraps to 0, climbs back, processes id
                    // 5 and then ends here with the cursor reset to 0.
                    if (once && stopId == templateId)
                    {
                        templateId = 0;
                        break;
                    }
                    once = true;
                    var item = (await query.AsNoTracking().FirstOrDefaultAsync());
                    // Happens only on the first exhaustion. The command query is replaced here, so
                    // type 1 rows are not read again in this run.
                    if (item == null && !oldQuery)
                    {
                        oldQuery = true;
                        query = dbContext.Set<TemplateEntity>().AsNoTracking()
                        .Where(e => e.Id > templateId && !string.IsNullOrEmpty(e.LockFilter))
                        .Select(e => new CommandEntity
                        {
                            Id = 0,
                            Owner = e.Id,
                            Filter = e.LockFilter,
                            RawFilter = e.RawLockFilter
                        })
                        .OrderBy(e => e.Id);
                        item = (await query.FirstOrDefaultAsync());
                        if (item == null)
                        {
                            templateId = 0;
                            continue;
                        }
                    }
                    // An exhausted template scan wraps once to 0. If the cursor is already 0 there
                    // is nothing left, and the loop ends.
                    if (item == null)
                    {
                        if (templateId == 0)
                            break;
                        templateId = 0;
                        continue;
                    }
                    templateId = item.Owner;
                    if (item.AstCommand != null)
                    {
                        ExpressionPart parts = ExpressionPart.ActionLock;
                        await comRepository.DecompressEntityAsync(item, (int)parts);
                        await comRepository.ExecuteCommandEntityAstAsync(item, profile);
                    }
                    // Leaving here keeps templateId at the last processed id, so the next run
                    // continues just after it.
                    if (DateTime.Now > stopTime)
                        break;
                    logger?.LogInformation($"lock template report, template.Id={item.Owner}");
                }
                // Stored as a string and read back with GetInt. This line is skipped when an
                // exception is caught, so a failed run restarts from the old position.
                context.JobDetail.JobDataMap.Put("tid", templateId.ToString());
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Execute lock report job error");
            }
        }
    }
}
