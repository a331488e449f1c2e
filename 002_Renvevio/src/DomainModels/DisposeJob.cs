/*
 * Base for Quartz jobs that keep a service provider and dispose it along with the job.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Threading.Tasks;

namespace Renvevio.DomainModels
{
    public abstract class DisposeJob : IJob, IDisposable
    {
        private readonly IServiceProvider _serviceProvider;

        public abstract Task Execute(IJobExecutionContext context);

        public DisposeJob(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Providers not implementing IDisposable are skipped; overrides must call this to dispose
        /// the provider.
        /// </summary>
        public virtual void Dispose()
        {
            (_serviceProvider as IDisposable)?.Dispose();
        }
    }
}
