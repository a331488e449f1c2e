/*
 * Runs the built web program as a child process against a PostgreSQL database and checks its HTTP
 * endpoints from outside. xUnit creates WebHostFixture once for the collection. InitializeAsync
 * writes a solution store and an optional licence into a temp folder, starts the program on a free
 * loopback port and waits until it answers; DisposeAsync stops the program and drops the database.
 * Tests first call WaitForSolutionAsync, which polls the database for the administrator row and
 * the log for refusal messages, then caches its answer for the rest of the run. Log-in and token
 * answers are read with JSON path queries, and claims are decoded straight from the JWT payload.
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
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Renvevio.Tests.Web
{
    /// <summary>
    /// ICollectionFixture makes xUnit share one WebHostFixture with every test in the collection;
    /// disabling parallelisation keeps other collections from running while the program and its
    /// fixed database are in use.
    /// </summary>
    [CollectionDefinition(nameof(WebHostTests), DisableParallelization = true)]
    public class WebHostCollection : ICollectionFixture<WebHostFixture>
    {
    }

    /// <summary>
    /// The real program on a free loopback port, in a folder of its own whose ../config holds a
    /// solution store with one solution on the local PostgreSQL 15 (.ci/run: 127.0.0.1:5432, user
    /// postgres, password postgres; RENVEVIO_TEST_PG_* override them) and, when
    /// RENVEVIO_TEST_LICENSE names a file, the licence. Without a licence the solution is refused
    /// at start, its database is not made, and the log-in is refused.
    /// </summary>
    [Collection(nameof(WebHostTests))]
    public class WebHostTests
    {
        private readonly WebHostFixture _host;

        /// <summary>
        /// xUnit passes in the shared fixture, so the program is not restarted between tests.
        /// </summary>
        public WebHostTests(WebHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task HeartAnswersAndAsksForAToken()
        {
            // The heart is a POST behind the bearer scheme: a GET finds the route but not the method.
            var get = await _host.Client.GetAsync("api/v1/heart");
            Assert.Equal(HttpStatusCode.MethodNotAllowed, get.StatusCode);

            var post = await _host.Client.PostAsync("api/v1/heart", new StringContent(string.Empty));
            Assert.Equal(HttpStatusCode.Unauthorized, post.StatusCode);
        }

        [Fact]
        public async Task IdentityServerIssuesATokenForTheInitialUser()
        {
            // When the solution did not start, the token request still uses the id the initial
            // rows would have given.
            var started = await _host.WaitForSolutionAsync();
            // DatabaseInitOperations gives the administrator the id 2.
            var uid = started ? _host.AdminId() : 2;

            // A password grant that names the solution in sid; the answer must be OK whether or
            // not the solution started.
            var response = await _host.Client.PostAsync("api/v1/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = "web",
                ["client_secret"] = "secret",
                ["grant_type"] = "password",
                ["username"] = "admin",
                ["password"] = "_0_MISSING_0_",
                ["uid"] = uid.ToString(),
                ["sid"] = WebHostFixture.Solution,
                ["eid"] = "1",
                ["scope"] = "non-designer offline_access openid"
            }));
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);

            // The claims must echo the uid as sub, the solution key as p_sid, and the client id.
            var claims = WebHostFixture.Claims(JObject.Parse(body).Value<string>("access_token"));
            Assert.Equal(uid.ToString(), claims.Value<string>("sub"));
            Assert.Equal(WebHostFixture.Solution, claims.Value<string>("p_sid"));
            Assert.Equal("web", claims.Value<string>("client_id"));
        }

        [Fact]
        public async Task LoginGivesATokenThatListsTheInitialUser()
        {
            var started = await _host.WaitForSolutionAsync();
            var login = await _host.LoginAsync("admin", string.Empty);
            var body = await login.Content.ReadAsStringAsync();
            // A refused start is accepted only when no licence was given; with a licence it fails
            // the test and shows the program's log.
            if (!started)
            {
                Assert.True(_host.Licence == null, "the solution did not start although a licence was given: " + _host.Log());
                Assert.NotEqual(HttpStatusCode.OK, login.StatusCode);
                return;
            }
            Assert.True(login.StatusCode == HttpStatusCode.OK, body);

            var token = WebHostFixture.AccessToken(body);
            Assert.False(string.IsNullOrEmpty(token), body);

            using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/users");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var users = await _host.Client.SendAsync(request);
            var list = await users.Content.ReadAsStringAsync();
            Assert.True(users.StatusCode == HttpStatusCode.OK, list);
            // The users list is searched at any depth under either casing of the property name, so
            // a wrapped or differently cased answer still matches.
            Assert.Contains(JToken.Parse(list).SelectTokens("$..loginName").Concat(JToken.Parse(list).SelectTokens("$..LoginName")),
                e => e.Value<string>() == "admin");
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            // The log-in meets the same solution state as in the other tests; the refusal is
            // asserted either way.
            await _host.WaitForSolutionAsync();
            var login = await _host.LoginAsync("admin", "not-the-password");
            var body = await login.Content.ReadAsStringAsync();

            Assert.NotEqual(HttpStatusCode.OK, login.StatusCode);
            Assert.True(string.IsNullOrEmpty(WebHostFixture.AccessToken(body)), body);
        }
    }

    /// <summary>
    /// Starts WebApplication.dll (copied beside the tests by the project reference) once for the
    /// collection and stops it at the end; the solution's database is dropped before and after.
    /// </summary>
    public sealed class WebHostFixture : IAsyncLifetime
    {
        /// <summary>
        /// Written into the store, sent as sid, and expected back as the p_sid claim.
        /// </summary>
        public const string Solution = "web";
        private const string Database = "renvevio_web_host";

        private static string Setting(string name, string fallback)
            => Environment.GetEnvironmentVariable("RENVEVIO_TEST_PG_" + name) ?? fallback;

        private static readonly string PgHost = Setting("HOST", "127.0.0.1");
        /// <summary>
        /// Kept as text, since the port is only put into connection strings.
        /// </summary>
        private static readonly string PgPort = Setting("PORT", "5432");
        private static readonly string PgUser = Setting("USER", "postgres");
        private static readonly string PgPassword = Setting("PASSWORD", "postgres");

        private readonly string _root = Path.Combine(Path.GetTempPath(), "renvevio-web-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both output streams fill this queue from their own reader threads.
        /// </summary>
        private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
        private Process _process;
        /// <summary>
        /// Null until WaitForSolutionAsync first decides; after that it holds the cached answer.
        /// </summary>
        private bool? _started;

        public HttpClient Client { get; private set; }

        /// <summary>
        /// Set only when RENVEVIO_TEST_LICENSE names an existing file; null tells the log-in test
        /// that a refused start is expected.
        /// </summary>
        public string Licence { get; } = Environment.GetEnvironmentVariable("RENVEVIO_TEST_LICENSE") is string l && File.Exists(l) ? l : null;

        public async Task InitializeAsync()
        {
            // With the database dropped first, any administrator row seen later was made by this
            // start.
            DropDatabase();
            var bin = Path.Combine(_root, "bin");
            var config = Path.Combine(_root, "config");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(config);
            // The stored connection string has no password; the store keeps the password in its
            // own field.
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
            if (Licence != null)
            {
                File.Copy(Licence, Path.Combine(config, "server.nks"));
            }

            var program = typeof(WebApplication.Program).Assembly.Location;
            var folder = Path.GetDirectoryName(program);
            // Settings files beside the program are copied into bin, which becomes its working
            // directory; a missing file is skipped.
            foreach (var name in new[] { "appsettings.json", "nlog.config" })
            {
                if (File.Exists(Path.Combine(folder, name)))
                {
                    File.Copy(Path.Combine(folder, name), Path.Combine(bin, name));
                }
            }

            var port = FreePort();
            // DOTNET_HOST_PATH, when set, names the dotnet host to use; otherwise dotnet is found
            // on the PATH.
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
                start.ArgumentList.Add("exec");
                start.ArgumentList.Add("--runtimeconfig");
                start.ArgumentList.Add(Path.ChangeExtension(tests, ".runtimeconfig.json"));
                start.ArgumentList.Add("--depsfile");
                start.ArgumentList.Add(Path.ChangeExtension(tests, ".deps.json"));
            }
            start.ArgumentList.Add(program);
            start.ArgumentList.Add("--urls");
            // --urls binds the program to the port picked above, on loopback only.
            start.ArgumentList.Add($"http://127.0.0.1:{port}");

            _process = new Process { StartInfo = start };
            // Only non-null lines are kept; a null Data marks the end of a stream.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _log.Enqueue(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _log.Enqueue(e.Data); };
            _process.Start();
            // Reading begins after Start and keeps both pipes drained, so the program's writes do
            // not block on full pipes.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(60) };
            // The program has up to 90 s to listen. Any HTTP answer, 405 included, ends the loop,
            // and a refused connection waits 500 ms and retries. After the deadline the exception
            // filter is false and the HttpRequestException fails initialisation; a program that
            // has exited fails at once, with its log.
            var until = DateTime.UtcNow.AddSeconds(90);
            while (true)
            {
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
                // Kill(true) ends the whole process tree; the database is dropped only after the
                // program is stopped.
                _process.Kill(true);
                _process.WaitForExit(10000);
            }
            _process?.Dispose();
            DropDatabase();
            // A delete that fails on I/O or access leaves the temp folder behind without failing
            // the run.
            try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The last 60 captured lines, used in failure messages.
        /// </summary>
        public string Log() => string.Join(Environment.NewLine, _log.TakeLast(60));

        /// <summary>
        /// True once the start has made the solution's database with its administrator; false when
        /// the start refused or disabled the solution, or nothing came within two minutes.
        /// </summary>
        public async Task<bool> WaitForSolutionAsync()
        {
            // The answer is cached, so later tests in the collection get the first caller's result
            // at once.
            if (_started.HasValue)
            {
                return _started.Value;
            }
            var until = DateTime.UtcNow.AddMinutes(2);
            while (DateTime.UtcNow < until)
            {
                // The database is checked before the log on each pass, once a second, for up to
                // two minutes.
                if (HasAdmin())
                {
                    // The start goes on after the initial rows (post-initialize, active state).
                    await Task.Delay(3000);
                    return (_started = true).Value;
                }
                // These log phrases mark a solution refused after authorisation or disabled by
                // inspection; either one ends the wait with false.
                if (_log.Any(e => e.Contains("not accepted after authorization") || e.Contains("inspect result in disable")))
                {
                    return (_started = false).Value;
                }
                await Task.Delay(1000);
            }
            // A timeout with neither sign also counts as not started.
            return (_started = false).Value;
        }

        /// <summary>
        /// Meaningful only after WaitForSolutionAsync returned true, when the row exists.
        /// </summary>
        public int AdminId()
            => Convert.ToInt32(Scalar(Database, "SELECT id FROM tb_sys_user WHERE login_name = @p", "admin"));

        /// <summary>
        /// Posts the log-in form to the account endpoint; sid picks the solution, and no client
        /// secret or grant type is sent.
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

        /// <summary>
        /// The access token of a log-in answer (the token response, possibly wrapped in a data result).
        /// </summary>
        public static string AccessToken(string body)
        {
            try
            {
                // $..access_token finds the token at any depth, so a token wrapped in a data
                // result is still found; a body without one, or one that is not JSON, gives null.
                return JToken.Parse(body).SelectTokens("$..access_token").FirstOrDefault()?.Value<string>();
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }

        public static JObject Claims(string jwt)
        {
            // The JWT payload is the second dot-separated part, in base64url; mapping - and _ to +
            // and / turns it into plain base64. The signature is not checked.
            var payload = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 10-character payload gets (4 - 2) % 4 = 2 '=' signs, a
            // 12-character one gets (4 - 0) % 4 = 0.
            payload += new string('=', (4 - payload.Length % 4) % 4);
            return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
        }

        private bool HasAdmin()
        {
            try
            {
                // The checks short-circuit in order: the database exists, tb_sys_user exists
                // (to_regclass gives text, else DBNull), then an admin row exists; the later
                // queries run only once the database is there.
                return Scalar("postgres", "SELECT count(*) FROM pg_database WHERE datname = @p", Database) is long n && n > 0
                    && Scalar(Database, "SELECT to_regclass('tb_sys_user')::text") is string
                    && Scalar(Database, "SELECT count(*) FROM tb_sys_user WHERE login_name = @p", "admin") is long users && users > 0;
            }
            catch (NpgsqlException)
            {
                // Any Npgsql failure counts as no administrator yet, so polling goes on.
                return false;
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port; the listener is stopped so the
        /// program can bind that port.
        /// </summary>
        private static int FreePort()
        {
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
            // WITH (FORCE) ends the sessions still connected to the database, so the drop does not
            // wait on them.
            using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{Database}\" WITH (FORCE)", connection);
            command.ExecuteNonQuery();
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
    }
}
