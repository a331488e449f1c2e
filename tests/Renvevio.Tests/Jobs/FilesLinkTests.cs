/*
 * Integration tests that drive the solution's HTTP API through the shared SolutionHost fixture and
 * then check the effect straight in PostgreSQL with _host.Scalar. The link-server test builds a
 * second database beside the solution's database with its own Npgsql connection (Execute). It then
 * registers foreign servers on it, browses catalogs, objects and column types, and registers one
 * table. The stored-procedure tests create procedures in SQL, then save, invoke, reorder, disable
 * and delete them, under the designer lock that a credential grants. The API-server tests start a
 * local HttpListener (ItemsServer) whose answers depend on the path and on two static counters.
 * CollectAsync then starts a collection and polls the call's table until the expected rows appear.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Npgsql;
using Renvevio.Tests.Web;
using Xunit;

namespace Renvevio.Tests.Jobs
{
    /// <summary>
    /// Link servers (postgres_fdw to a second local database), stored procedures and API servers
    /// with their calls, each through the program over HTTP.
    /// </summary>
    [Collection(nameof(SolutionHost))]
    public class FilesLinkTests
    {
        /// <summary>
        /// Shared collection fixture; database rows and Quartz state written by one test stay
        /// visible to the later tests of the collection.
        /// </summary>
        private readonly SolutionHost _host;

        public FilesLinkTests(SolutionHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Runs one statement on any named database, not only the solution's, so the link database
        /// can be dropped and created from the "postgres" database; pooling is off, so disposing
        /// the connection closes its session instead of keeping it in a pool.
        /// </summary>
        internal static void Execute(string database, string sql)
        {
            using var connection = new NpgsqlConnection($"Host={Pg("HOST", "127.0.0.1")};Port={Pg("PORT", "5432")};Database={database};Username={Pg("USER", "postgres")};Password={Pg("PASSWORD", "postgres")};Pooling=false");
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads RENVEVIO_TEST_PG_&lt;name&gt;, or the fallback when the variable is unset;
        /// Pg("PORT", "5432") gives "5432" unless RENVEVIO_TEST_PG_PORT is set.
        /// </summary>
        private static string Pg(string name, string fallback) => Environment.GetEnvironmentVariable("RENVEVIO_TEST_PG_" + name) ?? fallback;

        /// <summary>
        /// Body for a link server that points back at the same PostgreSQL host and at the "_link"
        /// database; type defaults to 30, and the test posts 19 to get a refusal. int.Parse throws
        /// if the port variable is not a number.
        /// </summary>
        private static object Link(string name, string native, int type = 30) => new
        {
            name, nativeName = native, type, server = Pg("HOST", "127.0.0.1"), port = int.Parse(Pg("PORT", "5432")),
            database = SolutionHost.Database + "_link", loginName = Pg("USER", "postgres"), loginPassword = Pg("PASSWORD", "postgres")
        };

        /// <summary>
        /// Same connection fields as a query string for the catalog reads; only the password is
        /// URI-escaped. Being static readonly, it is computed once per process, so later changes to
        /// the variables are not seen.
        /// </summary>
        private static readonly string LinkQuery = $"type=30&server={Pg("HOST", "127.0.0.1")}&port={Pg("PORT", "5432")}&loginName={Pg("USER", "postgres")}&loginPassword={Uri.EscapeDataString(Pg("PASSWORD", "postgres"))}";

        [Fact]
        public async Task LinkServerReadsTheSecondDatabasesTablesAndColumns()
        {
            var linkDb = SolutionHost.Database + "_link";
            // WITH (FORCE) ends any session still open on the database, so a leftover database
            // from an earlier run can always be dropped; PostgreSQL cannot drop the database a
            // session is connected to, hence "postgres".
            Execute("postgres", $"DROP DATABASE IF EXISTS \"{linkDb}\" WITH (FORCE)");
            Execute("postgres", $"CREATE DATABASE \"{linkDb}\"");
            // Rows chosen for later checks: prices 2.5 + 7 = 9.5, and note and amount are declared
            // without length or precision to test the bare type names.
            Execute(linkDb, "CREATE TABLE lnk_item(id int PRIMARY KEY, title varchar(20), price numeric(10,2), note varchar, amount numeric); INSERT INTO lnk_item VALUES (1, 'pen', 2.5, 'blue', 1.25), (2, 'ink', 7, 'black', 2)");
            // Link servers appear as rows of pg_foreign_server in the solution database, which
            // needs the postgres_fdw extension there.
            _host.Scalar("CREATE EXTENSION IF NOT EXISTS postgres_fdw");

            var a = await _host.CallAsync(HttpMethod.Post, "api/v1/linkservers", Link("Files link A", "files_lnk_a"), expect: 201);
            var c = await _host.CallAsync(HttpMethod.Post, "api/v1/linkservers", Link("Files link C", "files_lnk_c"), expect: 201);
            // Same display name as A with a new native name: refused with 409, so files_lnk_x
            // never becomes a foreign server.
            await _host.CallAsync(HttpMethod.Post, "api/v1/linkservers", Link("Files link A", "files_lnk_x"), expect: 409);
            // A new name and native name but type 19 instead of 30 is refused too.
            await _host.CallAsync(HttpMethod.Post, "api/v1/linkservers", Link("Files link S", "files_lnk_s", 19), expect: 409);
            int id = a.Value<int>("id"), cid = c.Value<int>("id");
            var list = await _host.CallAsync(HttpMethod.Get, "api/v1/linkservers");
            Assert.Contains(list, e => e.Value<string>("name") == "Files link C");
            // sorted by native name, ascending as asked
            var sorted = await _host.CallAsync(HttpMethod.Get, "api/v1/linkservers?sort=NativeName&filter=files_lnk_");
            // The filter may match other servers left by earlier runs, so only A and C are kept;
            // their order follows the native names files_lnk_a < files_lnk_c.
            Assert.Equal(new[] { "Files link A", "Files link C" }, sorted.Select(e => e.Value<string>("name")).Where(e => e == "Files link A" || e == "Files link C"));
            // Each accepted native name becomes a foreign server name; the refused files_lnk_x and
            // files_lnk_s are absent.
            Assert.Equal("files_lnk_a,files_lnk_c", _host.Scalar("SELECT string_agg(srvname, ',' ORDER BY srvname) FROM pg_foreign_server WHERE srvname LIKE 'files_lnk_%'"));

            // Checks server A's connection with the stored settings; CallAsync's default
            // expectation applies.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/linkservers/{id}/connection", Link("Files link A", "files_lnk_a"));
            // For a stored server the catalogs are the schemas of its database, so "public" is
            // listed.
            var catalogs = await _host.CallAsync(HttpMethod.Get, $"api/v1/linkservers/{id}/catalogs?name=a&nativeName=files_lnk_a&{LinkQuery}");
            Assert.Contains(catalogs, e => e.Value<string>() == "public");
            // A server not yet stored (id 0): the databases of the connection given.
            var databases = await _host.CallAsync(HttpMethod.Get, $"api/v1/linkservers/0/catalogs?name=a&nativeName=files_lnk_n&{LinkQuery}");
            Assert.Contains(databases, e => e.Value<string>() == linkDb);
            // The list holds the link database but not the "postgres" maintenance database.
            Assert.DoesNotContain(databases, e => e.Value<string>() == "postgres");
            var objects = await _host.CallAsync(HttpMethod.Get, $"api/v1/linkservers/{id}/objects");
            Assert.Contains(objects, e => e.Value<string>("name") == "lnk_item" && e.Value<string>("schema") == "public");
            // Object id 0 means not yet registered: the table is named by tableName and schema,
            // and the answer lists its columns.
            var preview = await _host.CallAsync(HttpMethod.Get, $"api/v1/linkservers/{id}/objects/0?tableName=lnk_item&schema=public");
            // ToDictionary throws on a repeated column name, so each column name must appear once.
            var columns = preview["columns"].ToDictionary(e => e.Value<string>("columnName"), e => e.Value<string>("dataType"));
            Assert.Equal("numeric(10,2)", columns["price"]);
            Assert.Equal("character varying(20)", columns["title"]);
            // Without a length or precision the type is written bare.
            Assert.Equal("character varying", columns["note"]);
            Assert.Equal("numeric", columns["amount"]);

            foreach (var column in preview["columns"])
            {
                // Marks every column as chosen, so the registration covers all five columns and
                // the checks on price, note and amount can read them.
                column["state"] = true;
            }
            var registered = await _host.CallAsync(HttpMethod.Post, $"api/v1/linkservers/{id}/objects/0/registration",
                new JObject { ["name"] = "lnk_item", ["nativeName"] = "Files linked items", ["schema"] = "public", ["columns"] = preview["columns"] }, expect: 201);
            // The registration's id keys the row holding the name of the local table created for
            // it.
            var table = (string)_host.Scalar("SELECT data_table FROM tb_sys_link_server_registration WHERE id = @p0", registered.Value<int>("id"));
            // The table reads the linked rows live: 2.5 + 7 = 9.5.
            Assert.Equal(9.5m, _host.Scalar($"SELECT sum(price) FROM {table}"));
            // Ordered by id: row 1 gives "blue:1.25", row 2 gives "black:2"; the bare numeric
            // keeps 2 without a scale.
            Assert.Equal("blue:1.25,black:2", _host.Scalar($"SELECT string_agg(note || ':' || amount, ',' ORDER BY id) FROM {table}"));
            // A server that still has a registered object cannot be deleted.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/linkservers/{id}", expect: 409);
            var objectId = registered.Value<int>("id");
            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/linkservers/{id}/objects/{objectId}");
            // Reading the stored object marks every column as chosen, as registered.
            Assert.True(read["columns"].All(e => e.Value<bool>("state")));
            read["nativeName"] = "Files linked items 2";
            await _host.CallAsync(HttpMethod.Put, $"api/v1/linkservers/{id}/objects/{objectId}/registration", read);
            // Renaming the registration renames the template table found through the sheetId of
            // the registration.
            Assert.Equal("Files linked items 2", _host.Scalar("SELECT native_name FROM tb_sys_template_table WHERE id = @p0", registered.Value<int>("sheetId")));
            // Updating the registration keeps both linked rows readable.
            Assert.Equal(2L, _host.Scalar($"SELECT count(*) FROM {table}"));
            // PostgreSQL's link servers read live; collecting into a table is not supported.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/linkservers/{id}/objects/{objectId}/collection", expect: 409);
            // The collection settings can be read even though they cannot be stored; collect
            // starts out false.
            var collection = await _host.CallAsync(HttpMethod.Get, $"api/v1/linkservers/{id}/objects/{objectId}/collection");
            Assert.False(collection.Value<bool>("collect"));
            collection["collect"] = true;
            collection["schedule"] = "0 0 1 * * ?";
            // Turning collection on with a schedule is refused just like collecting now.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/linkservers/{id}/objects/{objectId}/collection", collection, expect: 409);
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/linkservers/{id}/objects/{objectId}/registration", expect: 204);
            // The table name was used unquoted in SQL, so PostgreSQL folded it to lower case;
            // lower(@p0) matches that stored name.
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM information_schema.tables WHERE table_name = lower(@p0)", table));

            // Renames server C while keeping its native name files_lnk_c.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/linkservers/{cid}", Link("Files link C2", "files_lnk_c"), expect: 204);
            Assert.Equal("Files link C2", _host.Scalar("SELECT link_server_name FROM tb_sys_link_server WHERE id = @p0", cid));
            // Saved again under its own name, with no id in the body: the server is no conflict of itself.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/linkservers/{cid}", Link("Files link C2", "files_lnk_c"), expect: 204);
            // The two updates left one foreign server files_lnk_c, not a copy.
            Assert.Equal(1L, _host.Scalar("SELECT count(*) FROM pg_foreign_server WHERE srvname = 'files_lnk_c'"));
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/linkservers/{cid}", expect: 204);
            // Deleting the server also drops its foreign server.
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM pg_foreign_server WHERE srvname = 'files_lnk_c'"));
            // The second delete finds nothing and answers 404.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/linkservers/{cid}", expect: 404);
        }

        [Fact]
        public async Task StoredProcedureIsSavedAndCalledWithItsParameters()
        {
            // Made directly in SQL; the API only saves and calls procedures that already exist in
            // the database.
            _host.Scalar("CREATE TABLE files_sp_note(name varchar(20), qty int)");
            _host.Scalar("CREATE PROCEDURE files_sp_note_add(p_name varchar, p_qty int) AS $$ INSERT INTO files_sp_note VALUES (p_name, p_qty) $$ LANGUAGE sql");
            _host.Scalar("CREATE PROCEDURE files_sp_proc(p_a int) AS $$ SELECT p_a $$ LANGUAGE sql");
            // The filter "files" matches both procedures created above.
            var listed = await _host.CallAsync(HttpMethod.Get, "api/v1/storedprocedures?filter=files");
            Assert.Contains(listed, e => e.Value<string>("name") == "files_sp_proc");
            Assert.Contains(listed, e => e.Value<string>("name") == "files_sp_note_add");

            // Saving needs the template's lock (credential) of the designer.
            await _host.CallAsync(HttpMethod.Post, "api/v1/credentials", new { type = "Template", target = 0 });
            // Body for files_sp_note_add whose expressions derive from qty: qty "3" gives p_name
            // "pen3" and p_qty "3". The default id 0 is used for creation, and the real id for
            // updates.
            object Procedure(string name, string qty, int id = 0) => new
            {
                id, owner = 0, name, alias = "Files note", state = true,
                storedProcedureParams = new[] { new { name = "p_name", type = "character varying", rawExpression = "pen" + qty }, new { name = "p_qty", type = "integer", rawExpression = qty } }
            };
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/storedprocedures", Procedure("files_sp_note_add", "3"), expect: 201);
            // A second procedure with no parameters; it must survive the deletion of the first
            // one.
            var other = await _host.CallAsync(HttpMethod.Post, "api/v1/storedprocedures", new { owner = 0, name = "files_sp_proc", alias = "Files proc", state = true }, expect: 201);
            // The same name under the same owner is a conflict.
            await _host.CallAsync(HttpMethod.Post, "api/v1/storedprocedures", new { owner = 0, name = "files_sp_proc", alias = "Files proc", state = true }, expect: 409);
            // An empty name is refused as a bad request.
            await _host.CallAsync(HttpMethod.Post, "api/v1/storedprocedures", new { owner = 0, name = "", alias = "Files proc", state = true }, expect: 400);
            var id = created.Value<int>("id");
            // Parameters are stored in the order sent, numbered by sort_order, each with its raw
            // expression.
            Assert.Equal("p_name:pen3,p_qty:3", _host.Scalar("SELECT string_agg(param_name || ':' || expression, ',' ORDER BY sort_order) FROM tb_sys_stored_procedure_param WHERE owner_id = @p0", id));

            // Each invoke inserts one row from the stored expressions: this one gives ("pen3", 3).
            await _host.CallAsync(HttpMethod.Post, $"api/v1/storedprocedures/{id}/invoke", new { });
            await _host.CallAsync(HttpMethod.Put, $"api/v1/storedprocedures/{id}", Procedure("files_sp_note_add", "4", id), expect: 204);
            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/storedprocedures/{id}");
            // Index 1 is p_qty, whose expression the update changed from "3" to "4".
            Assert.Equal("4", read["storedProcedureParams"][1].Value<string>("rawExpression"));
            await _host.CallAsync(HttpMethod.Post, $"api/v1/storedprocedures/{id}/invoke", new { });
            // Two invokes, one before and one after the update, give two rows, ordered by qty.
            Assert.Equal("pen3:3,pen4:4", _host.Scalar("SELECT string_agg(name || ':' || qty, ',' ORDER BY qty) FROM files_sp_note"));

            // Moves the procedure to position 1 through the seq action.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/storedprocedures/{id}/seq", new { seq = 1 }, expect: 204);
            Assert.Equal(1, _host.Scalar("SELECT seq FROM tb_sys_stored_procedure WHERE id = @p0", id));
            // A JSON Patch document that replaces seq with 0 is applied through PATCH and sets the
            // same column.
            var patch = new StringContent("[{\"op\":\"replace\",\"path\":\"/seq\",\"value\":0}]", Encoding.UTF8, "application/json-patch+json");
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/storedprocedures/{id}", patch, expect: 204);
            Assert.Equal(0, _host.Scalar("SELECT seq FROM tb_sys_stored_procedure WHERE id = @p0", id));

            // state=0 switches the procedure off.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/storedprocedures/{id}/state?state=0");
            // Invoking a switched-off procedure is a conflict.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/storedprocedures/{id}/invoke", new { }, expect: 409);
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/storedprocedures/{id}", expect: 204);
            // Deleting the procedure also deletes its parameters.
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_stored_procedure_param WHERE owner_id = @p0", id));
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/storedprocedures/{id}", expect: 404);
            // The other procedure saved under owner 0 is untouched.
            Assert.Equal(1L, _host.Scalar("SELECT count(*) FROM tb_sys_stored_procedure WHERE id = @p0", other.Value<int>("id")));

            // A template action's step calls the procedure with the values of the form's record.
            var d = await WorkflowTests.DesignAsync(_host);
            // The record is started with "pen7", which the step reads back through the
            // [sheet].[title] expression.
            var (_, _, record) = await WorkflowTests.StartAsync(_host, d, "pen7");
            // Step type 3 names the procedure; p_name takes the record's title field of the
            // designed sheet, and p_qty the fixed value 7.
            var step = new { type = 3, actionName = "files_sp_note_add", parameters = new[] { new { name = "p_name", type = "character varying", rawExpression = $"[{d.SheetName}].[title]" }, new { name = "p_qty", type = "integer", rawExpression = "7" } } };
            var action = await _host.CallAsync(HttpMethod.Post, "api/v1/templateactions", new { owner = d.TemplateId, name = "note", alias = "Note", state = true, position = 1, nodes = new[] { step } }, expect: 201);
            // Invoked as a user rather than as the designer, for the given template and record.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/templateactions/{action.Value<int>("id")}/invoke?uid={_host.AdminId}&templateId={d.TemplateId}&records={record}", new { }, designer: false);
            // The row ("pen7", 7) shows that the field expression was resolved from the record.
            Assert.Equal(1L, _host.Scalar("SELECT count(*) FROM files_sp_note WHERE name = 'pen7' AND qty = 7"));
        }

        [Fact]
        public async Task StoredProcedureIsChangedOnlyUnderItsStoredTemplate()
        {
            // Takes the lock of template 0 so the first procedure can be saved there.
            await _host.CallAsync(HttpMethod.Post, "api/v1/credentials", new { type = "Template", target = 0 });
            var d = await WorkflowTests.DesignAsync(_host);
            await _host.CallAsync(HttpMethod.Post, "api/v1/storedprocedures", new { owner = 0, name = "files_sp_first", alias = "Files first", state = true }, expect: 201);
            // The procedure under test belongs to the designed template, not to template 0.
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/storedprocedures", new { owner = d.TemplateId, name = "files_sp_own", alias = "Files own", state = true }, expect: 201)).Value<int>("id");
            // A snapshot of template, alias, order and state, compared before and after the
            // refused changes.
            string Stored() => (string)_host.Scalar("SELECT table_id || ':' || alias_name || ':' || seq || ':' || is_active FROM tb_sys_stored_procedure WHERE id = @p0", id);
            var stored = Stored();

            // Sent under another template than its own, the procedure is not found.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/storedprocedures/{id}", new { id, owner = 0, name = "files_sp_own", alias = "Files moved", state = true }, expect: 404);
            // Without the lock of its template, a patch is refused.
            var key = (await _host.CallAsync(HttpMethod.Post, "api/v1/credentials", new { type = "Template", target = d.TemplateId })).Value<string>();
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/credentials/{key}");
            var patch = new StringContent("[{\"op\":\"replace\",\"path\":\"/seq\",\"value\":1}]", Encoding.UTF8, "application/json-patch+json");
            // A patch without the template's lock is a conflict.
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/storedprocedures/{id}", patch, expect: 409);
            await _host.CallAsync(HttpMethod.Put, $"api/v1/storedprocedures/{id}/state?state=0", expect: 409);
            // The same change sent as a non-designer is refused as unauthorized before the lock
            // matters.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/storedprocedures/{id}/state?state=0", designer: false, expect: 401);
            // None of the refused requests changed the stored row.
            Assert.Equal(stored, Stored());

            // A new order is given among the procedures of its own template.
            await _host.CallAsync(HttpMethod.Post, "api/v1/credentials", new { type = "Template", target = d.TemplateId });
            var next = (await _host.CallAsync(HttpMethod.Post, "api/v1/storedprocedures", new { owner = d.TemplateId, name = "files_sp_next", alias = "Files next", state = true }, expect: 201)).Value<int>("id");
            // Moving the new procedure to position 0 shifts the earlier procedure of the same
            // template to 1; Scalar's value is converted because its boxed type is not relied on.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/storedprocedures/{next}/seq", new { seq = 0 }, expect: 204);
            Assert.Equal(1, Convert.ToInt32(_host.Scalar("SELECT seq FROM tb_sys_stored_procedure WHERE id = @p0", id)));
        }

        [Fact]
        public async Task StoredProcedureParamsAreReadFromTheDatabase()
        {
            // A function rather than a procedure; its parameter names and types are read from the
            // database catalog.
            _host.Scalar("CREATE FUNCTION files_spp_fn(p_code varchar, p_count integer) RETURNS int AS $$ SELECT p_count $$ LANGUAGE sql");
            var parameters = await _host.CallAsync(HttpMethod.Get, "api/v1/storedprocedureparams?name=files_spp_fn");
            // Parameter order follows the declaration, and varchar is reported as "character
            // varying".
            Assert.Equal(new[] { "p_code:character varying", "p_count:integer" }, parameters.Select(e => e.Value<string>("name") + ":" + e.Value<string>("type")));
            // Without a name the list is empty, not an error.
            Assert.Empty(await _host.CallAsync(HttpMethod.Get, "api/v1/storedprocedureparams"));
        }

        /// <summary>
        /// Per-process counters shared by every listener. _tokens makes each /token answer
        /// distinct, so the token test's "files-token-1" holds only if that is the first /token
        /// request counted. _onces makes the first /once answer "A" and each later one a value with
        /// a NUL. Both are increased with Interlocked because requests are handled on thread-pool
        /// threads.
        /// </summary>
        private static int _tokens, _onces;

        /// <summary>
        /// An HTTP server on a free 127.0.0.1 port: /items answers the page asked for and the
        /// X-Token header it got, /token a new token each time.
        /// </summary>
        private static HttpListener ItemsServer(out string url)
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so the
            // HttpListener can take that port.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with "/", and each path is appended to this url.
            url = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves requests in the background until the listener is stopped; disposing the
            // listener at the end of a test ends the loop.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once the listener is closed, which returns from the
                    // loop.
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    // Without a page query value, /items answers page "0", so its codes are A0 and
                    // B0.
                    var page = context.Request.QueryString["page"] ?? "0";
                    // /items echoes the page and the X-Token header with two items (page 7 gives
                    // A7 qty 3 and B7 qty 5). /token nests a new token under data.access_token,
                    // and /empty is an empty list. Any other path yields null and a 404.
                    var body = context.Request.Url.AbsolutePath switch
                    {
                        "/items" => new JObject { ["page"] = page, ["token"] = context.Request.Headers["X-Token"], ["items"] = new JArray(new JObject { ["code"] = "A" + page, ["qty"] = 3 }, new JObject { ["code"] = "B" + page, ["qty"] = 5 }) }.ToString(),
                        "/token" => new JObject { ["data"] = new JObject { ["access_token"] = "files-token-" + Interlocked.Increment(ref _tokens) } }.ToString(),
                        "/empty" => "[]",
                        "/once" => new JObject { ["items"] = new JArray(new JObject { ["code"] = Interlocked.Increment(ref _onces) == 1 ? "A" : "B\0" }) }.ToString(),
                        _ => null
                    };
                    context.Response.StatusCode = body == null ? 404 : 200;
                    var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    // Closing the response sends it; without this the caller would wait for the
                    // body.
                    context.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>
        /// Starts a collection of the call, then polls its table every 200 ms, up to 50 times
        /// (about 10 s), until the query result equals expected. It returns the last value so the
        /// caller's assert shows what was there. In the format string select, {0}..{n-1} are the
        /// mapped columns in mapping order and {n} is the table, all quoted. With two mappings, {2}
        /// is the table.
        /// </summary>
        private async Task<string> CollectAsync(string server, JToken call, string select, string expected)
        {
            await _host.CallAsync(HttpMethod.Post, $"api/v1/apiservers/{server}/apicalls/{call.Value<string>("id")}/collection", expect: 204);
            var table = (string)_host.Scalar("SELECT table_name FROM tb_sys_template_table WHERE id = @p0", call.Value<int>("sheetId"));
            // Each mapping's fieldId points to the template field whose column holds the mapped
            // value.
            var fields = call["mappings"].Select(e => (string)_host.Scalar("SELECT column_name FROM tb_sys_template_field WHERE id = @p0", e.Value<int>("fieldId"))).ToArray();
            string rows = null;
            for (var i = 0; i < 50 && rows != expected; i++)
            {
                await Task.Delay(200);
                // Quoted names keep their case; a result that is not a string reads as null and
                // polling goes on.
                rows = _host.Scalar(string.Format(select, fields.Select(e => $"\"{e}\"").Append($"\"{table}\"").ToArray())) as string;
            }
            return rows;
        }

        [Fact]
        public async Task ApiServerTokenIsFetchedOnceAndSentWithTheCall()
        {
            // Disposing the listener stops it when the test ends.
            using var listener = ItemsServer(out var url);
            // useToken makes the server fetch a token from /token first, take it from the JSON
            // path $.data.access_token and keep it for 3600.
            var server = await _host.CallAsync(HttpMethod.Post, "api/v1/apiservers", new
            {
                name = "Files api token", useToken = true,
                apiToken = new { name = "Files token", type = 1, method = "GET", requestUri = url + "token", tokenPath = "$.data.access_token", expiresIn = 3600, parameters = new object[0], mappings = new object[0] }
            }, expect: 201);
            var id = server.Value<string>("id");
            var call = await _host.CallAsync(HttpMethod.Post, $"api/v1/apiservers/{id}/apicalls", new
            {
                name = "Files token items", method = "GET", requestUri = url + "items", collectionType = 1,
                parameters = new[] { new { name = "token", keyName = "X-Token", type = 3, location = 2, state = true } },
                mappings = new[] { new { name = "Token", location = "$.token", type = 8 }, new { name = "Code", location = "$.items[].code", type = 8 } }
            }, expect: 201);

            // Each item becomes a row that carries the echoed token; no page is sent, so the codes
            // are A0 and B0.
            Assert.Equal("files-token-1:A0,files-token-1:B0", await CollectAsync(id, call, "SELECT string_agg({0} || ':' || {1}, ',' ORDER BY {1}) FROM {2}", "files-token-1:A0,files-token-1:B0"));
            // The fetched token is stored as the variable "token" of the server's binding
            // environment.
            Assert.Equal("files-token-1", _host.Scalar("SELECT v.value FROM tb_sys_binding_var v JOIN tb_sys_api_server s ON s.binding_envid = v.owner WHERE s.id = @p0 AND v.name = 'token'", long.Parse(id)));
            // CollectionType 1 appends; the stored token is sent again until it expires.
            Assert.Equal("4:1", await CollectAsync(id, call, "SELECT count(*) || ':' || count(DISTINCT {0}) FROM {2}", "4:1"));
        }

        [Fact]
        public async Task ApiCallThatReplacesKeepsItsTableWhenTheLoadFails()
        {
            using var listener = ItemsServer(out var url);
            // No useToken here, so /token is not needed for the call.
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/apiservers", new { name = "Files api replace", apiToken = new { name = "Files replace token", type = 1, method = "GET", requestUri = url + "token", parameters = new object[0], mappings = new object[0] } }, expect: 201)).Value<string>("id");
            var call = await _host.CallAsync(HttpMethod.Post, $"api/v1/apiservers/{id}/apicalls", new
            {
                name = "Files replace items", method = "GET", requestUri = url + "once", collectionType = 0, parameters = new object[0],
                mappings = new[] { new { name = "Code", location = "$.items[].code", type = 8 } }
            }, expect: 201);
            // collectionType 0 replaces the table's rows; the first /once answer gives one row
            // "A".
            Assert.Equal("A", await CollectAsync(id, call, "SELECT string_agg({0}, ',') FROM {1}", "A"));

            // The second answer holds a NUL, which PostgreSQL refuses: the load fails after the
            // truncation, and the table keeps the rows of the first run.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/apiservers/{id}/apicalls/{call.Value<string>("id")}/collection", expect: 204);
            // Waits until the call's job no longer appears in Quartz's job table, taken here as
            // the end of the second run.
            for (var i = 0; i < 50 && (long)_host.Scalar("SELECT count(*) FROM tb_sys_qrtz_job_details WHERE job_name = @p0", call.Value<string>("id")) > 0; i++)
                await Task.Delay(200);
            // The failed second load left the one row of the first run in place.
            Assert.Equal(1L, _host.Scalar($"SELECT count(*) FROM \"{_host.Scalar("SELECT table_name FROM tb_sys_template_table WHERE id = @p0", call.Value<int>("sheetId"))}\""));
        }

        [Fact]
        public async Task ApiServerCallsAnHttpServerAndMapsTheAnswerBack()
        {
            using var listener = ItemsServer(out var url);
            // Servers that differ only by name, each with a token request to /token.
            object Server(string name) => new { name, apiToken = new { name = name + " token", type = 1, method = "GET", requestUri = url + "token", parameters = new object[0], mappings = new object[0] } };
            var server = await _host.CallAsync(HttpMethod.Post, "api/v1/apiservers", Server("Files api A"), expect: 201);
            var other = await _host.CallAsync(HttpMethod.Post, "api/v1/apiservers", Server("Files api B"), expect: 201);
            // A second server with an existing name is a conflict.
            await _host.CallAsync(HttpMethod.Post, "api/v1/apiservers", Server("Files api A"), expect: 409);
            var id = server.Value<string>("id");
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/apiservers"), e => e.Value<string>("name") == "Files api B");
            // The stored token request comes back with the server.
            Assert.Equal(url + "token", (await _host.CallAsync(HttpMethod.Get, $"api/v1/apiservers/{id}"))["apiToken"].Value<string>("requestUri"));

            var call = new JObject
            {
                ["name"] = "Files items", ["method"] = "GET", ["requestUri"] = url + "items", ["collectionType"] = 0,
                ["parameters"] = JArray.FromObject(new[] { new { name = "page", keyName = "page", type = 1, location = 3, state = true, defaultValue = "7" } }),
                ["mappings"] = JArray.FromObject(new[] { new { name = "Code", location = "$.items[].code", type = 8 }, new { name = "Qty", location = "$.items[].qty", type = 6 } })
            };
            // A call without mappings is refused, not a server error.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/apiservers/{id}/apicalls", new { name = "Files no mappings", method = "GET", requestUri = url + "items" }, expect: 400);
            // Call id 0 means an unsaved call: the body is sent, the answer is fetched, and its
            // JSON paths are offered as fields.
            var schema = await _host.CallAsync(HttpMethod.Post, $"api/v1/apiservers/{id}/apicalls/0/schema", call);
            Assert.Contains(schema.SelectTokens("$..path"), e => e.Value<string>() == "$.items[].code");
            // An answer that is an empty list has no fields to offer, and is no server error.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/apiservers/{id}/apicalls/0/schema", new JObject { ["name"] = "Files empty", ["method"] = "GET", ["requestUri"] = url + "empty", ["parameters"] = new JArray(), ["mappings"] = new JArray() }, expect: 204);
            var created = await _host.CallAsync(HttpMethod.Post, $"api/v1/apiservers/{id}/apicalls", call, expect: 201);
            var callId = created.Value<string>("id");
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, $"api/v1/apiservers/{id}/apicalls"), e => e.Value<string>("id") == callId);

            // Collected by the solution's scheduler into the call's table, one row an item.
            Assert.Equal("A7:3,B7:5", await CollectAsync(id, created, "SELECT string_agg({0} || ':' || {1}, ',' ORDER BY {0}) FROM {2}", "A7:3,B7:5"));

            // A server that still has a call cannot be deleted.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/apiservers/{id}", expect: 409);
            created["name"] = "Files items 2";
            created["autoCollection"] = true;
            created["cronExpression"] = "0 0 5 * * ?";
            // Renaming the call and turning on automatic collection updates its table's name and
            // its Quartz trigger.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/apiservers/{id}/apicalls/{callId}", created, expect: 204);
            Assert.Equal("Files items 2", _host.Scalar("SELECT native_name FROM tb_sys_template_table WHERE id = @p0", created.Value<int>("sheetId")));
            // The trigger is named by the call id in the ApiCallJob group.
            Assert.Equal("0 0 5 * * ?", _host.Scalar("SELECT cron_expression FROM tb_sys_qrtz_cron_triggers WHERE trigger_name = @p0 AND trigger_group = 'ApiCallJob'", callId));
            // Read before the delete, which drops the table.
            var table = _host.Scalar("SELECT table_name FROM tb_sys_template_table WHERE id = @p0", created.Value<int>("sheetId"));
            // Deleting the call removes its trigger, its table and its row.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/apiservers/{id}/apicalls/{callId}", expect: 204);
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_qrtz_triggers WHERE trigger_name = @p0", callId));
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM information_schema.tables WHERE table_name = @p0", table));
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_api_call WHERE id = @p0", long.Parse(callId)));
            var edited = await _host.CallAsync(HttpMethod.Get, $"api/v1/apiservers/{other.Value<string>("id")}");
            edited["name"] = "Files api B2";
            await _host.CallAsync(HttpMethod.Put, $"api/v1/apiservers/{other.Value<string>("id")}", edited, expect: 204);
            Assert.Equal("Files api B2", _host.Scalar("SELECT name FROM tb_sys_api_server WHERE id = @p0", other.Value<long>("id")));
            // With its only call gone, the server can now be deleted.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/apiservers/{id}", expect: 204);
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_api_server WHERE id = @p0", long.Parse(id)));
            // api/v1/apicalls has no action of its own: the calls live under their server.
            Assert.Equal(HttpStatusCode.NotFound, (await _host.SendAsync(HttpMethod.Get, "api/v1/apicalls")).StatusCode);
        }
    }
}
