/*
 * Integration tests that drive the application's HTTP routes through the shared SolutionHost
 * fixture and check each outcome two ways: through the response, and through direct SQL on the
 * solution's database via Db. Every test goes through a few helpers. Expect asserts an exact
 * status, and Form posts URL-encoded fields. Console reaches the console routes through the
 * TestServer with a loopback address and a bearer token that is fetched once and cached in a
 * static field. Poll waits for background jobs to leave a trace. Several tests check that a call
 * fails at a known point (licence, LDAP) and that nothing was written before it failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Tests.Web;
using Xunit;

namespace Renvevio.Tests.Jobs
{
    /// <summary>
    /// Log-in and accounts, users and organization, the console, the routes.
    /// </summary>
    [Collection(nameof(SolutionHost))]
    public class UsersTests
    {
        private readonly SolutionHost _host;
        /// <summary>
        /// Eight hex digits of a fresh Guid, different for each test-class instance, appended to
        /// names, codes and logins so that rows from earlier runs on the same database never
        /// collide with this run's.
        /// </summary>
        private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Static so that every instance of this class shares it; xUnit creates a new instance per
        /// test, so the token is fetched only on the first Console call in the process.
        /// </summary>
        private static string _consoleToken;

        public UsersTests(SolutionHost host) { _host = host; }

        private object Db(string sql, params object[] values) => _host.Scalar(sql, values);

        /// <summary>Calls a route whose answer may be plain text and checks its status.</summary>
        private async Task<string> Expect(int status, HttpMethod method, string route, object body = null, bool designer = true)
        {
            // The designer flag is passed through to the host, which picks the caller's
            // credentials; Expect adds only the status check and the text read.
            var response = await _host.SendAsync(method, route, body, designer);
            var text = await response.Content.ReadAsStringAsync();
            // The failure message carries method, route, actual status and body, so a wrong status
            // shows what the server answered instead of just two numbers.
            Assert.True((int)response.StatusCode == status, $"{method} {route} -> {(int)response.StatusCode} {text}");
            return text;
        }

        /// <summary>
        /// Sends the fields as application/x-www-form-urlencoded, which the log-in routes read,
        /// instead of the JSON body the other helpers build.
        /// </summary>
        private Task<HttpResponseMessage> Form(string route, Dictionary<string, string> form, bool designer = true)
            => _host.SendAsync(HttpMethod.Post, route, new FormUrlEncodedContent(form), designer);

        /// <summary>
        /// The console's routes check the caller's address (ClientIpCheckFilter), which TestServer leaves
        /// empty: the call is made from the loopback address with the console client's token.
        /// </summary>
        private async Task<(int Status, string Body)> Console(string method, string route, object body = null, Dictionary<string, string> form = null)
        {
            // The token is fetched lazily on first use and kept for every later console call.
            _consoleToken ??= await ConsoleTokenAsync();
            // A form takes precedence over a body; with neither the request is sent without
            // content (used for GET and the action POSTs).
            HttpContent content = form != null ? new FormUrlEncodedContent(form)
                : body != null ? new StringContent(JToken.FromObject(body).ToString(), System.Text.Encoding.UTF8, "application/json") : null;
            // Goes straight to the TestServer instead of the HttpClient because only the
            // HttpContext callback can set RemoteIpAddress.
            var context = await _host.Host.GetTestServer().SendAsync(c =>
            {
                c.Connection.RemoteIpAddress = IPAddress.Loopback;
                c.Request.Method = method;
                // Splits the relative route at the first '?':
                // "api/v1/admin/solutions?pageSize=100" becomes path "/api/v1/admin/solutions" and
                // query "?pageSize=100"; without a '?' the query is left empty.
                var parts = route.Split('?');
                c.Request.Path = "/" + parts[0];
                c.Request.QueryString = parts.Length > 1 ? new QueryString("?" + parts[1]) : QueryString.Empty;
                c.Request.Headers["Authorization"] = "Bearer " + _consoleToken;
                if (content != null)
                {
                    // The content type is taken from the HttpContent built above, so a form gets
                    // its URL-encoded type and a body gets application/json with UTF-8.
                    c.Request.ContentType = content.Headers.ContentType.ToString();
                    // The callback is synchronous, so the content bytes are read blocking into a
                    // memory stream that becomes the request body.
                    c.Request.Body = new MemoryStream(content.ReadAsByteArrayAsync().Result);
                }
            });
            // The raw status and body text are returned unparsed, so callers can check status
            // codes such as 409 or 404 whose bodies may not be JSON.
            return (context.Response.StatusCode, await new StreamReader(context.Response.Body).ReadToEndAsync());
        }

        /// <summary>
        /// What the console's log-in asks of api/v1/connect/token after its licence check (CreateTokenRequest
        /// with the console client), and the profile under the console's key that its routes' TokenFilter
        /// reads (the log-in itself loads none: see the report).
        /// </summary>
        private async Task<string> ConsoleTokenAsync()
        {
            // Requests a password grant for the console client through the normal HttpClient; uid
            // and sid tie the token to the administrator and the host's solution.
            var response = await _host.Client.PostAsync("api/v1/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = "console", ["client_secret"] = "secret", ["grant_type"] = "password", ["username"] = "admin",
                ["password"] = "_0_MISSING_0_", ["uid"] = _host.AdminId.ToString(), ["sid"] = SolutionHost.Solution, ["eid"] = "16",
                ["scope"] = "console offline_access openid"
            }));
            var body = await response.Content.ReadAsStringAsync();
            // Fails at once with the server's answer if the token endpoint refuses, instead of
            // letting every console test fail later with 401.
            Assert.True(response.IsSuccessStatusCode, body);
            // A fresh scope gives scoped services of their own, so selecting the connection key
            // here affects only this profile load.
            using var scope = _host.Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
            // Must come before GetProfileAsync: the key selects which solution's database the
            // profile is read from.
            scope.ServiceProvider.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
            // Fails unless the profile is a UserContext, because the Solution and Ip assignments
            // below need that type.
            var profile = Assert.IsType<UserContext>(await scope.ServiceProvider.GetRequiredService<ILoginService>().GetProfileAsync(_host.AdminId));
            profile.Solution = SolutionHost.Solution;
            profile.Ip = "127.0.0.1";
            // The key has the form "{solution}/0/{userId}"; with user id 1 and solution "s" it
            // would be "s/0/1".
            await scope.ServiceProvider.GetRequiredService<IUserContextAccessor>().LoadingAsync($"{SolutionHost.Solution}/0/{profile.Id}", profile);
            // Only the access token is returned; the refresh and id tokens asked for by the scope
            // are ignored.
            return JObject.Parse(body).Value<string>("access_token");
        }

        /// <summary>
        /// Waits for background work: reads once, then up to 300 more times 200 ms apart (about a
        /// minute) until done is true; it returns the last value even when done never becomes true,
        /// so the caller's assertion reports the stale value.
        /// </summary>
        private async Task<T> Poll<T>(Func<T> read, Func<T, bool> done)
        {
            var value = read();
            for (var i = 0; i < 300 && !done(value); i++)
            {
                await Task.Delay(200);
                value = read();
            }
            return value;
        }

        [Fact]
        public async Task Account_routes_stop_where_the_controller_makes_ILicenseHelper()
        {
            // The administrator's stored token count is taken before the calls so the test can
            // show afterwards that the failing calls wrote no token.
            var tokens = Db("SELECT count(*) FROM tb_sys_identity_user_token WHERE user_id = @p0", _host.AdminId);
            var login = new Dictionary<string, string> { ["client_id"] = "designer", ["username"] = "admin", ["password"] = "", ["sid"] = SolutionHost.Solution, ["eid"] = "2" };
            // All four account routes are expected to fail the same way, because the error comes
            // while the controller is built, before any action runs.
            foreach (var route in new[] { "api/v1/account/login", "api/v1/account/login/console", "api/v1/account/login/refresh", "api/v1/account/logout" })
            {
                var response = await Form(route, login);
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            }
            // No licence is installed: LicenseHelper's constructor finds none among the providers.
            Assert.Contains(_host.Errors, e => e.Contains("Sequence contains no elements") && e.Contains("LicenseHelper..ctor") && e.Contains("CreateController"));
            // An unchanged count shows that none of the failing log-ins stored a token.
            Assert.Equal(tokens, Db("SELECT count(*) FROM tb_sys_identity_user_token WHERE user_id = @p0", _host.AdminId));
        }

        [Fact]
        public async Task LoginProviders_and_the_solution_login_routes()
        {
            // The identity name doubles as the authentication scheme in the challenge route, so it
            // is tagged to stay unique.
            var name = "usersoauth" + _tag;
            var provider = new
            {
                identityName = name, name = "Users OAuth", type = (int)LoginProviderType.OAuth2,
                option = new { ClientId = "a", ClientSecret = "b", AuthorizationEndpoint = "http://127.0.0.1:9/authorize", TokenEndpoint = "http://127.0.0.1:9/token", UserInformationEndpoint = "http://127.0.0.1:9/user" }
            };
            // The endpoints point at a loopback port; the test only reads the redirect and never
            // follows it.
            await _host.CallAsync(HttpMethod.Post, "api/v1/LoginProviders", provider);
            // Posting the same identity name again is refused with 409.
            await Expect(409, HttpMethod.Post, "api/v1/LoginProviders", provider);
            // The id is looked up by name among active rows only.
            var id = Convert.ToInt32(Db("SELECT id FROM tb_sys_login_provider WHERE identity_name = @p0 AND is_active", name));
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/LoginProviders?pageSize=100"), e => (int)e["id"] == id);
            Assert.Equal("http://127.0.0.1:9/token", (string)(await _host.CallAsync(HttpMethod.Get, $"api/v1/LoginProviders/{id}"))["option"]["TokenEndpoint"]);

            var api = await _host.CallAsync(HttpMethod.Get, $"api/v1/LoginProviders/{id}/apiinfo");
            // apiinfo reports the challenge address as "/{solution}/web/{identityName}", the route
            // called next.
            Assert.Equal($"/{SolutionHost.Solution}/web/{name}", (string)api[0]["address"]);
            // {project}/web/{scheme} challenges the provider's server.
            var challenge = await _host.SendAsync(HttpMethod.Get, $"{SolutionHost.Solution}/web/{name}");
            Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
            Assert.StartsWith("http://127.0.0.1:9/authorize", challenge.Headers.Location.ToString());
            // The same scheme under a solution name that does not exist gives 404, not a redirect.
            Assert.Equal(HttpStatusCode.NotFound, (await _host.SendAsync(HttpMethod.Get, $"nosolution{_tag}/web/{name}")).StatusCode);

            // The PUT sends the full provider, including the unchanged option, and renames it.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/LoginProviders/{id}", new { id, identityName = name, name = "Users OAuth 2", type = (int)LoginProviderType.OAuth2, state = true, option = provider.option });
            Assert.Equal("Users OAuth 2", Db("SELECT name FROM tb_sys_login_provider WHERE id = @p0", id));
            // state=0 is read back as is_active false.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/LoginProviders/{id}/state?state=0");
            Assert.Equal(false, Db("SELECT is_active FROM tb_sys_login_provider WHERE id = @p0", id));
            // A disabled provider's challenge answers 409 instead of redirecting.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Get, $"{SolutionHost.Solution}/web/{name}")).StatusCode);
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/LoginProviders/{id}");
            // Deleting removes the row entirely, so the lookup returns null.
            Assert.Null(Db("SELECT id FROM tb_sys_login_provider WHERE id = @p0", id));
        }

        [Fact]
        public async Task Users_are_created_updated_disabled_listed_and_deleted()
        {
            // expect: 201 makes CallAsync assert the Created status; the returned JSON carries the
            // new id.
            var one = await _host.CallAsync(HttpMethod.Post, "api/v1/users", new { name = "U1 " + _tag, loginName = "u1_" + _tag, password = "Pw_1234a", deptId = -1, email = "U1@X.org" }, expect: 201);
            var two = await _host.CallAsync(HttpMethod.Post, "api/v1/users", new { name = "U2 " + _tag, loginName = "u2_" + _tag, password = "Pw_1234a", deptId = -1 }, expect: 201);
            // A loginName already used by u2 gives 409 even with a new name.
            await Expect(409, HttpMethod.Post, "api/v1/users", new { name = "U3", loginName = "u2_" + _tag, deptId = -1 });
            // A department id with no row is refused with 409 as well.
            await Expect(409, HttpMethod.Post, "api/v1/users", new { name = "U4", loginName = "u4_" + _tag, deptId = 99999 });
            int id1 = (int)one["id"], id2 = (int)two["id"];
            Assert.Equal("u1@x.org", Db("SELECT email FROM tb_sys_user WHERE id = @p0", id1));

            // A full PUT with state true leaves the user active and stores the new mobile.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/users/{id1}", new { name = "U1b " + _tag, loginName = "u1_" + _tag, deptId = -1, mobile = "42", state = true }, expect: 204);
            Assert.Equal("42", Db("SELECT mobile FROM tb_sys_user WHERE id = @p0", id1));
            Assert.Equal(true, Db("SELECT is_active FROM tb_sys_user WHERE id = @p0", id1));
            // The empty password a read gives back keeps the stored one.
            var hash = Db("SELECT password FROM tb_sys_user WHERE id = @p0", id1);
            // The password is sent as empty, as a read would return it.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/users/{id1}", new { name = "U1b " + _tag, loginName = "u1_" + _tag, password = "", deptId = -1, mobile = "42", state = true }, expect: 204);
            Assert.Equal(hash, Db("SELECT password FROM tb_sys_user WHERE id = @p0", id1));

            // Disabling and enabling is a patch of State.
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/users/{id1}", new[] { new { op = "replace", path = "/State", value = false } }, expect: 204);
            Assert.Equal(false, Db("SELECT is_active FROM tb_sys_user WHERE id = @p0", id1));

            // brief=0 asks for full entries; designer: false makes the call without the designer's
            // credentials.
            var list = await _host.CallAsync(HttpMethod.Get, "api/v1/users?pageSize=1000&brief=0", designer: false);
            Assert.Contains(list, e => (int)e["id"] == id2 && (string)e["loginName"] == "u2_" + _tag);
            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{id1}", designer: false);
            // The user is in the root department, so its path holds only -1.
            Assert.Equal(new[] { -1 }, read["deptPath"].ToObject<int[]>());
            // A user without a photo gets the placeholder avatar.
            Assert.StartsWith("data: image/png; base64,iVBOR", (string)await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{id1}/avatar", designer: false));

            // Deleting marks the row is_deleted instead of removing it; afterwards the user reads
            // as 404 and is left out of the list.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/users/{id2}", expect: 204);
            Assert.Equal(true, Db("SELECT is_deleted FROM tb_sys_user WHERE id = @p0", id2));
            await Expect(404, HttpMethod.Get, $"api/v1/users/{id2}", designer: false);
            var template = await _host.SendAsync(HttpMethod.Get, "api/v1/users/importtemplate", designer: false);
            Assert.Equal(HttpStatusCode.OK, template.StatusCode);
            // Only the first two bytes of the downloaded import template are compared.
            Assert.Equal(new byte[] { 0x50, 0x4B }, (await template.Content.ReadAsByteArrayAsync()).Take(2));
            Assert.DoesNotContain(await _host.CallAsync(HttpMethod.Get, "api/v1/users?pageSize=1000", designer: false), e => (int)e["id"] == id2);
            // The administrator cannot delete itself: 409.
            await Expect(409, HttpMethod.Delete, $"api/v1/users/{_host.AdminId}");
        }

        [Fact]
        public async Task Own_password_name_profile_and_task_lists()
        {
            var admin = _host.AdminId;
            var hash = Db("SELECT password FROM tb_sys_user WHERE id = @p0", admin);
            // Builds a JSON Patch whose from holds the current password and whose value holds the
            // new one.
            object Change(string from, string to) => new[] { new { op = "replace", path = "/Password", from, value = to } };
            // Changing from an empty password succeeds, so the administrator's stored password at
            // this point is empty, as the log-in form in the first test also sends.
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/users/{admin}/password", Change("", "Pw_" + _tag), designer: false, expect: 204);
            Assert.NotEqual(hash, Db("SELECT password FROM tb_sys_user WHERE id = @p0", admin));
            // A wrong current password is refused with 409 and changes nothing.
            await Expect(409, HttpMethod.Patch, $"api/v1/users/{admin}/password", Change("wrong", ""), designer: false);
            // Sets the password back to empty, so later runs start from the same state.
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/users/{admin}/password", Change("Pw_" + _tag, ""), designer: false, expect: 204);
            // A user id with no user gives 404.
            await Expect(404, HttpMethod.Patch, $"api/v1/users/{admin + 1000}/password", Change("", ""), designer: false);

            // The current name is kept so it can be restored after the rename check.
            var name = (string)Db("SELECT user_name FROM tb_sys_user WHERE id = @p0", admin);
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/users/{admin}/name", new[] { new { op = "replace", path = "/Name", value = "Admin " + _tag } }, designer: false, expect: 204);
            // The profile route reflects the rename at once.
            Assert.Equal("Admin " + _tag, (string)(await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{admin}/profiles", designer: false))["name"]);
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/users/{admin}/name", new[] { new { op = "replace", path = "/Name", value = name } }, designer: false, expect: 204);
            Assert.Equal(name, Db("SELECT user_name FROM tb_sys_user WHERE id = @p0", admin));

            Assert.IsType<JArray>(await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{admin}/workflowtasks?type=todo", designer: false));
            Assert.NotNull((await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{admin}/workflowtasks/statistics", designer: false))["upcoming"]);
            // Asking for another user's task list (admin + 1) is refused with 400.
            await Expect(400, HttpMethod.Get, $"api/v1/users/{admin + 1}/workflowtasks?type=todo", designer: false);
        }

        [Fact]
        public async Task Departments_tree_create_move_members_and_delete()
        {
            var a = await _host.CallAsync(HttpMethod.Post, "api/v1/departments", new { parentId = -1, name = "DA " + _tag, code = "DA" + _tag }, expect: 201);
            var b = await _host.CallAsync(HttpMethod.Post, "api/v1/departments", new { parentId = -1, name = "DB " + _tag, code = "DB" + _tag }, expect: 201);
            // An empty name is refused with 400 before anything is stored.
            await Expect(400, HttpMethod.Post, "api/v1/departments", new { parentId = -1, name = "", code = "DC" + _tag });
            int ida = (int)a["id"], idb = (int)b["id"];
            // Each new department is placed after its siblings.
            Assert.True((int)b["seq"] > (int)a["seq"] && (int)a["seq"] > 0);

            // PUT edits the name and code; a parentId sent with it does not move the department.
            var root = (string)Db("SELECT dept_name FROM tb_sys_dept WHERE id = -1");
            await _host.CallAsync(HttpMethod.Put, $"api/v1/departments/{idb}", new { parentId = ida, name = "DB2 " + _tag, code = "DB" + _tag }, expect: 204);
            // Parent, full path and full name are joined with spaces; with idb = 57 the expected
            // text is "-1 -1/57/ {root}/DB2 {tag}", showing that the parent is unchanged while the
            // name and the full name follow the edit.
            Assert.Equal($"-1 -1/{idb}/ {root}/DB2 {_tag}", Db("SELECT parent_id || ' ' || full_path || ' ' || dept_full_name FROM tb_sys_dept WHERE id = @p0", idb));
            // The root is saved without a parentId (it has none to send).
            await _host.CallAsync(HttpMethod.Put, "api/v1/departments/-1", new { name = root, code = (string)Db("SELECT dept_number FROM tb_sys_dept WHERE id = -1") }, expect: 204);

            // The move is done by patching /ParentId; it rewrites the full path to
            // -1/{ida}/{idb}/.
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/departments/{idb}", new[] { new { op = "replace", path = "/ParentId", value = ida } });
            Assert.Equal($"-1/{ida}/{idb}/", Db("SELECT full_path FROM tb_sys_dept WHERE id = @p0", idb));
            var tree = await _host.CallAsync(HttpMethod.Get, "api/v1/departments", designer: false);
            // The tree is nested: ida sits under the root's children and idb under ida's.
            Assert.Contains(tree["children"].Single(e => (int)e["id"] == ida)["children"], e => (int)e["id"] == idb);

            var user = await _host.CallAsync(HttpMethod.Post, "api/v1/users", new { name = "DU " + _tag, loginName = "du_" + _tag, deptId = idb }, expect: 201);
            // This route names the id field "Id", unlike the other lists, which use "id".
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, $"api/v1/departments/{idb}/users", designer: false), e => (int)e["Id"] == (int)user["id"]);

            // ida is refused because idb is still under it.
            await Expect(409, HttpMethod.Delete, $"api/v1/departments/{ida}");
            // idb is refused while it still has a member.
            await Expect(409, HttpMethod.Delete, $"api/v1/departments/{idb}");
            // Once the member is deleted (only flagged as deleted), the department can be removed.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/users/{(int)user["id"]}", expect: 204);
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/departments/{idb}", expect: 204);
            Assert.Null(Db("SELECT id FROM tb_sys_dept WHERE id = @p0", idb));
        }

        [Fact]
        public async Task Ldap_import_stops_at_System_DirectoryServices_off_Windows()
        {
            var departments = Db("SELECT count(*) FROM tb_sys_dept");
            var request = new { address = "127.0.0.1:389/DC=users,DC=test", userName = "ldap" + _tag, password = "x", root = "DC=users,DC=test", rootName = "Users" };
            Assert.Equal(HttpStatusCode.InternalServerError, (await _host.SendAsync(HttpMethod.Post, "api/v1/departments/-1/importldap", request)).StatusCode);
            Assert.Contains(_host.Errors, e => e.Contains("PlatformNotSupportedException") && e.Contains("CheckLdapAsync"));
            Assert.Equal(departments, Db("SELECT count(*) FROM tb_sys_dept"));
            Assert.Null(Db("SELECT id FROM tb_sys_setting WHERE id = @p0", (int)SystemSetting.Ldap));
        }

        [Fact]
        public async Task Roles_their_departments_and_permission_members()
        {
            // Any existing role category serves as the owner; the test takes the first one found.
            var owner = Convert.ToInt32(Db("SELECT id FROM tb_sys_category WHERE category_type = @p0 LIMIT 1", (int)CategoryType.Role));
            // Sending depts creates one role-department row per department, which the later steps
            // treat as a permission.
            var role = await _host.CallAsync(HttpMethod.Post, "api/v1/roles", new { owner, name = "RA " + _tag, depts = new[] { -1 } }, expect: 201);
            var other = await _host.CallAsync(HttpMethod.Post, "api/v1/roles", new { owner, name = "RB " + _tag }, expect: 201);
            // An owner with no category row is refused with 409.
            await Expect(409, HttpMethod.Post, "api/v1/roles", new { owner = 99999, name = "RC " + _tag });
            int id = (int)role["id"], id2 = (int)other["id"];
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/roles", designer: false), e => (int)e["id"] == id2);
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, $"api/v1/roles/{id}/departments", designer: false), e => (int)e["id"] == -1);

            await _host.CallAsync(HttpMethod.Put, $"api/v1/roles/{id2}", new { name = "RB2 " + _tag, depts = new[] { -1 } }, expect: 204);
            // The PATCH leaves the name stored as RB3, which the query checks.
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/roles/{id2}", new[] { new { op = "replace", path = "/Name", value = "RB3 " + _tag } });
            Assert.Equal("RB3 " + _tag, Db("SELECT role_name FROM tb_sys_role WHERE id = @p0", id2));

            // The role's department is a permission; users become its members.
            var permission = Convert.ToInt32(Db("SELECT id FROM tb_sys_role_org WHERE role_id = @p0 AND dept_id = -1", id));
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, $"api/v1/roles/{id}/permissions", designer: false), e => (int)e["id"] == permission);
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/permissions?pageSize=1000", designer: false), e => (int)e["id"] == permission && (int)e["roleId"] == id && (string)e["roleName"] == "RA " + _tag && (int)e["deptId"] == -1);
            // Grouped by role: the administrator's permissions under the system role.
            var groups = await _host.CallAsync(HttpMethod.Get, $"api/v1/permissions?group=1&uid={_host.AdminId}", designer: false);
            // Entry 2 in the grouped list must include the root department among its children.
            Assert.Contains(groups, e => (int)e["id"] == 2 && e["children"].Any(c => (int)c["deptId"] == -1));
            // Each entry adds (state true) a user to the permission; exactly one user_role row
            // results.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/permissions/{permission}/users", new[] { new { id = _host.AdminId, state = true } });
            Assert.Equal(1L, Db("SELECT count(*) FROM tb_sys_user_role WHERE permission_id = @p0 AND user_id = @p1", permission, _host.AdminId));
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, $"api/v1/permissions/{permission}/users?pageSize=100", designer: false), e => (int)e["id"] == _host.AdminId);
            // Deleting the permission removes its tb_sys_role_org row.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/permissions/{permission}", expect: 204);
            Assert.Null(Db("SELECT id FROM tb_sys_role_org WHERE id = @p0", permission));
            // Permission 2 cannot be deleted: 409.
            await Expect(409, HttpMethod.Delete, "api/v1/permissions/2");

            await _host.CallAsync(HttpMethod.Delete, $"api/v1/roles/{id2}", expect: 204);
            Assert.Null(Db("SELECT id FROM tb_sys_role WHERE id = @p0", id2));
            // Role 2 cannot be deleted either; the deleted RB role can.
            await Expect(409, HttpMethod.Delete, "api/v1/roles/2");
        }

        [Fact]
        public async Task Credentials_lock_and_release()
        {
            // Keeps the target in 100000..199999: with a hash of -1234567, the remainder is
            // -34567, Abs gives 34567 and the target is 134567; Abs is applied after the
            // remainder, so its input is always smaller than 100000 in magnitude. String hashes
            // vary between processes, so the target changes from run to run.
            var target = Math.Abs(_tag.GetHashCode() % 100000) + 100000;
            // The answer is plain text, so Expect is used rather than CallAsync.
            var hash = await Expect(200, HttpMethod.Post, "api/v1/credentials", new { type = "Template", target });
            // The lock's key comes back as a Guid in "N" form, 32 hex digits without hyphens.
            Assert.True(Guid.TryParseExact(hash, "N", out _), hash);
            // Counts the administrator's rows for this target; the POST stores one row and the
            // DELETE removes it.
            const string held = "SELECT count(*) FROM tb_sys_token WHERE target = @p0 AND type = 1 AND user_id = @p1";
            Assert.Equal(1L, Db(held, target, _host.AdminId));
            // An unknown type name is refused with 400.
            await Expect(400, HttpMethod.Post, "api/v1/credentials", new { type = "NoSuchType", target });
            // The Guid is parsed and interpolated again, so the DELETE route carries the
            // hyphenated form of the key the POST returned.
            await Expect(200, HttpMethod.Delete, $"api/v1/credentials/{Guid.ParseExact(hash, "N")}");
            Assert.Equal(0L, Db(held, target, _host.AdminId));
        }

        [Fact]
        public async Task Console_solutions_stop_at_the_licence_of_a_new_solution()
        {
            // A tagged database name, so the new solution's database differs on every run.
            var database = "renvevio_jobs_users_x" + _tag;
            var connection = new { server = "127.0.0.1", port = 5432, userId = "postgres", password = "postgres", database };
            var added = await Console("POST", "api/v1/admin/solutions", new { name = "UsersX " + _tag, databaseType = (int)DatabaseProviderType.PostgreSql, connection });
            Assert.Equal(200, added.Status);
            var id = (string)JObject.Parse(added.Body)["id"];
            // A second solution on the same connection is refused with 409 although its name
            // differs.
            Assert.Equal(409, (await Console("POST", "api/v1/admin/solutions", new { name = "UsersZ " + _tag, databaseType = (int)DatabaseProviderType.PostgreSql, connection })).Status);
            var manager = _host.Services.GetRequiredService<IProjectManager>();
            // The project manager holds the solutions in memory; Single fails if the new id is
            // missing or repeated.
            var solution = manager.Single(e => e.Id == id);
            // The new solution is not authorized: it has no licence.
            Assert.False(solution.Control.AuthorizationState);

            var list = await Console("GET", "api/v1/admin/solutions?pageSize=100");
            // Refused at its licence step (LicenseHelper cannot be made): disabled.
            Assert.Contains(JArray.Parse(list.Body), e => (string)e["id"] == id && (int)e["state"] == 2 && e["info"].Any(i => (string)i == "Sequence contains no elements"));
            Assert.Equal(200, (await Console("GET", $"api/v1/admin/solutions/{id}")).Status);
            Assert.Equal(200, (await Console("PUT", $"api/v1/admin/solutions/{id}", new { name = "UsersY " + _tag, databaseType = (int)DatabaseProviderType.PostgreSql, connection })).Status);
            Assert.Equal("UsersY " + _tag, manager.Single(e => e.Id == id).Name);
            Assert.Equal(200, (await Console("PUT", $"api/v1/admin/solutions/{id}/seq", new { seq = 1 })).Status);
            // Posting seq 1 leaves the stored Seq at 0, and the test expects exactly that.
            Assert.Equal(0, manager.Single(e => e.Id == id).Seq);

            // Listing a server's databases adds no solution.
            var count = manager.Count();
            // Listing databases reuses the connection of the request body; the host's own database
            // must be among the names returned.
            var databases = await Console("POST", $"api/v1/admin/solutions/{id}/databases", new { name = "any", databaseType = (int)DatabaseProviderType.PostgreSql, connection });
            Assert.True(databases.Status == 200, databases.Status + databases.Body);
            Assert.Contains(SolutionHost.Database, JArray.Parse(databases.Body).Select(e => (string)e));
            Assert.Equal(count, manager.Count());

            // Without a licence the new solution is refused: no upgrade, start or reset.
            foreach (var action in new[] { "upgrade", "start", "reset" })
            {
                // Each action answers 409 for the unlicensed solution.
                Assert.Equal(409, (await Console("POST", $"api/v1/admin/solutions/{id}/{action}")).Status);
            }
            // None of the refused actions created the tagged database on the server.
            Assert.Null(Db("SELECT datname FROM pg_database WHERE datname = @p0", database));
            Assert.Equal(404, (await Console("GET", "api/v1/admin/solutions/none" + _tag)).Status);
            // The same route called without the console token and loopback set-up is refused with
            // 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await _host.SendAsync(HttpMethod.Get, "api/v1/admin/solutions")).StatusCode);
        }

        [Fact]
        public async Task Console_summary_account_and_settings()
        {
            var summary = JObject.Parse((await Console("GET", "api/v1/admin/summary")).Body);
            // The summary reports the processor count of the running process, which here is the
            // test process itself.
            Assert.Equal(Environment.ProcessorCount, (int)summary["processorCount"]);

            // The first post creates the root account; ValidateAccount then checks the password
            // directly in the manager.
            var first = await Console("POST", "api/v1/admin/account", form: new Dictionary<string, string> { ["account"] = "root", ["password"] = "Root_" + _tag });
            Assert.Equal(200, first.Status);
            var manager = _host.Services.GetRequiredService<IProjectManager>();
            Assert.True(manager.ValidateAccount("root", "Root_" + _tag));
            // Posting again without reset is refused with 409, since the account exists.
            Assert.Equal(409, (await Console("POST", "api/v1/admin/account", form: new Dictionary<string, string> { ["account"] = "root", ["password"] = "x" })).Status);
            // A reset with a wrong original password is refused with 409 as well;
            // "orignalPassword" is the field name the route reads.
            Assert.Equal(409, (await Console("POST", "api/v1/admin/account", form: new Dictionary<string, string> { ["account"] = "root", ["password"] = "x", ["reset"] = "true", ["orignalPassword"] = "bad" })).Status);
            // A reset with the correct original password replaces the password.
            Assert.Equal(200, (await Console("POST", "api/v1/admin/account", form: new Dictionary<string, string> { ["account"] = "root", ["password"] = "Root2_" + _tag, ["reset"] = "true", ["orignalPassword"] = "Root_" + _tag })).Status);
            Assert.True(manager.ValidateAccount("root", "Root2_" + _tag));
            // A form with no password is refused with 400.
            Assert.Equal(400, (await Console("POST", "api/v1/admin/account", form: new Dictionary<string, string> { ["account"] = "root" })).Status);

            Assert.False((bool)JObject.Parse((await Console("GET", "api/v1/admin/settings/onlineoffice")).Body)["active"]);
            // Kept in the config folder beside the program's (the program reads it back at its start).
            Assert.Equal(200, (await Console("POST", "api/v1/admin/settings/onlineoffice", new { active = true, serverAddress = "http://127.0.0.1:9/office" + _tag })).Status);
            // The path is relative to the current directory of the test process.
            Assert.Contains("office" + _tag, File.ReadAllText(Path.Combine("..", "config", "onlineoffice.json")));
        }

        [Fact]
        public async Task Console_backups_settings_manual_backup_restore_and_log()
        {
            // The host's solution: a setting whose schedule starts in 2100, a manual PostgreSQL backup
            // (the job supports SQL Server only and logs an error) and a restore (a no-op for PostgreSQL).
            var solution = SolutionHost.Solution;
            // Path.GetTempPath() is used as the target folder, so the path given to the setting
            // exists.
            var setting = new { path = Path.GetTempPath(), state = true, startTime = new DateTime(2100, 1, 1), interval = 24, keepTime = 7 };
            Assert.Equal(200, (await Console("POST", $"api/v1/admin/backups/{solution}", setting)).Status);
            // The saved setting is stored as JSON text in the value column.
            Assert.Contains("\"keepTime\":7", (string)Db("SELECT value FROM tb_sys_setting WHERE id = @p0", (int)SystemSetting.BackUp));
            Assert.Equal(24, (int)JObject.Parse((await Console("GET", $"api/v1/admin/backups/{solution}")).Body)["interval"]);
            // A zero interval and keep time are refused with 400.
            Assert.Equal(400, (await Console("POST", $"api/v1/admin/backups/{solution}", new { interval = 0, keepTime = 0 })).Status);

            // Counts the backup log rows whose text equals the given message; the messages are
            // looked up through the localizer so the expected text matches what the job writes in
            // the current culture.
            string Count(string operation) => Db("SELECT count(*) FROM tb_sys_log WHERE ref_type = @p0 AND log_what = @p1", (int)SystemSetting.BackUp, operation).ToString();
            using var scope = _host.Services.CreateScope();
            var localizer = scope.ServiceProvider.GetRequiredService<IStringLocalizer>();
            string backupError = localizer.GetRawString(Renvevio.Logging.LoggingEvents.BackupError), restored = localizer.GetRawString(Renvevio.Logging.LoggingEvents.RestoreSuccess);
            var errors = Count(backupError);
            // The manual backup answers 200 at once and runs in the background, so the new error
            // row is waited for with Poll.
            Assert.Equal(200, (await Console("POST", $"api/v1/admin/backups/{solution}/manualbackup")).Status);
            Assert.NotEqual(errors, await Poll(() => Count(backupError), c => c != errors));

            // A backup file that does not exist is refused with 409 before any restore starts.
            Assert.Equal(409, (await Console("POST", $"api/v1/admin/backups/{solution}/manualrestore", new { path = "/nonexistent/" + _tag + ".bak" })).Status);
            var file = Path.Combine(Path.GetTempPath(), $"users_{_tag}.bak");
            // A small file is enough, since the restore only needs a file that exists at the given
            // path.
            File.WriteAllText(file, "backup");
            try
            {
                var restores = Count(restored);
                Assert.Equal(200, (await Console("POST", $"api/v1/admin/backups/{solution}/manualrestore", new { path = file })).Status);
                // As with the backup, the restore's success row appears later and is polled for.
                Assert.NotEqual(restores, await Poll(() => Count(restored), c => c != restores));
            }
            finally
            {
                // The temporary backup file is deleted even when an assertion fails.
                File.Delete(file);
            }

            var log = await Console("GET", $"api/v1/admin/backups/{solution}/log");
            // The log route returns the backup error written above.
            Assert.Contains(backupError, log.Body);
            // An unknown solution id gives 404.
            Assert.Equal(404, (await Console("GET", $"api/v1/admin/backups/none{_tag}")).Status);
        }

        [Fact]
        public async Task System_and_work_settings()
        {
            // An active policy refuses a short password; the policy is left inactive as the seeding has it.
            var strategy = new Renvevio.Options.AccountStrategy { Active = true };
            // Only RequiredLength is raised; the other policy values keep their defaults.
            strategy.Password.RequiredLength = 9;
            await _host.CallAsync(HttpMethod.Put, "api/v1/systemsettings/accountsecurity", strategy);
            // With the policy active, the verification returns a non-empty list for the
            // three-letter password.
            Assert.NotEmpty(await _host.CallAsync(HttpMethod.Post, "api/v1/systemsettings/verifysecurity", new { password = "abc" }, designer: false));
            strategy.Active = false;
            await _host.CallAsync(HttpMethod.Put, "api/v1/systemsettings/accountsecurity", strategy);
            // The policy is stored in binary form in bin_value, which must be non-empty.
            Assert.True(Convert.ToInt32(Db("SELECT length(bin_value) FROM tb_sys_setting WHERE id = @p0", (int)SystemSetting.AccountSecurity)) > 0);
            // The stored length of 9 is kept while the policy is inactive.
            Assert.Equal(9, (int)(await _host.CallAsync(HttpMethod.Get, "api/v1/systemsettings/accountsecurity", designer: false))["password"]["length"]);
            // Once inactive, the same password gets no complaints.
            Assert.Empty(await _host.CallAsync(HttpMethod.Post, "api/v1/systemsettings/verifysecurity", new { password = "abc" }, designer: false));
            // The token route answers plain text, which must be non-empty.
            Assert.NotEmpty(await Expect(200, HttpMethod.Get, "api/v1/systemsettings/token?id=map", designer: false));

            // Before any save, and after "default", the work name and the banner are the built-in ones
            // (the banner's file of the web root set aside, the blank image of the resources).
            Db("DELETE FROM tb_sys_smallfile WHERE base_type = 1");
            // The web root's default banner file is moved aside, so the route has to fall back to
            // the blank image of the resources.
            var banner = Path.Combine(_host.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().WebRootPath, "images", "default", "image2.png");
            File.Move(banner, banner + ".aside");
            try
            {
                // With no saved row, the name is the built-in default.
                Assert.Equal("工作台", (string)(await _host.CallAsync(HttpMethod.Get, "api/v1/worksettings", designer: false))["name"]);
                Assert.StartsWith("data: image/png; base64,iVBOR", await Expect(200, HttpMethod.Get, "api/v1/worksettings/images", designer: false));
                // Posting to default stores the defaults; the name stays the built-in one and a
                // PNG row is written.
                await _host.CallAsync(HttpMethod.Post, "api/v1/worksettings/default");
                Assert.Equal("工作台", (string)(await _host.CallAsync(HttpMethod.Get, "api/v1/worksettings", designer: false))["name"]);
                // The stored PNG content, in base64, starts with the usual PNG header text.
                Assert.StartsWith("iVBOR", Convert.ToBase64String((byte[])Db("SELECT file_content FROM tb_sys_smallfile WHERE base_type = 1 AND file_type = 'image/png'")));
            }
            finally
            {
                // The banner is moved back even when an assertion fails, so the web root is left
                // as it was found.
                File.Move(banner + ".aside", banner);
            }
            // The name is passed in the query string; it is stored as the file_name of a work row.
            await _host.CallAsync(HttpMethod.Put, "api/v1/worksettings?value=Work" + _tag);
            Assert.Equal(1L, Db("SELECT count(*) FROM tb_sys_smallfile WHERE base_type = 1 AND file_name = @p0", "Work" + _tag));
            Assert.Equal("Work" + _tag, (string)(await _host.CallAsync(HttpMethod.Get, "api/v1/worksettings", designer: false))["name"]);
            // After a save the images route still returns a data URL of some image type.
            Assert.StartsWith("data: image/", await Expect(200, HttpMethod.Get, "api/v1/worksettings/images", designer: false));
        }

        [Fact]
        public async Task Routes_redirect_to_pages_of_the_web_root()
        {
            // A request to the root redirects to index.html and keeps the query string.
            var root = await _host.Client.GetAsync("?a=1");
            Assert.Equal(HttpStatusCode.Redirect, root.StatusCode);
            Assert.Equal("/index.html?a=1", root.Headers.Location.ToString());
            foreach (var page in new[] { "designer", "app", "admin" })
            {
                // Each page name redirects to its own index.html under a folder of that name.
                Assert.Equal(page + "/index.html", (await _host.Client.GetAsync(page)).Headers.Location.ToString());
            }
            // Static files of the web root are served directly with their image content type.
            var image = await _host.Client.GetAsync("images/default/image0.png");
            Assert.Equal(HttpStatusCode.OK, image.StatusCode);
            Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
        }
    }
}
