/*
 * Keeps one Quartz scheduler per project key and shares them across all instances through a static
 * dictionary. SolutionInstance returns the cached scheduler for the current key, or builds one
 * from settings that the scheduler helper generates from the current connection. Each new
 * scheduler gets a job factory that opens a fresh DI scope for the same project. Release removes
 * the entry and shuts the scheduler down.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class CurrentScheduler : ICurrentScheduler
    {
        /// <summary>
        /// Static, so every request and scope sees the same schedulers; keys match
        /// case-insensitively under the current culture.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> Dictionary = new ConcurrentDictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
        private readonly ICurrentDbConnection _current;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IInnerService<ISchedulerGenerationHelper> _schedulerHelper;

        public CurrentScheduler(ICurrentDbConnection current, IServiceScopeFactory scopeFactory, IInnerService<ISchedulerGenerationHelper> schedulerHelper)
        {
            _current = current;
            _scopeFactory = scopeFactory;
            _schedulerHelper = schedulerHelper;
        }

        /// <summary>
        /// Solution instance
        /// </summary>
        public IScheduler SolutionInstance
        {
            get
            {
                if (Dictionary.TryGetValue(_current.Key, out var instance) && instance is IScheduler scheduler)
                {
                    return scheduler;
                }

                // create scope service provider
                var key = _current.Key;
                Func<IServiceProvider> func = () =>
                {
                    var scope = _scopeFactory.CreateScope().ServiceProvider;
                    // Setting Key makes the scope's connection resolve this project instead of
                    // reading a user claim.
                    scope.GetService<ICurrentDbConnection>().Key = key;
                    return scope;
                };
                var scheduleProvider = new StdSchedulerFactory(_schedulerHelper.Service.GenerateConfig(_current));
                var task = scheduleProvider.GetScheduler();
                // Blocks on the asynchronous factory call, because a property getter cannot await.
                task.Wait();
                var actual = task.Result;
                actual.JobFactory = new DependencyInjectionJobFactory(func);
                Dictionary.TryAdd(_current.Key, actual);
                return actual;
            }
        }

        public void Release()
        {
            // After removal, the next SolutionInstance access builds a new scheduler for the key.
            if (Dictionary.TryRemove(_current.Key, out var instance))
            {
                if (instance is IScheduler scheduler)
                {
                    if (!scheduler.IsShutdown)
                    {
                        scheduler.Shutdown();
                    }
                }
            }
        }
    }
}
