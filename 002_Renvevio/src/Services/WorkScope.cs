/*
 * Wraps one dependency-injection scope per unit of work and exposes services resolved lazily from
 * it. The database context, work context, connection and user accessor are each created on first
 * use and shared for the life of the scope. Dispose finishes the work by saving any pending error
 * log, sending the queued new-message notification and then disposing the scope. Static counters
 * shared by all instances record how many scopes were created and released, and each dispose logs
 * them.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class WorkScope : IWorkScope
    {
        /// <summary>
        /// These are updated with Interlocked, so concurrent creation and disposal don't lose
        /// counts.
        /// </summary>
        private static long _createdScopeCount = 0L;
        private static long _disposeScopeCount = 0L;
        
        private readonly IServiceScope _serviceScope;
        
        private readonly Lazy<DbContext> _lazyDbContext;

        private readonly Lazy<IWorkContextProvider> _lazyWorkContext;

        private readonly Lazy<ICurrentDbConnection> _lazyDbConnection;

        private readonly Lazy<IUserContextAccessor> _lazyUserAccessor;

        public WorkScope(ILogger<WorkScope> logger, IServiceScopeFactory factory)
        {
            Logger = logger;
            _serviceScope = factory.CreateScope();
            // Each Lazy resolves from this scope's own provider, so the services come from the
            // scope and not from the root container.
            _lazyDbContext = new Lazy<DbContext>(() => _serviceScope.ServiceProvider.GetService<IDbContextProvider>().Context);
            _lazyWorkContext = new Lazy<IWorkContextProvider>(() => _serviceScope.ServiceProvider.GetService<IWorkContextProvider>());
            _lazyUserAccessor = new Lazy<IUserContextAccessor>(() =>
                _serviceScope.ServiceProvider.GetService<IUserContextAccessor>());
            _lazyDbConnection =
                new Lazy<ICurrentDbConnection>(() => _serviceScope.ServiceProvider.GetService<ICurrentDbConnection>());
            Interlocked.Add(ref _createdScopeCount, 1);
        }

        public ILogger Logger { get; }
        public IServiceProvider ServiceProvider => _serviceScope.ServiceProvider;

        public DbContext DbContextService => _lazyDbContext.Value;

        public IWorkContextProvider WorkContextProvider => _lazyWorkContext.Value;

        public ICurrentDbConnection DbConnection => _lazyDbConnection.Value;

        public IUserContextAccessor UserContextAccessor => _lazyUserAccessor.Value;

        /// <summary>
        /// The error-log and notification steps resolve services from the scope, so they must run
        /// before the scope is disposed. Both read WorkContextProvider, and the notification also
        /// reads UserContextAccessor, which creates these services if nothing used them earlier.
        /// </summary>
        public void Dispose()
        {
            AddErrorLogAsync();
            SendSignalrNotify();
            
            _serviceScope.Dispose();
            
            Interlocked.Add(ref _disposeScopeCount, 1);
            
            Logger.LogInformation($"WorkScope status report created {_createdScopeCount}, released {_disposeScopeCount}");
        }

        /// <summary>
        /// Saves synchronously with SaveChanges; any failure is logged and swallowed, so Dispose
        /// still sends notifications and releases the scope.
        /// </summary>
        private void AddErrorLogAsync()
        {
            if (WorkContextProvider.Error != null)
            {
                try
                {
                    this.DbContextService.Set<ErrorLogEntity>().Add(this.WorkContextProvider.Error);
                    this.DbContextService.SaveChanges();
                }
                catch (Exception exc)
                {
                    Logger.LogError(exc, "Failed to add error log");
                }

            }
        }

        /// <summary>
        /// 给在线用户发送通知
        /// </summary>
        public void SendSignalrNotify()
        {
            // Sends only when the user context has a non-blank solution and users are queued.
            // Duplicate ids are removed, and the call blocks until the hub proxy's task finishes.
            var solution = UserContextAccessor.UserContext.Solution;

            if (!string.IsNullOrWhiteSpace(solution) && WorkContextProvider.NotifyUser.Any())
            {
                ServiceProvider.GetService<INotificationHubProxy>()
                    .SendNewMessageNotify(solution, WorkContextProvider.NotifyUser.Distinct()).Wait();

                // Clearing the queue stops a later send call, including the one in Dispose, from
                // notifying the same users again.
                WorkContextProvider.NotifyUser.Clear();
            }
        }

        /// <summary>
        /// 发送到期提醒
        /// </summary>
        public void SendSignalrWarningNotify()
        {
            // Shares the NotifyUser queue with the other send methods, so whichever one runs first
            // consumes it.
            var solution = UserContextAccessor.UserContext.Solution;

            if (!string.IsNullOrWhiteSpace(solution) && WorkContextProvider.NotifyUser.Any())
            {
                ServiceProvider.GetService<INotificationHubProxy>()
                    .SendNewWarningNotify(solution, WorkContextProvider.NotifyUser.Distinct()).Wait();

                WorkContextProvider.NotifyUser.Clear();
            }
        }

        /// <summary>
        /// 发送通知告诉用户有流程更新
        /// </summary>
        public void SendSignalrWorkFlowNotify()
        {
            // Uses the same guard, blocking wait and clearing as the other send methods, but sends
            // the workflow notification.
            var solution = UserContextAccessor.UserContext.Solution;

            if (!string.IsNullOrWhiteSpace(solution) && WorkContextProvider.NotifyUser.Any())
            {
                ServiceProvider.GetService<INotificationHubProxy>()
                    .SendNewWorkFlowNotify(solution, WorkContextProvider.NotifyUser.Distinct()).Wait();

                WorkContextProvider.NotifyUser.Clear();
            }
        }
    }
}
