/*
 * Execute loads the backup setting and stops early when there is none, and it rejects every
 * database type except SQL Server. It then has the server write a full backup through
 * BackupSqlServerAsync and, only after that call returns, calls RemoveExpiredBackups to prune
 * older files of the same database. A LogEntity is prepared at the start and saved in the finally
 * block with a success or failure text whenever the run did not end at the missing-setting check.
 * Quartz does not run two executions of this job detail at once.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Quartz;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Backs up the solution's database to the folder of the backup setting (id 20000), as
    /// "database_yyyyMMddHHmmss.bak", and removes backups older than KeepTime days from that folder
    /// when it can be reached from here. The database writes the file itself (SQL Server BACKUP);
    /// other database types are logged as not backed up. Success or failure goes to the system log.
    /// </summary>
    [DisallowConcurrentExecution]
    public class BackUpJob : DisposeJob
    {
        public const string GroupName = "BackUpJob";
        /// <summary>
        /// Key of the settings row whose Value holds the backup folder and KeepTime as JSON.
        /// </summary>
        private const int BackupSettingId = 20000;

        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;

        public BackUpJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            _logger = logger;
            _provider = provider;
        }

        public override async Task Execute(IJobExecutionContext context)
        {
            var dbContext = _provider.GetService<IDbContextProvider>().Context;
            var localizer = _provider.GetService<IStringLocalizer>();
            // Operation stays null until the run succeeds or fails, and the finally block writes
            // the entry only when it has been set.
            var log = new LogEntity
            {
                LogDateTime = DateTime.Now,
                ObjectType = (int)SystemSetting.BackUp,
            };
            try
            {
                var setting = await dbContext.Set<SettingEntity>().AsNoTracking()
                    .Where(e => e.Id == BackupSettingId).FirstOrDefaultAsync();
                var backUpObject = setting == null ? null : JsonConvert.DeserializeObject<BackUpObject>(setting.Value);
                // A missing row, JSON that deserializes to null, or a blank Path ends the run here
                // without a system log entry, because Operation is still null.
                if (backUpObject == null || string.IsNullOrWhiteSpace(backUpObject.Path))
                {
                    _logger.LogInformation("No backup setting, nothing to back up");
                    return;
                }

                var connection = _provider.GetService<ICurrentDbConnection>();
                // The exception lands in the catch below, so any other database type is recorded
                // as a failed backup.
                if (connection.Type != (int)DatabaseProviderType.SqlServer)
                {
                    throw new NotSupportedException($"Backup is not supported for database type {connection.Type}.");
                }

                var database = dbContext.Database.GetDbConnection().Database;
                // The folder is read as the database server sees it, because the server writes the
                // file. A database named Sales gives Sales_yyyyMMddHHmmss.bak in that folder.
                var file = Path.Combine(backUpObject.Path, $"{database}_{DateTime.Now:yyyyMMddHHmmss}.bak");
                await BackupSqlServerAsync(dbContext, database, file);
                // Clean-up runs only after BACKUP returned, so an error in the backup keeps the
                // old files.
                RemoveExpiredBackups(backUpObject, database);

                _logger.LogInformation("Backup of {database} written to {file}", database, file);
                log.Operation = localizer.GetRawString(LoggingEvents.BackupSuccess);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Execute backup job error");
                log.Operation = localizer.GetRawString(LoggingEvents.BackupError);
            }
            finally
            {
                // An exception thrown by this save is not caught and leaves Execute.
                if (log.Operation != null)
                {
                    dbContext.Set<LogEntity>().Add(log);
                    await dbContext.SaveChangesAsync();
                }
            }
        }

        private static async Task BackupSqlServerAsync(DbContext dbContext, string database, string file)
        {
            var connection = dbContext.Database.GetDbConnection();
            // The connection is closed afterwards only if it was opened here, so a connection the
            // context already holds open stays open.
            var opened = connection.State != ConnectionState.Open;
            if (opened)
            {
                await connection.OpenAsync();
            }
            try
            {
                using var command = connection.CreateCommand();
                // The database and file names are bound as parameters rather than written into the
                // text. WITH INIT overwrites any backup sets already stored in a file of the same
                // name.
                command.CommandText = "BACKUP DATABASE @database TO DISK = @file WITH INIT";
                // A backup of a large database takes longer than a query.
                command.CommandTimeout = 0;
                AddParameter(command, "@database", database);
                AddParameter(command, "@file", file);
                await command.ExecuteNonQueryAsync();
            }
            finally
            {
                if (opened)
                {
                    await connection.CloseAsync();
                }
            }
        }

        private static void AddParameter(DbCommand command, string name, string value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = DbType.String;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// KeepTime is in days; 0 keeps every backup. Only this database's backups are removed.
        /// </summary>
        private void RemoveExpiredBackups(BackUpObject backUpObject, string database)
        {
            // A KeepTime of 0 or below keeps everything, and a folder that cannot be reached from
            // this machine is skipped without a message.
            if (backUpObject.KeepTime <= 0 || !Directory.Exists(backUpObject.Path))
            {
                return;
            }
            // With a KeepTime of 7, files whose last write is more than seven days before now are
            // deleted.
            var limit = DateTime.Now.AddDays(-backUpObject.KeepTime);
            foreach (var file in new DirectoryInfo(backUpObject.Path).GetFiles(database + "_*.bak"))
            {
                if (file.LastWriteTime < limit)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (IOException ex)
                    {
                        // Only IOException is caught for each file. Any other exception ends the
                        // loop and reaches the catch in Execute, which records a failure even
                        // though the backup file was written.
                        _logger.LogWarning(ex, "Can not remove expired backup {file}", file.FullName);
                    }
                }
            }
        }
    }
}
