using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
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
        private readonly SolutionHost _host;

        public SolutionStartTests(SolutionHost host)
        {
            _host = host;
        }

        [Fact]
        public async Task NewSolutionGetsTheWholeSchemaAndTheAdministrator()
        {
            Assert.Equal(DatabaseState.NotExist, _host.FoundState);
            Assert.Equal((int)DatabaseState.Normal, _host.Project.Control.DatabaseState);
            Assert.True((long)_host.Scalar("SELECT count(*) FROM information_schema.tables WHERE table_schema = 'public' AND table_type = 'BASE TABLE'") >= 145);

            var users = await _host.CallAsync(HttpMethod.Get, "api/v1/users", designer: false);
            Assert.Contains(users.SelectTokens("$..loginName"), e => e.Value<string>() == "admin");
            await _host.CallAsync(HttpMethod.Post, "api/v1/heart");
        }

        [Fact]
        public async Task SecondStartFindsTheDatabaseNormalAndCreatesNothing()
        {
            var tables = _host.Scalar("SELECT count(*) FROM information_schema.tables WHERE table_schema = 'public'");
            var users = _host.Scalar("SELECT count(*) FROM tb_sys_user");
            var again = new SolutionHost(false);
            try
            {
                await again.InitializeAsync();
                Assert.Equal(DatabaseState.Normal, again.FoundState);
                Assert.Equal(tables, _host.Scalar("SELECT count(*) FROM information_schema.tables WHERE table_schema = 'public'"));
                Assert.Equal(users, _host.Scalar("SELECT count(*) FROM tb_sys_user"));
            }
            finally
            {
                await again.DisposeAsync();
            }
        }

        [Fact]
        public async Task LoginScreenReadsItsSettingsAndImages()
        {
            var setting = await _host.Client.GetAsync("api/v1/solutions/setting");
            Assert.Equal(HttpStatusCode.OK, setting.StatusCode);
            Assert.False(string.IsNullOrEmpty(JObject.Parse(await setting.Content.ReadAsStringAsync()).Value<string>("systemLoginName")));

            var image = await _host.Client.GetAsync("api/v1/solutions/0/images");
            Assert.Equal(HttpStatusCode.OK, image.StatusCode);
            Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
            Assert.Equal(HttpStatusCode.NoContent, (await _host.Client.GetAsync("api/v1/solutions/9/images")).StatusCode);
        }
    }
}
