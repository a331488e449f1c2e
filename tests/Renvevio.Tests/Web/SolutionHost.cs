using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Npgsql;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Renvevio.Localization;
using Renvevio.Services;
using WebApplication.Services;
using Xunit;

// The in-process host and the Postgre tests set the working folder the program reads ../config from.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renvevio.Tests.Web
{
    [CollectionDefinition(nameof(SolutionHost))]
    public class SolutionHostCollection : ICollectionFixture<SolutionHost>
    {
    }

    /// <summary>
    /// Tries jobs behind the licence check: the real Startup in a TestServer over a solution store of
    /// its own with one solution on a fresh database of the local PostgreSQL (RENVEVIO_TEST_PG_*;
    /// RENVEVIO_TEST_JOBS_DB names the database). The program's start runs and its licence check
    /// refuses the solution, as it must; the host then records what a passed check records and goes
    /// on with the steps AutoMigrationService takes after it (database state, initialize,
    /// post-initialize, Active), starts the solution's scheduler, loads the administrator's profile as
    /// AccountController does after its licence call, and takes tokens from api/v1/connect/token.
    /// Nothing here replaces or passes ILicenseHelper, the validators or the licence providers.
    /// </summary>
    public sealed class SolutionHost : IAsyncLifetime
    {
        public const string Solution = "jobs";
        public static readonly string Database = Environment.GetEnvironmentVariable("RENVEVIO_TEST_JOBS_DB") ?? "renvevio_jobs";
        private static string Pg(string name, string fallback) => Environment.GetEnvironmentVariable("RENVEVIO_TEST_PG_" + name) ?? fallback;
        private static readonly string PgHost = Pg("HOST", "127.0.0.1");
        private static readonly string PgPort = Pg("PORT", "5432");
        private static readonly string PgUser = Pg("USER", "postgres");
        private static readonly string PgPassword = Pg("PASSWORD", "postgres");

        private readonly bool _fresh;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "renvevio-jobs-" + Guid.NewGuid().ToString("N"));
        private string _previous;

        public SolutionHost() : this(true) { }

        /// <param name="fresh">false starts over the database a former host left.</param>
        internal SolutionHost(bool fresh) { _fresh = fresh; }

        public IHost Host { get; private set; }
        public IServiceProvider Services => Host.Services;
        public HttpClient Client { get; private set; }
        public RenvevioProject Project { get; private set; }
        /// <summary>The state the start read before its steps (NotExist on a fresh database).</summary>
        public DatabaseState FoundState { get; private set; }
        public int AdminId { get; private set; }
        /// <summary>Tokens of the "web" (reads) and "designer" (writes, designer routes) clients.</summary>
        public string WebToken { get; private set; }
        public string DesignerToken { get; private set; }
        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

        public async Task InitializeAsync()
        {
            var bin = Path.Combine(_root, "bin");
            Directory.CreateDirectory(Path.Combine(_root, "config"));
            File.WriteAllText(Path.Combine(_root, "config", "renvevio.cfg"), new JObject
            {
                ["Solutions"] = new JArray(new JObject
                {
                    ["Key"] = Solution,
                    ["ServerType"] = "PostgreSql",
                    ["Connection"] = $"Host={PgHost};Port={PgPort};Database={Database};Username={PgUser}",
                    ["Password"] = PgPassword,
                    ["SystemName"] = "Jobs",
                    ["InActive"] = false
                })
            }.ToString());
            var program = Path.GetDirectoryName(typeof(WebApplication.Program).Assembly.Location);
            Copy(Path.Combine(program, "wwwroot"), Path.Combine(bin, "wwwroot"));
            foreach (var name in new[] { "appsettings.json", "nlog.config" })
            {
                File.Copy(Path.Combine(program, name), Path.Combine(bin, name));
            }
            if (_fresh)
            {
                Execute("postgres", $"DROP DATABASE IF EXISTS \"{Database}\" WITH (FORCE)");
            }
            _previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(bin);

            Host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(Array.Empty<string>())
                .UseContentRoot(bin)
                .ConfigureWebHostDefaults(web => web
                    .UseTestServer()
                    .ConfigureLogging(l => l.ClearProviders().AddProvider(new ErrorLog(Errors)))
                    .UseStartup<WebApplication.Startup>())
                .Build();
            await Host.StartAsync();
            Client = Host.GetTestServer().CreateClient();

            // The program's own start: its licence step refuses the solution.
            var guard = Services.GetRequiredService<IServiceScopeFactoryGuard>();
            Assert.True(await Task.WhenAny(guard.StartupTask, Task.Delay(TimeSpan.FromMinutes(2))) == guard.StartupTask, "the start did not end");
            var manager = Services.GetRequiredService<IProjectManager>();
            Project = manager.Single(e => e.Key == Solution);
            Assert.False(Project.Control.AuthorizationState);
            await StartBehindLicenceAsync(manager);

            AdminId = Convert.ToInt32(Scalar("SELECT id FROM tb_sys_user WHERE login_name = @p0", "admin"));
            WebToken = await TokenAsync("web", "non-designer", EndPointType.Application);
            DesignerToken = await TokenAsync("designer", "designer", EndPointType.Designer);
        }

        /// <summary>
        /// AutoMigrationService's steps for the solution from its licence step on, with the check's
        /// result recorded as passed; InspectAsync's reading of the database state after the check.
        /// </summary>
        private async Task StartBehindLicenceAsync(IProjectManager manager)
        {
            using var scope = Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
            var sp = scope.ServiceProvider;
            sp.GetRequiredService<ICurrentDbConnection>().Inject(Project);
            Assert.True(Project.Control.ConnectionState, string.Join(" | ", Project.Info));
            Project.Control.AuthorizationState = true;

            var factory = sp.GetRequiredService<IDbContextFactory>();
            var initContext = factory.Create(true);
            var creator = initContext.GetService<IRelationalDatabaseCreator>();
            FoundState = !await creator.ExistsAsync() ? DatabaseState.NotExist
                : !await creator.HasTablesAsync() ? DatabaseState.Empty
                : ProjectManager.GetMigrationState(initContext, factory.Clone(), Project);
            Project.Control.AddStateInformation(null, ProjectState.Stop, FoundState);

            Task task = Task.CompletedTask;
            if (Project.Control.EnterTransitionalState(ProjectState.Upgrading))
            {
                task = manager.CreateUpdateTaskFactory(scope, Project)();
            }
            else if (Project.Control.EnterTransitionalState(ProjectState.Initializing))
            {
                task = manager.CreateInitializeTaskFactory(scope, Project)();
            }
            await task.ContinueWith(_ => { });
            Project.Control.EnterTransitionalState(ProjectState.Stop, task);
            await manager.CreatePostInitializeTaskFactory(scope, Project)();
            manager.CheckStartupConflict(Project);
            Assert.True(Project.Control.EnterTransitionalState(ProjectState.Active), string.Join(" | ", Project.Info));
            // BackgroundSchedulerService starts the schedulers of the solutions active at start only.
            await manager.CreateShedulerStartTaskFactory(scope, Project)();
        }

        private async Task<string> TokenAsync(string client, string scope, EndPointType endpoint)
        {
            var response = await Client.PostAsync("api/v1/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = client,
                ["client_secret"] = "secret",
                ["grant_type"] = "password",
                ["username"] = "admin",
                ["password"] = "_0_MISSING_0_", // what AccountController.CreateTokenRequest sends
                ["uid"] = AdminId.ToString(),
                ["sid"] = Solution,
                ["eid"] = ((int)endpoint).ToString(),
                ["scope"] = scope + " offline_access openid"
            }));
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            await LoadProfileAsync(endpoint);
            return JObject.Parse(body).Value<string>("access_token");
        }

        /// <summary>
        /// AccountController's steps after its licence call: CreateUserProfile and CreateOrUpdateLoginToken.
        /// </summary>
        private async Task LoadProfileAsync(EndPointType endpoint)
        {
            using var scope = Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
            var sp = scope.ServiceProvider;
            sp.GetRequiredService<ICurrentDbConnection>().Key = Solution;
            var loginService = sp.GetRequiredService<ILoginService>();
            var profile = Assert.IsType<UserContext>(await loginService.GetProfileAsync(AdminId));
            profile.Solution = Solution;
            profile.Ip = "127.0.0.1";
            await sp.GetRequiredService<IUserContextAccessor>().LoadingAsync($"{Solution}/{(int)endpoint}/{profile.Id}", profile);
            await loginService.AddSystemLog(new LogEntity { Operation = sp.GetRequiredService<IStringLocalizer>().GetString(CoreString.OpUserLogin) }, profile);
            var now = DateTime.Now;
            await loginService.AddEntityAsync(new IdentityUserTokenEntity
            {
                CreateDate = now, ExpireDate = now.AddHours(1), EndPoint = (int)endpoint, UserId = AdminId, LoginProvider = "local",
                Name = IdentityModel.OidcConstants.TokenTypes.AccessToken, Value = string.Empty, RemoteIp = "127.0.0.1"
            });
            await loginService.SaveAsync();
        }

        /// <summary>
        /// Calls a route with the designer's token (or the web client's); a body that is a string is
        /// sent as it is, HttpContent as it is, anything else as JSON.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, object body = null, bool designer = true)
        {
            using var request = new HttpRequestMessage(method, route);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", designer ? DesignerToken : WebToken);
            request.Content = body switch
            {
                null => method == HttpMethod.Get || method == HttpMethod.Delete ? null : new StringContent(string.Empty),
                HttpContent content => content,
                string text => new StringContent(text, Encoding.UTF8, "application/json"),
                _ => new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json")
            };
            return await Client.SendAsync(request);
        }

        /// <summary>Calls a route and reads its JSON answer (plain text as a string), failing with the body when the status is not the one expected.</summary>
        public async Task<JToken> CallAsync(HttpMethod method, string route, object body = null, bool designer = true, int expect = 200)
        {
            var response = await SendAsync(method, route, body, designer);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True((int)response.StatusCode == expect, $"{method} {route} -> {(int)response.StatusCode} {text} {string.Join(Environment.NewLine, Errors.TakeLast(3))}");
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Some actions answer a plain string (an id, a message).
            try { return JToken.Parse(text); } catch (Newtonsoft.Json.JsonReaderException) { return new JValue(text); }
        }

        public object Scalar(string sql, params object[] values)
        {
            using var connection = new NpgsqlConnection(ConnectionString(Database));
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("p" + i, values[i]);
            }
            return command.ExecuteScalar();
        }

        public async Task DisposeAsync()
        {
            Client?.Dispose();
            if (Host != null)
            {
                try { await Host.StopAsync(TimeSpan.FromSeconds(20)); } catch (OperationCanceledException) { }
                Host.Dispose();
            }
            if (_previous != null)
            {
                Directory.SetCurrentDirectory(_previous);
            }
            try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static string ConnectionString(string database)
            => $"Host={PgHost};Port={PgPort};Database={database};Username={PgUser};Password={PgPassword};Pooling=false";

        private static void Execute(string database, string sql)
        {
            using var connection = new NpgsqlConnection(ConnectionString(database));
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        /// <summary>Keeps the errors the program logs, so a failing call can show what it met.</summary>
        private sealed class ErrorLog : ILoggerProvider, ILogger
        {
            private readonly ConcurrentQueue<string> _errors;
            public ErrorLog(ConcurrentQueue<string> errors) { _errors = errors; }
            public ILogger CreateLogger(string categoryName) => this;
            public void Dispose() { }
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (IsEnabled(logLevel))
                {
                    _errors.Enqueue(formatter(state, exception) + (exception != null ? Environment.NewLine + exception : string.Empty));
                }
            }
        }
    }
}
