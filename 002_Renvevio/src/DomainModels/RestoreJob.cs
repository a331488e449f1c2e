/*
 * Restores the current database from a backup file and records the outcome as a log entry. Execute
 * reads the file path from the job data and finds the project connection whose key matches the
 * current connection. For SQL Server or LocalDB it then builds and runs a restore script through
 * BuildSqlServerRestoreJobAsync. In every case the finally block adds a LogEntity and saves it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using Renvevio.Interfaces;
using Renvevio.Logging;


namespace Renvevio.DomainModels
{
    public class RestoreJob : DisposeJob
    {
        public const string GroupName = "RestoreJob";

        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;

        public RestoreJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            this._logger = logger;
            this._provider = provider;
        }

        public async override Task Execute(IJobExecutionContext context)
        {
            ILogger logger = null;
            var provider = this._provider;
            var dbContext = provider.GetService<IDbContextProvider>().Context;
            var localizer = provider.GetService<IStringLocalizer>();
            // Created before the try so the finally block can add it; Operation is set to success
            // or error below.
            var log = new LogEntity
            {
                LogDateTime = DateTime.Now,
                ObjectType = (int)SystemSetting.BackUp,
            };
            try
            {
                logger = _logger;
                string path = context.JobDetail.JobDataMap.Get("path").ToString();
                // A missing file returns early; the finally block still saves the log, with
                // Operation left unset.
                if (!File.Exists(path))
                    return;
                var project = provider.GetService<IProjectManager>();
                var connection = provider.GetService<ICurrentDbConnection>();
                var connectionObject = project.FirstOrDefault(e => e.Key == connection.Key)?.Connection;
                BackUpObject backUpObject = new BackUpObject { Connection = connectionObject, Path = path };

                // Other provider types run nothing, yet they still reach the success message and
                // the success log text.
                switch (connection.Type)
                {
                    case (int)DatabaseProviderType.SqlServer:
                    case (int)DatabaseProviderType.LocalDB:
                        await BuildSqlServerRestoreJobAsync(backUpObject);
                        break;
                    default:
                        break;
                }
                _logger.LogInformation("Execute restore job for " + backUpObject.Connection?.Database + " at " + backUpObject.Connection?.Server);
                log.Operation = localizer.GetRawString(LoggingEvents.RestoreSuccess);
            }
            catch (Exception exception)
            {
                logger?.LogWarning(exception, "Execute restore job error");
                // Any exception is recorded as RestoreError, including the one thrown when no
                // project matches the key and Connection is null.
                log.Operation = localizer.GetRawString(LoggingEvents.RestoreError);
            }
            finally
            {
                dbContext.Set<LogEntity>().Add(log);
                await dbContext.SaveChangesAsync();
            }
        }

        public async Task BuildSqlServerRestoreJobAsync(BackUpObject backUpObject)
        {
            var connection = _provider.GetService<IDbContextProvider>().Context.Database;
            // The name is bracket-quoted and the path has single quotes doubled because both are
            // spliced into the SQL text, e.g. C:\it's.bak becomes C:\it''s.bak.
            var database = QuoteName(backUpObject.Connection.Database);
            var path = backUpObject.Path?.Replace("'", "''");
            StringBuilder bui = new StringBuilder();
            // Taking the database offline with ROLLBACK IMMEDIATE ends open sessions so RESTORE
            // WITH REPLACE can overwrite it; use master moves the batch off the target database,
            // and the last statement brings it back online.
            bui.AppendLine($" ALTER DATABASE {database} SET OFFLINE WITH ROLLBACK IMMEDIATE;")
                .AppendLine($" use master ")
                .Append($" RESTORE DATABASE ").AppendLine($"{database}")
                .Append($" FROM DISK = '{path}'")
                .AppendLine($" WITH REPLACE,NOUNLOAD; ")
                .AppendLine($" ALTER DATABASE {database} SET ONLINE WITH ROLLBACK IMMEDIATE;");
            await connection.ExecuteSqlRawAsync(bui.ToString());
        }

        private static string QuoteName(string name)
        {
            // Null or empty names come back unchanged.
            if (string.IsNullOrEmpty(name))
                return name;
            // Closing brackets are doubled so the name stays one identifier, e.g. my]db becomes
            // [my]]db].
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
