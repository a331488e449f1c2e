/*
 * Runs the built web program as a separate dotnet process and checks how it starts and logs in
 * when no licence is present. WebHostFixture drops the test database, writes a one-solution store
 * into a new temp folder, copies the program's settings, and launches the program on a free
 * loopback port. It then polls the heart endpoint until the program answers. Every line the
 * process writes is queued, so a test can wait for a log message and print the tail when it fails.
 * The test checks the heart route, waits for the refusal in the log, checks that the database is
 * absent, and checks the log-in and token answers. Dispose kills the process tree, drops the
 * database again and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Renvevio.Tests.Web
{
    /// <summary>
    /// The collection takes the test class's name, matching its Collection attribute;
    /// DisableParallelization keeps it from running beside other collections.
    /// </summary>
    [CollectionDefinition(nameof(WebHostTests), DisableParallelization = true)]
    public class WebHostCollection : ICollectionFixture<WebHostFixture>
    {
    }

    /// <summary>
    /// The real program on a free loopback port, in a folder of its own whose ../config holds a
    /// solution store with one solution on the local PostgreSQL 15 (.ci/run: 127.0.0.1:5432, user
    /// postgres, password postgres; RENVEVIO_TEST_PG_* override them). No licence ships: the
    /// solution is refused at start, its database is not made, and the log-in is refused.
    /// </summary>
    [Collection(nameof(WebHostTests))]
    public class WebHostTests
    {
        /// <summary>
        /// One fixture instance serves the whole collection.
        /// </summary>
        private readonly WebHostFixture _host;

        public WebHostTests(WebHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task StartRefusesTheSolutionAtItsLicenceAndTheLogInStopsThere()
        {
            // The heart is a POST behind the bearer scheme: a GET finds the route but not the method.
            var get = await _host.Client.GetAsync("api/v1/heart");
            Assert.Equal(HttpStatusCode.MethodNotAllowed, get.StatusCode);
            var post = await _host.Client.PostAsync("api/v1/heart", new StringContent(string.Empty));
            // No Authorization header is sent, so the bearer scheme answers 401.
            Assert.Equal(HttpStatusCode.Unauthorized, post.StatusCode);

            // No licence ships: the start refuses the solution and logs it, before its database is made.
            Assert.True(await _host.WaitForRefusalAsync(), "the start did not refuse the solution: " + _host.Log());
            // The check runs against the server's postgres catalog, not through the program.
            Assert.False(_host.DatabaseExists());

            // The log-in needs the licence helper, which finds no licence.
            var login = await _host.LoginAsync("admin", string.Empty);
            Assert.Equal(HttpStatusCode.InternalServerError, login.StatusCode);

            // The clients' secret is the setting IdentityServerOption:Secret, which the fixture sets.
            async Task<HttpStatusCode> Token(string secret) => (await _host.Client.PostAsync("api/v1/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = "web", ["client_secret"] = secret, ["grant_type"] = "password", ["username"] = "admin",
                ["password"] = "_0_MISSING_0_", ["uid"] = "1", ["sid"] = WebHostFixture.Solution, ["eid"] = "1", ["scope"] = "non-designer"
            }))).StatusCode;
            // With the wrong secret the token endpoint gives 400; with the secret the fixture set
            // it gives 200, although the log-in above failed.
            Assert.Equal(HttpStatusCode.BadRequest, await Token("secret"));
            Assert.Equal(HttpStatusCode.OK, await Token(WebHostFixture.ClientSecret));
        }
    }

    /// <summary>
    /// Starts WebApplication.dll (copied beside the tests by the project reference) once for the
    /// collection and stops it at the end; the solution's database is dropped before and after.
    /// </summary>
    public sealed class WebHostFixture : IAsyncLifetime
    {
        /// <summary>
        /// Used as the solution's Key in the store and as the sid form field.
        /// </summary>
        public const string Solution = "web";
        /// <summary>
        /// Handed to the program as IdentityServerOption__Secret; .NET configuration reads the
        /// double underscore as the ':' separator.
        /// </summary>
        public const string ClientSecret = "web-host-secret";
        /// <summary>
        /// Named in the generated connection, in the DROP statement and in the existence check.
        /// </summary>
        private const string Database = "renvevio_web_host";

        /// <summary>
        /// Reads RENVEVIO_TEST_PG_&lt;name&gt; or falls back; for example,
        /// RENVEVIO_TEST_PG_PORT=5433 gives the port "5433".
        /// </summary>
        private static string Setting(string name, string fallback)
            => Environment.GetEnvironmentVariable("RENVEVIO_TEST_PG_" + name) ?? fallback;

        private static readonly string PgHost = Setting("HOST", "127.0.0.1");
        private static readonly string PgPort = Setting("PORT", "5432");
        private static readonly string PgUser = Setting("USER", "postgres");
        private static readonly string PgPassword = Setting("PASSWORD", "postgres");

        /// <summary>
        /// A GUID in N form makes the folder unique per fixture; bin is the working directory and
        /// config its sibling.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "renvevio-web-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The output handlers run on other threads while tests read, which is why the queue is
        /// concurrent.
        /// </summary>
        private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
        private Process _process;

        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            // Dropped first, so a database left from an earlier run cannot make DatabaseExists
            // true.
            DropDatabase();
            var bin = Path.Combine(_root, "bin");
            var config = Path.Combine(_root, "config");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(config);
            // The password stays out of the connection and is written as the solution's own
            // Password field.
            var connection = $"Host={PgHost};Port={PgPort};Database={Database};Username={PgUser}";
            File.WriteAllText(Path.Combine(config, "renvevio.cfg"), new JObject
            {
                ["Solutions"] = new JArray(new JObject
                {
                    ["Key"] = Solution,
                    ["ServerType"] = "PostgreSql",
                    ["Connection"] = connection,
                    ["Password"] = PgPassword,
                    ["SystemName"] = "Web test",
                    ["InActive"] = false
                })
            }.ToString());

            var program = typeof(WebApplication.Program).Assembly.Location;
            var folder = Path.GetDirectoryName(program);
            // Only the files that exist beside the program are copied; a missing one is skipped.
            foreach (var name in new[] { "appsettings.json", "nlog.config" })
            {
                if (File.Exists(Path.Combine(folder, name)))
                {
                    File.Copy(Path.Combine(folder, name), Path.Combine(bin, name));
                }
            }

            var port = FreePort();
            // Uses the dotnet named by DOTNET_HOST_PATH when that is set, else dotnet from the
            // PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = bin,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // The program's own runtimeconfig when the reference copied it, else the tests' one,
            // which names the same frameworks and packages.
            if (!File.Exists(Path.ChangeExtension(program, ".runtimeconfig.json")))
            {
                var tests = typeof(WebHostFixture).Assembly.Location;
                // dotnet exec takes these options before the dll path, which is added after them.
                start.ArgumentList.Add("exec");
                start.ArgumentList.Add("--runtimeconfig");
                start.ArgumentList.Add(Path.ChangeExtension(tests, ".runtimeconfig.json"));
                start.ArgumentList.Add("--depsfile");
                start.ArgumentList.Add(Path.ChangeExtension(tests, ".deps.json"));
            }
            // Set before Start, as the child reads its environment only once, when it is launched.
            start.Environment["IdentityServerOption__Secret"] = ClientSecret;
            start.ArgumentList.Add(program);
            start.ArgumentList.Add("--urls");
            // Binds only the loopback address on the port found free.
            start.ArgumentList.Add($"http://127.0.0.1:{port}");

            _process = new Process { StartInfo = start };
            // A null Data marks the end of the stream and is not queued.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _log.Enqueue(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _log.Enqueue(e.Data); };
            _process.Start();
            // Asynchronous reading can begin only after Start; without it, the redirected pipes
            // are never drained.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(60) };
            // Any HTTP answer, even 405, ends the loop, because only a failed connection throws
            // HttpRequestException; after 90 seconds the filter lets that exception through.
            var until = DateTime.UtcNow.AddSeconds(90);
            while (true)
            {
                // If the process has already exited, polling stops at once with the log tail.
                Assert.False(_process.HasExited, "the program stopped: " + Log());
                try
                {
                    await Client.GetAsync("api/v1/heart");
                    break;
                }
                catch (HttpRequestException) when (DateTime.UtcNow < until)
                {
                    await Task.Delay(500);
                }
            }
        }

        public Task DisposeAsync()
        {
            Client?.Dispose();
            if (_process != null && !_process.HasExited)
            {
                // Kill(true) ends the whole process tree; the wait is bounded at 10 seconds.
                _process.Kill(true);
                _process.WaitForExit(10000);
            }
            _process?.Dispose();
            // Dropped once the program is gone; WITH (FORCE) ends any connections still open.
            DropDatabase();
            // IO and access errors, such as files still held open, are ignored so that disposal
            // completes.
            try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return Task.CompletedTask;
        }

        /// <summary>
        /// At most the last 60 lines, one per line.
        /// </summary>
        public string Log() => string.Join(Environment.NewLine, _log.TakeLast(60));

        /// <summary>
        /// True once the start has logged that it refused or disabled the solution; false when
        /// nothing came within two minutes.
        /// </summary>
        public async Task<bool> WaitForRefusalAsync()
        {
            // Polls once a second for up to two minutes; either message counts. Enumerating the
            // concurrent queue reads a snapshot while lines keep arriving.
            var until = DateTime.UtcNow.AddMinutes(2);
            while (DateTime.UtcNow < until)
            {
                if (_log.Any(e => e.Contains("not accepted after authorization") || e.Contains("inspect result in disable")))
                {
                    return true;
                }
                await Task.Delay(1000);
            }
            return false;
        }

        public bool DatabaseExists()
            => Scalar("postgres", "SELECT count(*) FROM pg_database WHERE datname = @p", Database) is long n && n > 0;

        /// <summary>
        /// Posts the password log-in form for the web client, the fixture's solution and eid 1.
        /// </summary>
        public Task<HttpResponseMessage> LoginAsync(string user, string password)
            => Client.PostAsync("api/v1/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = "web",
                ["username"] = user,
                ["password"] = password,
                ["sid"] = Solution,
                ["eid"] = "1"
            }));

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read back before the listener is
            // stopped.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string ConnectionString(string database)
            => $"Host={PgHost};Port={PgPort};Database={database};Username={PgUser};Password={PgPassword};Pooling=false";

        private static void DropDatabase()
        {
            using var connection = new NpgsqlConnection(ConnectionString("postgres"));
            connection.Open();
            using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{Database}\" WITH (FORCE)", connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Opens a short connection, binds the one optional parameter as p, and returns the first
        /// column of the first row.
        /// </summary>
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
    }
}
