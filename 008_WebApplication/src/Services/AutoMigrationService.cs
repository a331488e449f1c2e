/*
 * Once the host has started, walks every non-disabled solution the project manager yields and
 * brings it up in turn. For each one, a fresh DI scope is made and the control flags are reset.
 * The database is recovered, connected and inspected, and the solution is then upgraded or
 * initialized. It is moved to Stop, post-initialized, checked for startup conflicts and made
 * Active. A failure disables only that solution. After the loop, the scope-factory guard is told
 * that startup has completed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace WebApplication.Services
{
    public class AutoMigrationService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Completed by the ApplicationStarted callback; ExecuteAsync awaits it so that no
        /// migration work begins while the host is still starting.
        /// </summary>
        private readonly TaskCompletionSource<object> m_taskCompletionSource = new TaskCompletionSource<object>();

        public AutoMigrationService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            var lifetime = serviceProvider.GetService<IHostApplicationLifetime>();
            lifetime.ApplicationStarted.Register(() =>
                {
                    m_taskCompletionSource.TrySetResult(null);
                });
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await m_taskCompletionSource.Task;

            var serviceScopeFactory = _serviceProvider.GetRequiredService<IServiceScopeFactory>();
            var projectManager = _serviceProvider.GetRequiredService<IProjectManager>();

            foreach(var solution in projectManager)
            {
                if(solution.Control.State != (int)ProjectState.Disable)
                {
                    // One scope per solution. It is disposed when the if-block ends, including on
                    // each continue, and only after the awaited task chain below has finished.
                    using var scope = serviceScopeFactory.CreateScope();

                    try
                    {
                        // Flags and state info are reset before recovery and inspection, so the
                        // checks below see results from this run only.
                        solution.Control.ConnectionState = false;
                        solution.Control.AuthorizationState = false;
                        solution.Control.AddStateInformation(default, ProjectState.Stop, DatabaseState.Unknown);

                        var logger = scope.ServiceProvider.GetService<ILogger<AutoMigrationService>>();
                        var connection = scope.ServiceProvider.GetService<ICurrentDbConnection>();
                        await projectManager.TryRecoverForLocalDb(scope, solution);
                        // The scoped connection is bound to the solution only after the LocalDb
                        // recovery attempt.
                        connection.Inject(solution);

                        await projectManager.InspectAsync(scope, solution);

                        if (solution.State == (int)ProjectState.Disable)
                        {
                            logger.LogWarning("Solution {key} inspect result in disable, last info {info}", solution.Key, solution.Info.Last());
                            continue;
                        }

                        if (!solution.Control.AuthorizationState)
                        {
                            logger.LogWarning("Solution {key} not accepted after authorization process", solution.Key);
                            continue;
                        }

                        if (solution.Control.Skipped)
                        {
                            logger.LogWarning("Solution {key} skipped start process with inactive state", solution.Key);
                            continue;
                        }

                        Task task = Task.CompletedTask;

                        // Upgrading is tried first, and Initializing only if that transition is
                        // refused. If neither is entered, the chain goes straight to the Stop
                        // transition.
                        if (solution.Control.EnterTransitionalState(ProjectState.Upgrading))
                        {
                            var updateFactory = projectManager.CreateUpdateTaskFactory(scope, solution);

                            task = task.ContinueWith(_ =>
                            {
                                return updateFactory();
                            }).Unwrap();
                        }
                        else if (solution.Control.EnterTransitionalState(ProjectState.Initializing))
                        {
                            var initFactory = projectManager.CreateInitializeTaskFactory(scope, solution);

                            task = task.ContinueWith(_ =>
                            {
                                return initFactory();
                            }).Unwrap();
                        }


                        // No continuation options are given, so each step runs whether the
                        // previous one succeeded or faulted. The previous task is passed to
                        // EnterTransitionalState as its second argument.
                        task = task.ContinueWith(_ =>
                        {
                            return solution.Control.EnterTransitionalState(ProjectState.Stop, _);
                        });

                        var postInitFactory = projectManager.CreatePostInitializeTaskFactory(scope, solution);
                        task = task.ContinueWith(_ =>
                        {
                            return postInitFactory();
                        }).Unwrap();

                        task = task.ContinueWith(_ =>
                        {
                            projectManager.CheckStartupConflict(solution);
                        });

                        task = task.ContinueWith(_ =>
                        {
                            return solution.Control.EnterTransitionalState(ProjectState.Active, _);
                        });

                        // Only an exception thrown by the last continuation reaches the catch
                        // here. Earlier faults are carried forward as antecedent tasks.
                        await task;
                    }
                    catch(Exception ex)
                    {
                        // The error message is recorded with Disable, and the loop goes on to the
                        // next solution.
                        solution.Control.AddStateInformation(ex.Message, ProjectState.Disable);
                    }
                }
            }

            // This is reached after every solution has been attempted, because errors are caught
            // per solution inside the loop.
            _serviceProvider.GetRequiredService<IServiceScopeFactoryGuard>().StartupCompleted();
        }
    }
}
