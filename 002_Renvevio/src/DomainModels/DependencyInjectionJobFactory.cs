/*
 * Lets Quartz build jobs through the service provider. The provider is fetched from the factory
 * delegate on every firing.
 */
using Quartz;
using Quartz.Spi;
using System;

namespace Renvevio.DomainModels
{
    public class DependencyInjectionJobFactory : IJobFactory
    {
        private readonly Func<IServiceProvider> _factory;
        public DependencyInjectionJobFactory(Func<IServiceProvider> serviceProviderFactory)
        {
            this._factory = serviceProviderFactory;
        }
        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            // Resolves the job by its concrete type, so each job class must be registered.
            return (IJob)this._factory().GetService(bundle.JobDetail.JobType);
        }
        public void ReturnJob(IJob job)
        {
            (job as IDisposable)?.Dispose();
        }
    }
}
