/*
 * Starts the web host. It logs startup to a rolling file and exits if a named system mutex is
 * already held. It then adjusts the working directory and service hosting for each operating
 * system, checks the config files as JSON, logs environment details and runs the host until it
 * stops. The host builder adds NLog, two optional JSON config files and Kestrel options, and hands
 * the rest to Startup. AutoMigrationAsync takes each enabled solution through inspection, upgrade
 * or initialization, post-initialization and a conflict check, then signals that startup is
 * complete.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Serilog;
using Serilog.Events;
using WebApplication.Services;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace WebApplication
{
    /// <summary>
    /// Keeps one named mutex in a static field, so a second copy of the app can detect the first.
    /// </summary>
    internal class AppSingletonGuard
    {
        private static Mutex instance;

        /// <summary>
        /// Returns the createdNew flag from the Mutex constructor, where false means the name is
        /// already held elsewhere. When require is false, or the mutex already exists here, it
        /// returns true without doing anything.
        /// </summary>
        public bool Protect(bool require)
        {
            var result = true;
            if (require && instance == null)
            {
                instance = new Mutex(true, @"Global\RenvevioApp", out result);
            }

            return result;
        }

        /// <summary>
        /// Clears the static after closing, so a later Protect call would create the mutex again.
        /// </summary>
        public void Close()
        {
            if (instance != null)
            {
                instance.Close();
                instance = null;
            }
        }
    }

    public class Program
    {
        public static readonly Version Version = new Version(3, 3, 0); //第一位为服务版本号，第二位为服务协议版本号，第三位为客户端最小使用服务器协议号
        public static readonly ILoggerFactory EFLoggerFactory = LoggerFactory.Create(builder => builder.AddNLog());
        
        /// <summary>
        /// Removed from the args given to the host builder, but the raw args are still checked for
        /// it on Windows.
        /// </summary>
        private const string ServiceArg = "--service";

        public static async Task Main(string[] args)
        {
            // Rolls daily, caps each file at 1 GiB (1,073,741,824 bytes) and keeps ten files. It
            // is also set as Log.Logger so that IsJson and the unobserved-task handler can write
            // to it.
            Serilog.ILogger logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine("log", "renvevio_startup_.log"),
                    LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1_073_741_824,
                    retainedFileCountLimit: 10,
                    rollingInterval: RollingInterval.Day)
                .CreateLogger();
            Log.Logger = logger;
            var appGuard = new AppSingletonGuard();
            if (!appGuard.Protect(true))
            {
                logger.Information("There is already an application instance running, server start aborted.");
                return;
            }

            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
            // The builder's configuration lambdas only run at Build. Because of that, the
            // directory changes below still affect the paths those lambdas resolve from the
            // current directory.
            var builder = CreateHostBuilder(args.Where(arg => arg != ServiceArg).ToArray());
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var workingDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
                Directory.SetCurrentDirectory(workingDirectory);
                builder.UseContentRoot(workingDirectory);
            }
            else if (!RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    builder.UseSystemd();
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Service mode needs both --service and no attached debugger. The directory is
                    // moved to the executable's folder before UseWindowsService is called.
                    if (!Debugger.IsAttached && args.Contains(ServiceArg))
                    {
                        Directory.SetCurrentDirectory(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName));
                        builder.UseWindowsService();
                    }
                }
            }

            // This runs after the directory changes, so files are checked in the same place they
            // are later loaded from. An invalid file ends startup with only the error logged.
            if (!CheckConfig())
            {
                return;
            }

            PrintEnvironment(logger);
            try
            {
                var host = builder.Build();
                logger.Information("Build application host builder finished");
                await Task.CompletedTask;
                logger.Information("Application host starting");
                // Blocks until the host shuts down.
                host.Run();
                logger.Information("Application host stoping");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Application error occurred");
            }
            finally
            {
                appGuard.Close();
                logger.Information("Application stoped");
            }
        }

        private static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.ConfigureLogging(logging =>
                            {
                                var minimumLevel = LogLevel.Information;
                                logging.ClearProviders().AddNLog().SetMinimumLevel(minimumLevel);
                            }).ConfigureAppConfiguration(configBuilder =>
                            {
                                // These files are added after the default sources, so their keys
                                // override earlier ones, and onlineoffice.json overrides
                                // config_user.json. Both are optional and reload on change.
                                configBuilder.SetBasePath(Directory.GetCurrentDirectory())
                                    .AddJsonFile("config_user.json", true, true)
                                    .AddJsonFile(FromConfig("onlineoffice.json"), true, true);
                            })
                        .ConfigureKestrel(options =>
                        {
                            options.AddServerHeader = false;
                            options.AllowSynchronousIO = true;
                            options.Limits.MaxRequestBodySize = null;
                        })
                        .UseStartup<Startup>();
                });
        //上级 config 目录下配置文件的路径
        private static string FromConfig(string filename)
        {
            // With current directory /srv/app/bin this returns /srv/app/config/onlineoffice.json,
            // because GetFullPath collapses the ".." segment.
            string path = Path.GetFullPath(Path.Combine(
                Directory.GetCurrentDirectory(), "..", "config", filename));
            return path;
        }
        //设置全局Task未捕获异常的处理     
        static void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            if (sender is Task task)
            {
                Serilog.Log.Logger.Error($"===>[Task Error] Taks property: Id={task.Id}, AsyncState{task.AsyncState}, CreationOptions={task.CreationOptions}, " +
                             $"Status={task.Status}, Message={unobservedTaskExceptionEventArgs.Exception.Message}");
            }

            // Runs for every unobserved exception, even when the sender is not a Task, so all of
            // them are marked handled.
            unobservedTaskExceptionEventArgs.SetObserved();
        }

        /// <summary>
        /// Handles solutions one at a time, each in its own DI scope, and skips those whose Control
        /// state is already Disable. An exception in any step disables that solution with the
        /// message and moves on. StartupCompleted is signalled after the loop, whatever the outcome
        /// of each solution.
        /// </summary>
        private static async Task AutoMigrationAsync(IServiceProvider serviceProvider)
        {
            var serviceScopeFactory = serviceProvider.GetRequiredService<IServiceScopeFactory>();
            var projectManager = serviceProvider.GetRequiredService<IProjectManager>();

            foreach (var solution in projectManager)
            {
                if (solution.Control.State != (int)ProjectState.Disable)
                {
                    using var scope = serviceScopeFactory.CreateScope();
                    try
                    {
                        solution.Control.ConnectionState = false;
                        solution.Control.AuthorizationState = false;
                        solution.Control.AddStateInformation(null, ProjectState.Stop, DatabaseState.Unknown);
                        var logger = scope.ServiceProvider.GetService<ILogger<Program>>();
                        var connection = scope.ServiceProvider.GetService<ICurrentDbConnection>();
                        await projectManager.TryRecoverForLocalDb(scope, solution);
                        connection.Inject(solution);
                        await projectManager.InspectAsync(scope, solution);
                        // Each of the three early exits logs a warning, and the using still
                        // disposes the scope.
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

                        // Upgrading is tried first, and initialization only when that transition
                        // is refused, so at most one of the two runs.
                        var task = Task.CompletedTask;
                        if (solution.Control.EnterTransitionalState(ProjectState.Upgrading))
                        {
                            var updateFactory = projectManager.CreateUpdateTaskFactory(scope, solution);
                            task = task.ContinueWith(_ => updateFactory()).Unwrap();
                        }
                        else if (solution.Control.EnterTransitionalState(ProjectState.Initializing))
                        {
                            var initFactory = projectManager.CreateInitializeTaskFactory(scope, solution);
                            task = task.ContinueWith(_ => initFactory()).Unwrap();
                        }

                        // ContinueWith without options runs each step whether the previous one
                        // succeeded or faulted. The state transitions receive that preceding task.
                        task = task.ContinueWith((task) => solution.Control.EnterTransitionalState(ProjectState.Stop, task));
                        var postInitFactory = projectManager.CreatePostInitializeTaskFactory(scope, solution);
                        task = task.ContinueWith(_ => postInitFactory()).Unwrap();
                        task = task.ContinueWith((task) => projectManager.CheckStartupConflict(solution));
                        task = task.ContinueWith((task) => solution.Control.EnterTransitionalState(ProjectState.Active, task));
                        // The whole chain finishes before the next solution starts.
                        await task;
                    }
                    catch (Exception e)
                    {
                        solution.Control.AddStateInformation(e.Message, ProjectState.Disable);
                    }
                }
            }

            serviceProvider.GetRequiredService<IServiceScopeFactoryGuard>().StartupCompleted();
        }

        static void PrintEnvironment(Serilog.ILogger logger)
        {
            logger.Information("System environment information");
            // This is the runtime's version. The application's own Version is logged separately
            // below.
            logger.Information("Version {Version}", Environment.Version);
            logger.Information("CommandLine {CommandLine}", Environment.CommandLine);
            logger.Information("OSVersion {OSVersion}", Environment.OSVersion);
            logger.Information("ProcessorCount {ProcessorCount}", Environment.ProcessorCount);
            logger.Information("SystemPageSize {SystemPageSize}", Environment.SystemPageSize);
            logger.Information("Is64BitProcess {Is64BitProcess}", Environment.Is64BitProcess);
            logger.Information("Is64BitOperatingSystem {Is64BitOperatingSystem}", Environment.Is64BitOperatingSystem);
            logger.Information("TickCount {TickCount}", Environment.TickCount);
            logger.Information("Application version {Version}", Version);
            logger.Information("Application working directory {$Data}", Directory.GetCurrentDirectory());
        }

        /// <summary>
        /// Stops at the first file that fails to parse; a missing file counts as valid. The last
        /// two are read from the config folder beside the current directory.
        /// </summary>
        static bool CheckConfig()
        {
            string baseDir = Directory.GetCurrentDirectory();
            List<String> names = new List<String>();
            names.Add(Path.GetFullPath(Path.Combine(baseDir, "appsettings.json")));
            names.Add(Path.GetFullPath(Path.Combine(baseDir, "config_user.json")));
            names.Add(FromConfig("onlineoffice.json"));
            names.Add(FromConfig("renvevio.cfg"));
            foreach (string name in names)
            {
                if (!IsJson(name))
                {
                    return false;
                }
            }
            return true;
        }

        static bool IsJson(string filename)
        {
            try 
            {
                if (!File.Exists(filename))
                {
                    Log.Logger.Information("There is no config file {0}.", filename);
                    return true;
                }
                using (StreamReader sr = new StreamReader(filename))
                {
                    // Only the syntax is checked, so an empty file also passes. renvevio.cfg is
                    // checked as JSON too.
                    Newtonsoft.Json.JsonConvert.DeserializeObject(sr.ReadToEnd());
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Logger.Error(e, "There is an error in config file {0}.", filename);
                return false;
            }
        }
    }
}
