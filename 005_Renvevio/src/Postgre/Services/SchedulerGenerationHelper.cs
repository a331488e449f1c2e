/*
 * Builds the Quartz.NET settings for a scheduler whose jobs persist in PostgreSQL tables prefixed
 * TB_SYS_QRTZ_.
 */
using System.Collections.Specialized;
using Renvevio.Interfaces;


namespace Renvevio.Postgre.Services
{
	/// <summary>
	/// This class is used to generate additional configuration for PostgreSQL impl
	/// </summary>
	internal class SchedulerGenerationHelper : ISchedulerGenerationHelper
	{
		public NameValueCollection GenerateConfig(ICurrentDbConnection connection)
		{
			// The scheduler name doubles as the data source name, so jobStore.dataSource matches
			// the quartz.dataSource.<name> keys; for "main", the connection string lands under
			// quartz.dataSource.main.connectionString.
			var schedulerName = connection.Scheduler;
			// One worker thread runs jobs, and triggers late by over 60000 ms count as misfired.
			return new NameValueCollection
			{
				{ "quartz.threadPool.threadCount", "1" },
				{ "quartz.threadPool.threadPriority", "Normal" },
				{ "quartz.jobStore.type", "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz" },
				{ "quartz.jobStore.driverDelegateType", "Quartz.Impl.AdoJobStore.PostgreSQLDelegate, Quartz" },
				{ "quartz.jobStore.tablePrefix", "TB_SYS_QRTZ_" },
				{ "quartz.jobStore.misfireThreshold", "60000" },
				{ "quartz.jobStore.dataSource", schedulerName },

				{ "quartz.dataSource." + schedulerName + ".connectionString", connection.ConnectionString },
				{ "quartz.dataSource." + schedulerName + ".provider", "Npgsql" },
				{ "quartz.serializer.type", "json" },
				{ "quartz.scheduler.instanceName", schedulerName },

			};
		}
	}
}
