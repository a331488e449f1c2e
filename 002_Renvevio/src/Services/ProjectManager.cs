/*
 * Keeps an ordered in-memory list of solutions loaded from the project store, guarded by one lock,
 * and writes each add, remove, move and update back to the store after the lock is released. For
 * each solution it inspects the server, the database and the licence, and builds deferred tasks
 * that create or migrate the database, run the solution initializer, and start, pause or shut down
 * the scheduler. Results are reported through AddStateInformation on the project's Control, and a
 * project already in the Disable state is skipped by InspectAsync. It also lists a server's
 * databases, resets a database, schedules a restore job, and keeps a setup account with a hashed
 * password in a JSON file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Quartz;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Renvevio.Options;

namespace Renvevio.Services
{
    /// <summary>
    /// The solutions of this server, kept in the project store, and the steps that start each one:
    /// inspect (connection, database state, licence), create or update its database, initialize
    /// it, and run its scheduler.
    /// </summary>
    public class ProjectManager : IProjectManager
    {
        private readonly IProjectStore _store;
        private readonly IDbConnectionBuilderFactory _connectionBuilderFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// Every read or change of _projects after construction takes this lock, while store calls
        /// and state messages run outside it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// List position and each project's Seq are kept equal: the constructor, Add, Update and
        /// Renumber all set Seq from the index.
        /// </summary>
        private readonly List<RenvevioProject> _projects;
        /// <summary>
        /// The path is relative, so both File.Exists and Path.GetFullPath resolve it against the
        /// process's current directory.
        /// </summary>
        private readonly string _accountFile = Path.Combine("..", "config", "account.cfg");

        public ProjectManager(IProjectStore store, IDbConnectionBuilderFactory connectionBuilderFactory, ILogger<ProjectManager> logger)
        {
            _store = store;
            _connectionBuilderFactory = connectionBuilderFactory;
            _logger = logger;
            // Solutions that FromSolution can not read come back null and are dropped, and the
            // loop below replaces stored Seq values with dense positions in memory only. Example:
            // stored seqs 0, 2 and 5 with the middle one unreadable become 0 and 1.
            _projects = store.GetSolutions().Select(FromSolution).Where(e => e != null).ToList();
            for (var i = 0; i < _projects.Count; i++)
            {
                _projects[i].Seq = i;
            }
        }

        #region collection
        public IEnumerator<RenvevioProject> GetEnumerator()
        {
            lock (_sync)
            {
                // The enumerator walks a copy taken under the lock, so callers can iterate without
                // holding it while the list changes.
                return _projects.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public RenvevioProject Create(string name, int type, DbConnectionObject connection)
        {
            // A blank name, a null connection or a type the factory has no builder for gives null.
            // Even a returned project is not yet in the list or the store until Add is called.
            if (string.IsNullOrWhiteSpace(name) || connection == null)
            {
                return null;
            }
            var builder = _connectionBuilderFactory.Create((DatabaseProviderType)type);
            if (builder == null)
            {
                return null;
            }

            // Format "N" gives 32 hex digits without hyphens, and the same key goes to the
            // constructor and to Key.
            var key = Guid.NewGuid().ToString("N");
            var project = new RenvevioProject(key, connection)
            {
                Key = key,
                Name = name,
                DatabaseType = type,
            };
            try
            {
                // When building the connection throws, the project is still returned, with the
                // message in Error and Control.Connection left unset.
                project.Control.Connection = builder.FromObject(connection).Build();
            }
            catch (Exception ex)
            {
                project.Error = ex.Message;
                return project;
            }
            return project;
        }

        public void Add(RenvevioProject project)
        {
            lock (_sync)
            {
                // Contains uses the project's Equals, so an equal but different instance also
                // counts as a duplicate.
                if (_projects.Contains(project))
                {
                    throw new InvalidOperationException($"Solution {project.Key} exists already.");
                }
                // Seq is taken before the append, so it equals the index the project lands at.
                project.Seq = _projects.Count;
                _projects.Add(project);
            }
            // The store call blocks on the async write outside the lock; if it throws, the project
            // stays in the memory list.
            _store.AddAsync(ToSolution(project)).GetAwaiter().GetResult();
        }

        public RenvevioProject Remove(RenvevioProject project)
        {
            RenvevioProject removed;
            lock (_sync)
            {
                // The instance found in the list by Equals is removed and returned, and it may be
                // a different object from the argument.
                removed = _projects.FirstOrDefault(e => e.Equals(project));
                if (removed == null)
                {
                    return null;
                }
                _projects.Remove(removed);
                // Renumber closes the gap so each remaining Seq matches its new position.
                Renumber();
            }
            _store.RemoveAsync(ToSolution(removed)).GetAwaiter().GetResult();
            return removed;
        }

        public void Move(RenvevioProject project, int index)
        {
            RenvevioProject moved;
            lock (_sync)
            {
                moved = _projects.FirstOrDefault(e => e.Equals(project));
                if (moved == null)
                {
                    return;
                }
                _projects.Remove(moved);
                // The index is clamped to the range 0 to Count after removal. Example: with five
                // projects, index 9 becomes 4, which is the end, and index -2 becomes 0.
                _projects.Insert(Math.Max(0, Math.Min(_projects.Count, index)), moved);
                Renumber();
            }
            // Only the moved project is passed to the store, with its new Seq, although Renumber
            // may also have changed the Seq of others.
            _store.MoveAsync(ToSolution(moved)).GetAwaiter().GetResult();
        }

        public void Update(RenvevioProject project)
        {
            lock (_sync)
            {
                var index = _projects.FindIndex(e => e.Equals(project));
                if (index < 0)
                {
                    return;
                }
                // An equal but different instance replaces the stored one and takes its index as
                // Seq. The same instance is left in place, and either way the argument is what
                // goes to the store.
                if (!ReferenceEquals(_projects[index], project))
                {
                    project.Seq = index;
                    _projects[index] = project;
                }
            }
            _store.UpdateAsync(ToSolution(project)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Called only while _sync is held.
        /// </summary>
        private void Renumber()
        {
            for (var i = 0; i < _projects.Count; i++)
            {
                _projects[i].Seq = i;
            }
        }

        private RenvevioProject FromSolution(Solution solution)
        {
            try
            {
                // ServerType is first parsed as an enum name, ignoring case. Otherwise the factory
                // is asked by that string and its DatabaseType is used, falling back to 0. A type
                // with no builder is logged and the solution is dropped.
                var type = Enum.TryParse<DatabaseProviderType>(solution.ServerType, true, out var parsed)
                    ? (int)parsed
                    : _connectionBuilderFactory.Create(solution.ServerType)?.DatabaseType ?? 0;
                var builder = _connectionBuilderFactory.Create((DatabaseProviderType)type);
                if (builder == null)
                {
                    _logger.LogWarning("Solution {key} has an unknown server type {type}", solution.Key, solution.ServerType);
                    return null;
                }
                // The password is stored apart from the connection text, so it is added back to
                // the builder before both the connection object and the connection string are
                // made.
                builder = builder.WithConnection(solution.Connection);
                if (!string.IsNullOrEmpty(solution.Password))
                {
                    builder = builder.WithPassword(solution.Password);
                }
                var project = new RenvevioProject(solution.Key, builder.ToObject<DbConnectionObject>())
                {
                    Key = solution.Key,
                    Name = solution.SystemName,
                    Seq = solution.Seq,
                    DatabaseType = type,
                };
                project.Control.Connection = builder.Build();
                // The stored InActive flag is carried as Control.Skipped, and ToSolution writes it
                // back.
                project.Control.Skipped = solution.InActive;
                return project;
            }
            catch (Exception ex)
            {
                // Any failure reading one solution drops only that solution, because the
                // constructor filters out the null.
                _logger.LogWarning(ex, "Solution {key} can not be read", solution.Key);
                return null;
            }
        }

        private Solution ToSolution(RenvevioProject project)
        {
            var builder = _connectionBuilderFactory.Create((DatabaseProviderType)project.DatabaseType);
            var connection = project.Control.Connection;
            string password = null;
            // With a builder and a connection object, the connection text is rebuilt from the
            // object with the password cleared. Otherwise Control.Connection is stored as it is
            // and the password field is null.
            if (builder != null && project.Connection != null)
            {
                // The password is kept apart from the connection text.
                password = project.Connection.Password;
                connection = builder.FromObject(project.Connection).WithPassword(null).Build();
            }
            return new Solution
            {
                Key = project.Key,
                ServerType = ((DatabaseProviderType)project.DatabaseType).ToString(),
                Connection = connection,
                Password = password,
                SystemName = project.Name,
                Seq = project.Seq,
                InActive = project.Control.Skipped,
            };
        }
        #endregion

        #region start
        /// <summary>
        /// Only a solution on SQL Server LocalDB needs anything here, and LocalDB runs only on
        /// Windows: elsewhere the solution is told so.
        /// </summary>
        public Task TryProcessForLocalDb(IServiceScope scope, RenvevioProject project)
        {
            // Either the chosen database type or a LocalDB flag on the control makes the check
            // apply. On Windows nothing is changed and a completed task is returned.
            if (project.DatabaseType == (int)DatabaseProviderType.LocalDB || project.Control.IsSqlLocalDb)
            {
                if (!OperatingSystem.IsWindows())
                {
                    project.Control.AddStateInformation("SQL Server LocalDB is available on Windows only.", ProjectState.Disable);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Recovery runs the same check as processing.
        /// </summary>
        public Task TryRecoverForLocalDb(IServiceScope scope, RenvevioProject project) => TryProcessForLocalDb(scope, project);

        /// <summary>
        /// Connects to the database server, reads the state of the solution's database against the
        /// migrations of this version, and checks the licence. A solution without a licence, or
        /// whose server can not be reached, is left as it is found: nothing is created.
        /// </summary>
        public async Task InspectAsync(IServiceScope scope, RenvevioProject project)
        {
            // A project already disabled is not inspected again, so its earlier state message
            // stays.
            if (project.Control.State == (int)ProjectState.Disable)
            {
                return;
            }
            var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory>();
            try
            {
                var initContext = factory.Create(true);
                var creator = initContext.GetService<IRelationalDatabaseCreator>();

                bool exists;
                try
                {
                    // A server that can not be reached sets ConnectionState false, disables the
                    // project, marks the database Abnormal, and returns before the licence is
                    // checked.
                    exists = await creator.ExistsAsync();
                    project.Control.ConnectionState = true;
                }
                catch (Exception ex)
                {
                    project.Control.ConnectionState = false;
                    project.Control.AddStateInformation(ex.Message, ProjectState.Disable, DatabaseState.Abnormal);
                    return;
                }

                // Licence first: without one the database is neither read further nor made.
                var validator = initContext.GetService<IDbLicenseValidator>();
                // Validate runs only when PreValidate succeeds. On failure the project is stopped,
                // with the text from ValidateVersion or the default message, and the database
                // state is not read.
                project.Control.AuthorizationState = validator.PreValidate() && validator.Validate();
                if (!project.Control.AuthorizationState)
                {
                    project.Control.AddStateInformation(validator.ValidateVersion() ?? "The solution has no valid licence.", ProjectState.Stop);
                    return;
                }

                DatabaseState state;
                // States are chosen in order: missing database, database without tables, then the
                // migration comparison.
                if (!exists)
                {
                    state = DatabaseState.NotExist;
                }
                else if (!await creator.HasTablesAsync())
                {
                    state = DatabaseState.Empty;
                }
                else
                {
                    // The work context is disposed even when GetMigrationState throws.
                    var workContext = factory.Clone();
                    try
                    {
                        state = GetMigrationState(initContext, workContext, project);
                    }
                    finally
                    {
                        await workContext.DisposeAsync();
                    }
                }
                // No project state is passed when the project became disabled during inspection;
                // otherwise it is set to Stop together with the database state found.
                project.Control.AddStateInformation(null, project.Control.State == (int)ProjectState.Disable ? (ProjectState?)null : ProjectState.Stop, state);
            }
            catch (Exception ex)
            {
                // Any other failure is logged, disables the project and marks its database
                // Abnormal.
                _logger.LogWarning(ex, "Inspect solution {key} failed", project.Key);
                project.Control.AddStateInformation(ex.Message, ProjectState.Disable, DatabaseState.Abnormal);
            }
        }

        /// <summary>
        /// Normal when every migration of both contexts is applied, LowVersion when some are still
        /// to run, HighVersion when the database has migrations this version does not know.
        /// </summary>
        internal static DatabaseState GetMigrationState(DbContext initContext, DbContext workContext, RenvevioProject project)
        {
            // Applied ids come from the work context, and known ids are the union of both
            // contexts' migration lists.
            var applied = workContext.Database.GetAppliedMigrations().ToList();
            var known = initContext.Database.GetMigrations().Concat(workContext.Database.GetMigrations()).ToHashSet();
            // The version is the last applied migration of the work context, or null when none are
            // applied.
            project.Control.DatabaseVersion = applied.LastOrDefault();
            project.Control.UpdateVersion(applied.LastOrDefault());

            // A database whose init context has no applied migrations is Abnormal, whatever the
            // work context shows, and this is checked before HighVersion.
            if (!initContext.Database.GetAppliedMigrations().Any())
            {
                return DatabaseState.Abnormal;
            }
            // Example: applied A, B and C with only A and B known gives HighVersion.
            if (applied.Any(e => !known.Contains(e)))
            {
                return DatabaseState.HighVersion;
            }
            // A pending migration in either context makes the state LowVersion.
            return initContext.Database.GetPendingMigrations().Any() || workContext.Database.GetPendingMigrations().Any()
                ? DatabaseState.LowVersion
                : DatabaseState.Normal;
        }

        /// <summary>
        /// Another started solution on the same database makes this one disabled.
        /// </summary>
        public void CheckStartupConflict(RenvevioProject project)
        {
            RenvevioProject other;
            lock (_sync)
            {
                // A conflict needs another project that is not Equal to this one, has the same
                // database type and a non-null connection whose target equals this one, and is
                // Active or Starting. Only the first match is named.
                other = _projects.FirstOrDefault(e => !e.Equals(project)
                    && e.DatabaseType == project.DatabaseType
                    && e.Connection != null && project.Connection != null
                    && e.Connection.TargetEquals(project.Connection)
                    && (e.Control.State == (int)ProjectState.Active || e.Control.State == (int)ProjectState.Starting));
            }
            if (other != null)
            {
                project.Control.AddStateInformation($"The database is in use by solution {other.Name}.", ProjectState.Disable);
            }
        }

        public Func<Task> CreateInitializeTaskFactory(IServiceScope scope, RenvevioProject project)
        {
            // The returned delegate does nothing until invoked. It creates the schema if needed,
            // migrates the init context and then the work context, runs the initializer, and
            // reports Normal.
            return async () =>
            {
                var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory>();
                var initContext = factory.Create(true);
                var workContext = factory.Create(false);
                // For a database that already has tables, this step does nothing and the two
                // MigrateAsync calls apply whatever is pending.
                await CreateSchemaAsync(initContext, workContext);
                await initContext.Database.MigrateAsync();
                await workContext.Database.MigrateAsync();

                var initializer = workContext.GetService<IDatabaseInitializer>();
                initializer?.Init(scope.ServiceProvider, workContext);

                project.Control.AddStateInformation("The database has been created.", null, DatabaseState.Normal);
                // The version is read after the initializer has run.
                project.Control.DatabaseVersion = workContext.Database.GetAppliedMigrations().LastOrDefault();
            };
        }

        /// <summary>
        /// A new or empty database gets the model's whole schema, with every migration of both
        /// contexts recorded as applied: the install migration holds only a part of it, and the
        /// later ones upgrade older databases.
        /// </summary>
        private static async Task CreateSchemaAsync(DbContext initContext, DbContext workContext)
        {
            var creator = initContext.GetService<IRelationalDatabaseCreator>();
            // The database is created only when missing. One that already has any tables keeps its
            // schema and history untouched.
            if (!await creator.ExistsAsync())
            {
                await creator.CreateAsync();
            }
            if (await creator.HasTablesAsync())
            {
                return;
            }
            // The migrations history table is not part of the model, so CreateTablesAsync leaves
            // it out and it is created by the history repository's script.
            await creator.CreateTablesAsync();
            var history = initContext.GetService<IHistoryRepository>();
            await initContext.Database.ExecuteSqlRawAsync(history.GetCreateIfNotExistsScript());
            // The recorded product version is the first three parts of the EF Core assembly
            // version, such as 1.2.3 from 1.2.3.0.
            var version = typeof(DbContext).Assembly.GetName().Version.ToString(3);
            // Union drops ids present in both contexts, so each history row is inserted once
            // through the init context.
            foreach (var id in initContext.Database.GetMigrations().Union(workContext.Database.GetMigrations()))
            {
                await initContext.Database.ExecuteSqlRawAsync(history.GetInsertScript(new HistoryRow(id, version)));
            }
            // The tables outside the model (tb_pub_*, tb_sys_temporary) with their rows, as the install migration has them.
            var builder = new MigrationBuilder(workContext.Database.ProviderName);
            (workContext.GetService<IDatabaseInitializer>() as Renvevio.Migrations.DatabaseInitOperations)?.Init(builder);
            // When the initializer is not a DatabaseInitOperations, the builder gets no
            // operations. Whatever it holds is turned into SQL and run on the work context's
            // connection.
            await workContext.GetService<IMigrationCommandExecutor>().ExecuteNonQueryAsync(workContext.GetService<IMigrationsSqlGenerator>().Generate(builder.Operations), workContext.GetService<IRelationalConnection>());
        }

        public Func<Task> CreateUpdateTaskFactory(IServiceScope scope, RenvevioProject project)
        {
            // The init context is migrated before the work context, and then the initializer's
            // script step runs rather than the full Init used on creation.
            return async () =>
            {
                var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory>();
                var initContext = factory.Create(true);
                await initContext.Database.MigrateAsync();

                var workContext = factory.Create(false);
                await workContext.Database.MigrateAsync();
                workContext.GetService<IDatabaseInitializer>()?.TryScriptInit(scope.ServiceProvider, workContext);

                project.Control.AddStateInformation("The database has been updated.", null, DatabaseState.Normal);
                project.Control.DatabaseVersion = workContext.Database.GetAppliedMigrations().LastOrDefault();
            };
        }

        public Func<Task> CreatePostInitializeTaskFactory(IServiceScope scope, RenvevioProject project)
        {
            // The task is the solution initializer's own; this only resolves it from the scope.
            return () => scope.ServiceProvider.GetRequiredService<ISolutionInitializer>().Initialize(project);
        }

        public Func<Task> CreateShedulerStartTaskFactory(IServiceScope scope, RenvevioProject project)
        {
            // Start runs when the scheduler was never started or is in standby, so it also resumes
            // a paused scheduler.
            return async () =>
            {
                var scheduler = scope.ServiceProvider.GetRequiredService<ICurrentScheduler>().SolutionInstance;
                if (!scheduler.IsStarted || scheduler.InStandbyMode)
                {
                    await scheduler.Start();
                }
            };
        }

        public Func<Task> CreateShedulerStopTaskFactory(IServiceScope scope)
        {
            // Standby runs only on a scheduler that is started and not already paused.
            return async () =>
            {
                var scheduler = scope.ServiceProvider.GetRequiredService<ICurrentScheduler>().SolutionInstance;
                if (scheduler.IsStarted && !scheduler.InStandbyMode)
                {
                    await scheduler.Standby();
                }
            };
        }

        public Func<Task> CreateShedulerShutdownTaskFactory(IServiceScope scope)
        {
            // Shutdown(true) waits for running jobs to finish. Release is called even when the
            // scheduler was already shut down.
            return async () =>
            {
                var current = scope.ServiceProvider.GetRequiredService<ICurrentScheduler>();
                if (!current.SolutionInstance.IsShutdown)
                {
                    await current.SolutionInstance.Shutdown(true);
                }
                current.Release();
            };
        }

        /// <summary>
        /// Removes the log-in tokens of the solution that have expired.
        /// </summary>
        public Func<Task> CreateLoginCleanupTaskFactory(IServiceScope scope, RenvevioProject project)
        {
            return async () =>
            {
                var context = scope.ServiceProvider.GetRequiredService<IDbContextProvider>().Context;
                // Local time is compared with Expires using strict less-than, so a token expiring
                // exactly now is kept.
                var now = DateTime.Now;
                var expired = await context.Set<IdentityUserTokenEntity>().Where(e => e.Expires < now).ToListAsync();
                // Changes are saved only when something expired, but the count is logged even when
                // it is zero.
                if (expired.Count > 0)
                {
                    context.RemoveRange(expired);
                    await context.SaveChangesAsync();
                }
                _logger.LogInformation("Removed {count} expired log-in tokens of solution {key}", expired.Count, project.Key);
            };
        }
        #endregion

        #region database
        /// <summary>
        /// The databases of the injected solution's server, without the server's own. An error is
        /// returned as the result.
        /// </summary>
        public async Task<object> QueryDatabaseAsync(IServiceProvider serviceProvider)
        {
            // The result is either the sorted list of names or the caught exception itself, so
            // callers must check its type.
            try
            {
                var context = serviceProvider.GetRequiredService<IDbContextFactory>().Create(true);
                var system = context.GetService<IDbProviderFactory>()?.SystemDatabase() ?? Array.Empty<string>();
                var connection = context.GetService<IRelationalConnection>();
                // The providers' connections make a connection to the server's own database.
                var master = (connection.GetType().GetMethod("CreateMasterConnection", Type.EmptyTypes)?.Invoke(connection, null) as IRelationalConnection)?.DbConnection
                    ?? connection.DbConnection;

                // Any state other than Open leads to opening, and only a connection opened here is
                // closed again.
                var opened = master.State != ConnectionState.Open;
                if (opened)
                {
                    await master.OpenAsync();
                }
                try
                {
                    // Names come from the provider's "Databases" schema collection, from the
                    // database_name column when it exists and otherwise the first column. Empty
                    // names and system names, compared ignoring case, are left out, and the rest
                    // are sorted with the default string comparer.
                    var table = master.GetSchema("Databases");
                    var names = table.Rows.Cast<DataRow>()
                        .Select(e => Convert.ToString(e[table.Columns.Contains("database_name") ? "database_name" : table.Columns[0].ColumnName]))
                        .Where(e => !string.IsNullOrEmpty(e) && !system.Contains(e, StringComparer.OrdinalIgnoreCase))
                        .OrderBy(e => e)
                        .ToList();
                    return names;
                }
                finally
                {
                    if (opened)
                    {
                        await master.CloseAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query databases failed");
                return ex;
            }
        }

        /// <summary>
        /// Drops the injected solution's database and creates it again; a message tells why it
        /// failed, null means done.
        /// </summary>
        public async Task<string> ResetDatabaseAsync(IServiceProvider serviceProvider)
        {
            try
            {
                var factory = serviceProvider.GetRequiredService<IDbContextFactory>();
                var initContext = factory.Create(true);
                // Dropping first means CreateSchemaAsync always finds no database, creates it, and
                // records every migration as applied before the MigrateAsync calls.
                await initContext.Database.EnsureDeletedAsync();
                var workContext = factory.Clone();
                try
                {
                    await CreateSchemaAsync(initContext, workContext);
                    await initContext.Database.MigrateAsync();
                    await workContext.Database.MigrateAsync();
                    workContext.GetService<IDatabaseInitializer>()?.Init(serviceProvider, workContext);
                }
                finally
                {
                    // The cloned work context is disposed whether setup succeeds or throws.
                    await workContext.DisposeAsync();
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reset database failed");
                return ex.Message;
            }
        }

        /// <summary>
        /// Schedules the restore of the backup file on the solution's scheduler; the result is null
        /// when it was scheduled, else the reason it was not.
        /// </summary>
        public async Task<string> RestoreDatabaseAsync(IServiceProvider serviceProvider, BackUpObject backUpObject, RenvevioProject project)
        {
            // Both checks run at request time; the file is not checked again when the job runs.
            if (backUpObject == null || string.IsNullOrWhiteSpace(backUpObject.Path))
            {
                return "No backup file is given.";
            }
            if (!File.Exists(backUpObject.Path))
            {
                return $"The backup file {backUpObject.Path} does not exist.";
            }
            var scheduler = serviceProvider.GetRequiredService<ICurrentScheduler>().SolutionInstance;
            var key = new JobKey(project.Key, RestoreJob.GroupName);
            // A job with the same key is deleted first, together with its triggers, so the trigger
            // identity below can be reused and a later request replaces an earlier one that has
            // not run.
            if (await scheduler.CheckExists(key))
            {
                await scheduler.DeleteJob(key);
            }
            var job = JobBuilder.Create<RestoreJob>()
                .WithIdentity(key)
                .UsingJobData("key", project.Key)
                .UsingJobData("path", backUpObject.Path)
                .Build();
            // StartNow makes the trigger fire once as soon as the scheduler is running, and the
            // job reads the key and path from its data map.
            var trigger = TriggerBuilder.Create().WithIdentity(project.Key, RestoreJob.GroupName).StartNow().Build();
            await scheduler.ScheduleJob(job, trigger);
            return null;
        }
        #endregion

        #region setup account
        /// <summary>
        /// The JSON shape of the account file, where Password holds a hash and never the plain
        /// text.
        /// </summary>
        private sealed class SetupAccountInfo
        {
            public string Account { get; set; }
            public string Password { get; set; }
        }

        private SetupAccountInfo ReadAccount()
        {
            try
            {
                // A missing file gives null, and a read or parse error is logged and also gives
                // null.
                return File.Exists(_accountFile)
                    ? JsonConvert.DeserializeObject<SetupAccountInfo>(File.ReadAllText(_accountFile))
                    : null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Read setup account failed");
                return null;
            }
        }

        /// <summary>
        /// Setup counts as done only when the file holds a non-empty password hash.
        /// </summary>
        public bool IsAccountSetup() => !string.IsNullOrEmpty(ReadAccount()?.Password);

        public Task<Exception> SetupAccount(IPasswordHasher passwordHasher, string account, string password)
        {
            try
            {
                // The config folder is created when missing, any existing account file is
                // overwritten, and errors are returned inside the task rather than thrown.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_accountFile)));
                var info = new SetupAccountInfo { Account = account, Password = passwordHasher.HashPassword(password) };
                File.WriteAllText(_accountFile, JsonConvert.SerializeObject(info));
                return Task.FromResult<Exception>(null);
            }
            catch (Exception ex)
            {
                return Task.FromResult(ex);
            }
        }

        /// <summary>
        /// This overload uses a new PasswordHasher instead of an injected one.
        /// </summary>
        public bool ValidateAccount(string account, string password) => ValidateAccount(new PasswordHasher(), account, password);

        /// <summary>
        /// A null account checks the password alone.
        /// </summary>
        public bool ValidateAccount(IPasswordHasher passwordHasher, string account, string password)
        {
            var info = ReadAccount();
            if (info == null || string.IsNullOrEmpty(info.Password) || password == null)
            {
                return false;
            }
            // The account name is compared ignoring case. A null account skips this check, so only
            // the password decides.
            if (account != null && !string.Equals(account, info.Account, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return passwordHasher.VerifyHashedPassword(info.Password, password);
        }
        #endregion
    }
}
