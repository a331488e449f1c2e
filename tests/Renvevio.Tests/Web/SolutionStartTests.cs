/*
 * Each test runs against the one SolutionHost that xUnit injects for this collection, so the
 * started solution, its database and its scheduler are shared across these tests. The first test
 * checks that the start found no database, made the schema, and that the user list contains admin.
 * A second host is started on the same solution to show that a later start finds the database
 * Normal and adds no tables or users. The other tests read the log-in settings, images, solution
 * list and log-ins through the raw client, and check that a credential lock stores its enum type
 * as an int.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Xunit;

namespace Renvevio.Tests.Web
{
    /// <summary>
    /// A new solution behind the licence: its database, its administrator, a second start, and the
    /// log-in screen's settings and images.
    /// </summary>
    [Collection(nameof(SolutionHost))]
    public class SolutionStartTests
    {
        /// <summary>
        /// Injected by xUnit as the collection's fixture; every test class in the collection gets
        /// the same instance.
        /// </summary>
        private readonly SolutionHost _host;

        public SolutionStartTests(SolutionHost host)
        {
            _host = host;
        }

        [Fact]
        public async Task NewSolutionGetsTheWholeSchemaAndTheAdministrator()
        {
            // FoundState is the state seen before the start, and NotExist means this start made
            // the database; the control record then holds Normal as an int.
            Assert.Equal(DatabaseState.NotExist, _host.FoundState);
            Assert.Equal((int)DatabaseState.Normal, _host.Project.Control.DatabaseState);
            // 145 is a lower bound on the tables in the public schema; the table_type filter
            // leaves views out.
            Assert.True((long)_host.Scalar("SELECT count(*) FROM information_schema.tables WHERE table_schema = 'public' AND table_type = 'BASE TABLE'") >= 145);

            var users = await _host.CallAsync(HttpMethod.Get, "api/v1/users?brief=0", designer: false);
            // The recursive JSONPath $..loginName finds admin at any depth of the returned JSON.
            Assert.Contains(users.SelectTokens("$..loginName"), e => e.Value<string>() == "admin");
            await _host.CallAsync(HttpMethod.Post, "api/v1/heart");
        }

        [Fact]
        public async Task SecondStartFindsTheDatabaseNormalAndCreatesNothing()
        {
            // Both counts are taken before the second start and read again through the first host
            // afterwards.
            var tables = _host.Scalar("SELECT count(*) FROM information_schema.tables WHERE table_schema = 'public'");
            var users = _host.Scalar("SELECT count(*) FROM tb_sys_user");
            var again = new SolutionHost(false);
            try
            {
                await again.InitializeAsync();
                // Normal here means the second start found the database already made.
                Assert.Equal(DatabaseState.Normal, again.FoundState);
                // Equal counts show the second start added no tables and no users.
                Assert.Equal(tables, _host.Scalar("SELECT count(*) FROM information_schema.tables WHERE table_schema = 'public'"));
                Assert.Equal(users, _host.Scalar("SELECT count(*) FROM tb_sys_user"));
            }
            finally
            {
                // The second program's stop shuts the solution's scheduler (one per solution key,
                // its jobs kept in the database): the first host starts it again.
                await again.DisposeAsync();
                // A fresh scope; the solution key is set on its current connection before the
                // manager is taken from the same scope.
                using var scope = _host.Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
                scope.ServiceProvider.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
                var manager = scope.ServiceProvider.GetRequiredService<IProjectManager>();
                // Both factories return delegates that are invoked at once, with shutdown run
                // before start.
                await manager.CreateShedulerShutdownTaskFactory(scope)();
                await manager.CreateShedulerStartTaskFactory(scope, _host.Project)();
            }
        }

        [Fact]
        public async Task LoginScreenReadsItsSettingsAndImages()
        {
            var setting = await _host.Client.GetAsync("api/v1/solutions/setting");
            Assert.Equal(HttpStatusCode.OK, setting.StatusCode);
            // The setting endpoint must answer with a non-empty systemLoginName.
            Assert.False(string.IsNullOrEmpty(JObject.Parse(await setting.Content.ReadAsStringAsync()).Value<string>("systemLoginName")));

            var image = await _host.Client.GetAsync("api/v1/solutions/0/images");
            Assert.Equal(HttpStatusCode.OK, image.StatusCode);
            Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
            // Image 0 is served as a PNG, while image 9 gives 204 No Content.
            Assert.Equal(HttpStatusCode.NoContent, (await _host.Client.GetAsync("api/v1/solutions/9/images")).StatusCode);
        }

        [Fact]
        public async Task SolutionsListTheActiveSolutionAndItsLogInsWhileTheLicenceStaysRefused()
        {
            var list = JArray.Parse(await _host.Client.GetStringAsync("api/v1/solutions"));
            Assert.Contains(list, e => e.Value<string>("id") == SolutionHost.Solution);
            // Log-ins of type 1 come back as an empty object; an unknown type, or an unknown
            // solution such as none, gives 400.
            Assert.Equal("{}", await _host.Client.GetStringAsync($"api/v1/solutions/{SolutionHost.Solution}/logins?type=1"));
            Assert.Equal(HttpStatusCode.BadRequest, (await _host.Client.GetAsync($"api/v1/solutions/{SolutionHost.Solution}/logins?type=9")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _host.Client.GetAsync("api/v1/solutions/none/logins?type=1")).StatusCode);

            // No licence ships and none is made: the licence helper refuses.
            Assert.Equal(HttpStatusCode.InternalServerError, (await _host.Client.GetAsync("api/v1/licenses/1")).StatusCode);
        }

        [Fact]
        public async Task ALockIsTakenForItsTypeAndANumericTypeIsRefused()
        {
            // The credential queries compare the lock's type, an enum, with an int column.
            var token = (await _host.CallAsync(HttpMethod.Post, "api/v1/credentials", new { Type = "Template", Target = 424242 })).Value<string>();
            // The returned token is a string of exactly 32 characters.
            Assert.Equal(32, token.Length);
            // Exactly one row matches the target, the admin's id and the Template enum cast to
            // int, although the request sent the name Template.
            Assert.Equal(1L, _host.Scalar("SELECT count(*) FROM tb_sys_token WHERE target = 424242 AND type = @p0 AND user_id = @p1", (int)CredentialType.Template, _host.AdminId));
            // The numeric string 1 is refused with 400, while the name form above is accepted.
            await _host.CallAsync(HttpMethod.Post, "api/v1/credentials", new { Type = "1", Target = 424242 }, expect: 400);
        }
    }
}
