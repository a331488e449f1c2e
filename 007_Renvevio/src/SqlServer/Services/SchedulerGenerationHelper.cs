using Microsoft.Data.SqlClient;
using System.Collections.Specialized;
using Renvevio.Interfaces;

namespace Renvevio.SqlServer.Services
{
    class SchedulerGenerationHelper : ISchedulerGenerationHelper
    {

        /// <summary>
        /// Scheduler name doubles as the data source name and instance name, so each connection
        /// gets its own Quartz configuration.
        /// </summary>
        public NameValueCollection GenerateConfig(Interfaces.ICurrentDbConnection connection)
        {
            string schedName = connection.Scheduler;

            return new NameValueCollection
            {
                ["quartz.threadPool.threadCount"] = "1",
                ["quartz.threadPool.threadPriority"] = "Normal",

                ["quartz.jobStore.type"] = "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz",
                ["quartz.jobStore.driverDelegateType"] = "Quartz.Impl.AdoJobStore.SqlServerDelegate, Quartz",
                ["quartz.jobStore.tablePrefix"] = "dbo.TB_SYS_QRTZ_",
                ["quartz.jobStore.misfireThreshold"] = "60000",

                ["quartz.jobStore.dataSource"] = schedName,
                ["quartz.dataSource." + schedName + ".connectionString"] = connection.ConnectionString,
                ["quartz.dataSource." + schedName + ".provider"] = "SqlServer",

                ["quartz.serializer.type"] = "json",
                ["quartz.scheduler.instanceName"] = schedName,
            };
        }
    }

}
