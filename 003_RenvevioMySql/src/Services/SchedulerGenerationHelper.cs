/*
 * Produces the Quartz.NET property set for a persistent scheduler stored in the current MySQL
 * database. The connection's scheduler name serves as the data source key and as the scheduler
 * instance name, and the connection string comes from the same connection.
 */
using System.Collections.Specialized;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.MySql.Services
{
    class SchedulerGenerationHelper : ISchedulerGenerationHelper
    {
        public NameValueCollection GenerateConfig(ICurrentDbConnection connection)
        {
            var scheduler = connection.Scheduler;
            // One worker thread. Jobs are stored through ADO in tables prefixed TB_SYS_QRTZ_, and
            // triggers more than 60000 ms (one minute) late count as misfired.
            var res = new NameValueCollection()
            {
                { "quartz.threadPool.threadCount", "1" },
                { "quartz.threadPool.threadPriority", "Normal" },
                { "quartz.jobStore.type", "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz" },
                { "quartz.jobStore.tablePrefix", "TB_SYS_QRTZ_" },
                { "quartz.jobStore.misfireThreshold", "60000" },
                { "quartz.serializer.type", "binary" },
                { "quartz.jobStore.dataSource", scheduler },
                { $"quartz.dataSource.{scheduler}.provider", "MySql" },
                { $"quartz.dataSource.{scheduler}.connectionString", connection.ConnectionString },
                { $"quartz.dataSource.{scheduler}.connectionProvider.type", typeof(MySqlQuartzProvider).AssemblyQualifiedName },
                { "quartz.scheduler.instanceName", scheduler }
            };
            return res;
        }
    }
}
