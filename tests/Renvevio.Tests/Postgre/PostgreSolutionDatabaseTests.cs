/*
 * Runs a solution on a PostgreSQL server through the same start steps as AutoMigrationService,
 * then checks the database with direct Npgsql queries. Each test takes a fresh work folder, drops
 * its fixed database, and builds a service provider with the core and PostgreSQL registrations;
 * disposing that provider ends one simulated process. StartAsync resets the solution's control
 * state and turns any exception into a disabled solution. StartStepsAsync runs recovery,
 * inspection, the upgrade or initialize task, post-initialize and the conflict check, in that
 * order. History, Tables, Column, Scalar and Execute each open their own unpooled connection to
 * read or change what the provider left on the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Xunit;

namespace Renvevio.Tests.Postgre
{
    /// <summary>
    /// Running this collection apart from the others keeps the process-wide current directory that
    /// WorkFolder changes, and the fixed database names, from being used by other tests at the same
    /// time.
    /// </summary>
    [CollectionDefinition(nameof(PostgreSolutionDatabaseTests), DisableParallelization = true)]
    public class PostgreSolutionDatabaseCollection
    {
    }

    /// <summary>
    /// A solution on the local PostgreSQL 15 (.ci/run: 127.0.0.1:5432, user postgres, password
    /// postgres; RENVEVIO_TEST_PG_* override them), started the way AutoMigrationService starts it.
    /// The database is dropped first and made by the start. The process works in a folder of its
    /// own, whose ../config holds the solution store and (when RENVEVIO_TEST_LICENSE names a file)
    /// the licence.
    /// </summary>
    [Collection(nameof(PostgreSolutionDatabaseTests))]
    public class PostgreSolutionDatabaseTests
    {
        /// <summary>
        /// The one migration id both tests expect; a database the provider has migrated holds it
        /// exactly once in __EFMigrationsHistory.
        /// </summary>
        private const string InitMigration = "20210313023705_init";

        /// <summary>
        /// Reads RENVEVIO_TEST_PG_&lt;name&gt;, e.g. RENVEVIO_TEST_PG_PORT, and falls back only
        /// when the variable is unset; an empty value is kept as given.
        /// </summary>
        private static string Setting(string name, string fallback)
            => Environment.GetEnvironmentVariable("RENVEVIO_TEST_PG_" + name) ?? fallback;

        private static readonly string Host = Setting("HOST", "127.0.0.1");
        /// <summary>
        /// Parsed once when the type loads; a non-numeric override makes int.Parse throw, and then
        /// no test in the class can run.
        /// </summary>
        private static readonly int Port = int.Parse(Setting("PORT", "5432"));
        private static readonly string User = Setting("USER", "postgres");
        private static readonly string Password = Setting("PASSWORD", "postgres");

        /// <summary>
        /// With Pooling=false each helper connection closes on the server when it is disposed, so
        /// none stays open on a test database.
        /// </summary>
        private static string ConnectionString(string database)
            => $"Host={Host};Port={Port};Database={database};Username={User};Password={Password};Pooling=false";

        [Fact]
        public async Task FirstStartCreatesTheDatabaseAndSecondStartUpdatesIt()
        {
            const string database = "renvevio_pg_start";
            using var folder = new WorkFolder();
            // With the database dropped, the first start finds no database, so the Initializing
            // branch is the one expected.
            DropDatabase(database);

            RenvevioProject solution;
            // Disposing this provider ends the first simulated process; the second block builds a
            // new one that shares only the solution store in ../config.
            using (var provider = BuildProvider())
            {
                // Created through the project manager, so the second provider can find the
                // solution again by its key.
                solution = provider.GetRequiredService<IProjectManager>().Create("pg", (int)DatabaseProviderType.PostgreSql,
                    new DbConnectionObject { Server = Host, Port = Port, Database = database, UserId = User, Password = Password });

                var first = await StartAsync(provider, solution);
                Assert.True(first != Started.Failed, string.Join("; ", solution.Info));
                // Read after the start: StartAsync clears this flag, so only the start's own steps
                // can have set it again.
                if (!solution.Control.AuthorizationState)
                {
                    // No licence: the solution is refused before its database is made.
                    Assert.Equal(Started.Refused, first);
                    Assert.NotEmpty(solution.Info);
                    Assert.Empty(History(database));
                    return;
                }
                Assert.True(first == Started.Initialized, first + ": " + string.Join("; ", solution.Info));
            }

            // Filtering by id lets the history hold other migrations while requiring the init
            // entry exactly once.
            Assert.Equal(new[] { InitMigration }, History(database).Where(e => e == InitMigration));
            Assert.Contains("tb_sys_template_field_spec", Tables(database));
            // The marker row exists only in the database the first start made; reading 7 back
            // after the second start shows that database was kept, not made again.
            Execute(database, "CREATE TABLE hpg_marker (id int); INSERT INTO hpg_marker VALUES (7)");

            // Second start: a new process over the same solution store.
            using (var provider = BuildProvider())
            {
                var again = provider.GetRequiredService<IProjectManager>().Single(e => e.Key == solution.Key);
                var second = await StartAsync(provider, again);
                Assert.True(second != Started.Failed, string.Join("; ", again.Info));
                // The second start may update or only start, but must not take the Initializing
                // branch on an existing database.
                Assert.NotEqual(Started.Initialized, second);
                Assert.NotEqual((int)ProjectState.Disable, again.Control.State);
            }

            // Assert.Single with a value counts the matching entries, so this fails if the init
            // migration was recorded a second time.
            Assert.Single(History(database), InitMigration);
            Assert.Equal(7, Convert.ToInt32(Scalar(database, "SELECT id FROM hpg_marker")));
        }

        [Fact]
        public void InitializeContextMigratesAnEmptyDatabaseOnce()
        {
            const string database = "renvevio_pg_context";
            using var folder = new WorkFolder();
            DropDatabase(database);

            using var provider = BuildProvider();
            // The project is built by hand with a connection string and not through the project
            // manager, so only the context builder and EF Core migrations take part.
            var project = new RenvevioProject { Key = "pg-context", Name = "pg", DatabaseType = (int)DatabaseProviderType.PostgreSql };
            project.Control.Connection = ConnectionString(database);

            // Each pass uses a new scope, like a new start. The first pass sees the init migration
            // pending and applies it; the second sees none pending, so Migrate changes nothing.
            for (var start = 0; start < 2; start++)
            {
                using var scope = provider.CreateScope();
                // The scope's current connection is tied to the project before the context is
                // built from the same scope's provider.
                scope.ServiceProvider.GetRequiredService<ICurrentDbConnection>().Inject(project);
                // Single fails if no registered builder, or more than one, reports support for
                // PostgreSQL.
                var builder = scope.ServiceProvider.GetServices<IDbContextBuilder>()
                    .Single(e => e.IsSupportDatabase((int)DatabaseProviderType.PostgreSql));

                var context = builder.Build(scope.ServiceProvider, true);
                Assert.Equal(start == 0 ? new[] { InitMigration } : Array.Empty<string>(), context.Database.GetPendingMigrations());
                context.Database.Migrate();
            }

            Assert.Single(History(database), InitMigration);
            Assert.Contains("tb_sys_template_field_spec", Tables(database));
        }

        /// <summary>
        /// StartAsync's outcomes: Failed on an exception, Refused or Skipped from the checks after
        /// inspection, and Initialized, Updated or Started depending on the branch the control
        /// state allowed.
        /// </summary>
        private enum Started { Failed, Refused, Skipped, Initialized, Updated, Started }

        /// <summary>
        /// The steps AutoMigrationService takes for one solution, in its order.
        /// </summary>
        private static async Task<Started> StartAsync(IServiceProvider provider, RenvevioProject solution)
        {
            var projectManager = provider.GetRequiredService<IProjectManager>();
            using var scope = provider.GetRequiredService<IServiceScopeFactory>().CreateScope();

            // The flags and state are reset first, so each outcome reflects only this start and no
            // value left from an earlier one.
            solution.Control.ConnectionState = false;
            solution.Control.AuthorizationState = false;
            solution.Control.AddStateInformation(default, ProjectState.Stop, DatabaseState.Unknown);
            try
            {
                return await StartStepsAsync(projectManager, scope, solution);
            }
            catch (Exception ex)
            {
                // As the service does: a failure disables only this solution.
                solution.Control.AddStateInformation(ex.Message, ProjectState.Disable);
                return Started.Failed;
            }
        }

        private static async Task<Started> StartStepsAsync(IProjectManager projectManager, IServiceScope scope, RenvevioProject solution)
        {
            var connection = scope.ServiceProvider.GetRequiredService<ICurrentDbConnection>();
            // Recovery runs before the solution's connection is injected into the scope, and
            // inspection runs after it.
            await projectManager.TryRecoverForLocalDb(scope, solution);
            connection.Inject(solution);
            await projectManager.InspectAsync(scope, solution);

            // A disabled or unauthorised solution stops here, before any task that creates or
            // changes its database.
            if (solution.Control.State == (int)ProjectState.Disable || !solution.Control.AuthorizationState)
            {
                return Started.Refused;
            }
            if (solution.Control.Skipped)
            {
                return Started.Skipped;
            }

            var started = Started.Started;
            // Upgrading is tried first, and Initializing only when the move to Upgrading is
            // refused; if neither is entered, the result stays Started and neither task runs.
            if (solution.Control.EnterTransitionalState(ProjectState.Upgrading))
            {
                await projectManager.CreateUpdateTaskFactory(scope, solution)();
                started = Started.Updated;
            }
            else if (solution.Control.EnterTransitionalState(ProjectState.Initializing))
            {
                await projectManager.CreateInitializeTaskFactory(scope, solution)();
                started = Started.Initialized;
            }

            // Every outcome that gets this far passes through Stop, the post-initialize task and
            // the conflict check before ending Active.
            solution.Control.EnterTransitionalState(ProjectState.Stop);
            await projectManager.CreatePostInitializeTaskFactory(scope, solution)();
            projectManager.CheckStartupConflict(solution);
            solution.Control.EnterTransitionalState(ProjectState.Active);
            return started;
        }

        private static ServiceProvider BuildProvider()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddMemoryCache();
            services.AddHttpContextAccessor();
            services.AddRenvevio();
            services.AddRenvevioPostgre(null);
            return services.BuildServiceProvider();
        }

        private static void DropDatabase(string database)
        {
            // Drops this process's idle pooled connections, which would be dead once FORCE ends
            // their sessions on the server.
            NpgsqlConnection.ClearAllPools();
            Execute("postgres", $"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)");
        }

        private static string[] History(string database)
        {
            // && binds tighter than ||. A missing database (count 0) returns empty without
            // connecting to it; otherwise to_regclass yields SQL NULL, read as DBNull, when the
            // history table does not exist.
            if (Scalar("postgres", "SELECT count(*) FROM pg_database WHERE datname = @p", database) is long n && n == 0
                || Scalar(database, "SELECT to_regclass('\"__EFMigrationsHistory\"')::text") is null or DBNull)
            {
                return Array.Empty<string>();
            }
            return Column(database, "SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\"");
        }

        private static string[] Tables(string database)
            => Column(database, "SELECT table_name::text FROM information_schema.tables WHERE table_schema = current_schema()");

        private static string[] Column(string database, string sql)
        {
            // Reads the first column of each row as text; the queries cast to text so GetString
            // receives strings.
            using var connection = new NpgsqlConnection(ConnectionString(database));
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            using var reader = command.ExecuteReader();
            var values = new System.Collections.Generic.List<string>();
            while (reader.Read())
            {
                values.Add(reader.GetString(0));
            }
            return values.ToArray();
        }

        private static object Scalar(string database, string sql, string parameter = null)
        {
            using var connection = new NpgsqlConnection(ConnectionString(database));
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            if (parameter != null)
            {
                command.Parameters.AddWithValue("p", parameter);
            }
            return command.ExecuteScalar();
        }

        private static void Execute(string database, string sql)
        {
            using var connection = new NpgsqlConnection(ConnectionString(database));
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the test in a fresh bin folder, so ../config (solution store, licence) is its own.
        /// </summary>
        private sealed class WorkFolder : IDisposable
        {
            /// <summary>
            /// Saved before the change, so Dispose can restore the process-wide current directory.
            /// </summary>
            private readonly string _previous = Directory.GetCurrentDirectory();
            /// <summary>
            /// A unique temp root per instance keeps two runs from sharing a solution store.
            /// </summary>
            private readonly string _root = Path.Combine(Path.GetTempPath(), "renvevio-pg-" + Guid.NewGuid().ToString("N"));

            public WorkFolder()
            {
                var bin = Path.Combine(_root, "bin");
                Directory.CreateDirectory(bin);
                Directory.CreateDirectory(Path.Combine(_root, "config"));
                var licence = Environment.GetEnvironmentVariable("RENVEVIO_TEST_LICENSE");
                if (!string.IsNullOrEmpty(licence) && File.Exists(licence))
                {
                    File.Copy(licence, Path.Combine(_root, "config", "server.nks"));
                }
                Directory.SetCurrentDirectory(bin);
            }

            public void Dispose()
            {
                // The current directory is restored first, so the folder being deleted is no
                // longer current; an IOException only leaves the folder behind.
                Directory.SetCurrentDirectory(_previous);
                try { Directory.Delete(_root, true); } catch (IOException) { }
            }
        }
    }
}
