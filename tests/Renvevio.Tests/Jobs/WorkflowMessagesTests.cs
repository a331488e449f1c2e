/*
 * Integration tests drive the shared SolutionHost through its HTTP API, a SignalR hub and a
 * loopback SMTP server, then check the results with direct SQL against the same database. Most
 * tests first build a workflow design with WorkflowTests.DesignAsync and often start a record with
 * StartAsync. The tests then create, read, change and delete messages, warnings and template
 * e-mails, asserting status codes and stored columns at each step. Names carry the design's Stamp,
 * and lookups filter on ids or stamped names.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Newtonsoft.Json.Linq;
using Renvevio.Tests.Web;
using Xunit;

namespace Renvevio.Tests.Jobs
{
    /// <summary>
    /// Messages and warnings (group 14): the messages a workflow leaves, warnings over a form's
    /// sheet, template e-mails, and the SignalR notification hub.
    /// </summary>
    [Collection(nameof(SolutionHost))]
    public class WorkflowMessagesTests
    {
        /// <summary>
        /// One host instance is shared by every test class in the SolutionHost collection, so rows
        /// left by earlier tests can still be in the tables these tests query.
        /// </summary>
        private readonly SolutionHost _host;
        public WorkflowMessagesTests(SolutionHost host) { _host = host; }

        /// <summary>
        /// Turns a single SQL value into an int for counts, statuses, ids and seq values.
        /// Convert.ToInt32 returns 0 for a null object, so a missing row reads as 0.
        /// </summary>
        private int Count(string sql, params object[] values) => Convert.ToInt32(_host.Scalar(sql, values));

        [Fact]
        public async Task A_workflow_step_leaves_a_message_that_is_read_marked_and_deleted()
        {
            // The start activity has a message target: passing it on leaves the handler a message.
            var d = await WorkflowTests.DesignAsync(_host, messageTarget: 1);
            var (_, checkTaskId, recordId) = await WorkflowTests.StartAsync(_host, d, "message " + d.Stamp);
            // The handler here is the admin, so the message is found by the admin as receiver plus
            // the design's template id. A null result means the step left no message.
            var messageId = (string)_host.Scalar("SELECT id FROM tb_sys_message WHERE receiver = @p0 AND template_id = @p1", _host.AdminId, d.TemplateId);
            Assert.NotNull(messageId);

            // The list must contain the new message, and its detail must point back to the started
            // record and name the template by its designer name.
            var list = await _host.CallAsync(HttpMethod.Get, "api/v1/messages?pageSize=100", designer: false);
            Assert.Contains(list, e => e.Value<string>("id") == messageId);
            var message = await _host.CallAsync(HttpMethod.Get, $"api/v1/messages/{messageId}", designer: false);
            Assert.Equal(recordId, message.Value<int>("recordId"));
            Assert.Equal("wft-" + d.Stamp, message.Value<string>("templateName"));

            // Mark takes an array of ids in the body and sets status to 1, which is the value read
            // back just after.
            await _host.CallAsync(HttpMethod.Post, "api/v1/messages/mark", new[] { messageId }, designer: false);
            Assert.Equal(1, Count("SELECT status FROM tb_sys_message WHERE id = @p0", messageId));
            // Delete also takes the ids in the body. Once the row is gone, the single-message
            // route must answer 404 rather than an empty object.
            await _host.CallAsync(HttpMethod.Delete, "api/v1/messages", new[] { messageId }, designer: false, expect: 204);
            Assert.Equal(0, Count("SELECT count(*) FROM tb_sys_message WHERE id = @p0", messageId));
            await _host.CallAsync(HttpMethod.Get, $"api/v1/messages/{messageId}", designer: false, expect: 404);
        }

        [Fact]
        public async Task A_message_is_read_changed_and_deleted_only_by_its_receiver()
        {
            // Inserts a message row straight into the table with a fresh 32-character hex id and
            // the given receiver, so the test controls who owns each message.
            string Message(int receiver)
            {
                var id = Guid.NewGuid().ToString("N");
                _host.Scalar("INSERT INTO tb_sys_message (id, sender, receiver, type, status, send_time, template_id, record_id, send_flag) VALUES (@p0, @p1, @p2, 0, 0, now(), 0, 0, 0)", id, _host.AdminId, receiver);
                return id;
            }
            var own = Message(_host.AdminId);
            // AdminId + 1 only needs to differ from the caller. The test never signs in as that
            // receiver.
            var other = Message(_host.AdminId + 1);
            // A JSON Patch document that sets status to 1, the same value the mark endpoint
            // writes.
            var read = new[] { new { op = "replace", path = "/status", value = 1 } };

            await _host.CallAsync(HttpMethod.Patch, $"api/v1/messages/{own}", read, designer: false, expect: 204);
            Assert.Equal(1, Count("SELECT status FROM tb_sys_message WHERE id = @p0", own));
            // The output route must answer for the receiver's own message. Only its success is
            // checked here, not its content.
            await _host.CallAsync(HttpMethod.Get, $"api/v1/messages/{own}/output", designer: false);
            // Another user's message is not found, and a delete naming it leaves it.
            await _host.CallAsync(HttpMethod.Get, $"api/v1/messages/{other}", designer: false, expect: 404);
            await _host.CallAsync(HttpMethod.Get, $"api/v1/messages/{other}/output", designer: false, expect: 404);
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/messages/{other}", read, designer: false, expect: 404);
            // Both ids go in one delete, yet only the caller's own row must disappear, and the
            // other stays unread with status 0.
            await _host.CallAsync(HttpMethod.Delete, "api/v1/messages", new[] { own, other }, designer: false, expect: 204);
            Assert.Equal(0, Count("SELECT count(*) FROM tb_sys_message WHERE id = @p0", own));
            Assert.Equal(1, Count("SELECT count(*) FROM tb_sys_message WHERE id = @p0 AND status = 0", other));
        }

        [Fact]
        public async Task A_client_on_the_hub_is_notified_when_its_task_is_urged()
        {
            var d = await WorkflowTests.DesignAsync(_host);
            var (_, checkTaskId, _) = await WorkflowTests.StartAsync(_host, d, "urge " + d.Stamp);

            // The hub client reaches the test server through its in-memory handler instead of a
            // real socket, and it authenticates with the host's web token.
            var server = _host.Host.GetTestServer();
            await using var hub = new HubConnectionBuilder()
                .WithUrl(new Uri(server.BaseAddress, "api/v1/notification"), o =>
                {
                    o.HttpMessageHandlerFactory = _ => server.CreateHandler();
                    o.AccessTokenProvider = () => Task.FromResult(_host.WebToken);
                    // Long polling is used because it needs only plain HTTP requests, which the
                    // test server's message handler can carry.
                    o.Transports = HttpTransportType.LongPolling;
                }).Build();
            // TrySetResult makes a second notification harmless, since only the first one
            // completes the task.
            var notified = new TaskCompletionSource<bool>();
            // The handler is registered before StartAsync so that a notification sent right after
            // the connection opens is not missed.
            hub.On("ReceiveNotification", () => notified.TrySetResult(true));
            await hub.StartAsync();

            await _host.CallAsync(HttpMethod.Put, $"api/v1/workflowtasks/{checkTaskId}/urge", designer: false);
            // WhenAny races the notification against a ten-second delay. If the delay finishes
            // first, the test fails with "no notification".
            Assert.True(await Task.WhenAny(notified.Task, Task.Delay(TimeSpan.FromSeconds(10))) == notified.Task, "no notification");
            // The urge must also stamp last_urge on the task row.
            Assert.NotNull(_host.Scalar("SELECT last_urge FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));
        }

        [Fact]
        public async Task Warnings_are_scheduled_read_run_and_removed()
        {
            var d = await WorkflowTests.DesignAsync(_host);
            var (_, _, recordId) = await WorkflowTests.StartAsync(_host, d, "warn " + d.Stamp);
            // Builds a warning body over the design's sheet with one title column, one source
            // table and no relations. Only the name and cron expression change between the create,
            // update and check calls.
            object Warning(string name, string cron) => new
            {
                Name = name, State = true, Receiver = new[] { _host.AdminId }, CronExpression = cron, Message = "look " + d.Stamp,
                Columns = new[] { new { FieldName = "title", FieldType = 1, RawExpression = $"[{d.SheetName}].[title]", Seq = 1 } },
                Sources = new[] { new { TableId = d.SheetId, TableName = d.SheetName, NativeName = d.SheetName } },
                Relations = new object[0]
            };
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/warnings", Warning("w-" + d.Stamp, "0 0 1 * * ?"), expect: 201);
            var id = created.Value<int>("id");
            // With a single receiver, the stored receiver column holds just that id as text.
            Assert.Equal(_host.AdminId.ToString(), _host.Scalar("SELECT receiver FROM tb_sys_warning WHERE id = @p0", id));
            // Creating a warning also registers a scheduler trigger named after the warning id in
            // the WarningJob group. The delete at the end must remove it again.
            Assert.Equal(1, Count("SELECT count(*) FROM tb_sys_qrtz_triggers WHERE trigger_name = @p0 AND trigger_group = 'WarningJob'", id.ToString()));
            // A second create with the same name is refused with 409 Conflict.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Post, "api/v1/warnings", Warning("w-" + d.Stamp, "0 0 1 * * ?"))).StatusCode);

            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/warnings?pageSize=100", designer: false), e => e.Value<int>("id") == id);
            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/warnings/{id}", designer: false);
            Assert.Equal(new[] { _host.AdminId }, read["receiver"].Select(e => e.Value<int>()));
            var output = await _host.CallAsync(HttpMethod.Get, $"api/v1/warnings/{id}/output", designer: false);
            // The output runs the warning's query, and the single row must be the record started
            // above, matched by its title.
            Assert.Equal("warn " + d.Stamp, Assert.Single(output).Value<string>("title"));

            var export = await _host.SendAsync(HttpMethod.Get, $"api/v1/warnings/{id}/export", designer: false);
            Assert.Equal(HttpStatusCode.OK, export.StatusCode);
            // The export download must succeed and begin with the fixed two-byte signature.
            Assert.Equal(new byte[] { 0x50, 0x4B }, (await export.Content.ReadAsByteArrayAsync()).Take(2));

            // Running it leaves each receiver a warning message.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/warnings/{id}/invoke", designer: false, expect: 204);
            // The warning message is stored with type 1, and its record_id holds the warning id
            // rather than a form record.
            Assert.Equal("look " + d.Stamp, _host.Scalar("SELECT content FROM tb_sys_message WHERE record_id = @p0 AND receiver = @p1 AND type = 1", id, _host.AdminId));

            // The update body is the create body plus an id field, copied into a new JObject so
            // that id can be added.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/warnings/{id}", new JObject(JObject.FromObject(Warning("w2-" + d.Stamp, "0 0 2 * * ?"))) { ["id"] = id }, expect: 204);
            Assert.Equal("w2-" + d.Stamp, _host.Scalar("SELECT warning_name FROM tb_sys_warning WHERE id = @p0", id));
            // Check accepts a body with yet another name. The test makes no assertion about stored
            // data here.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/warnings/{id}/check", Warning("w3-" + d.Stamp, "0 0 3 * * ?"));
            // A new place among the others, at most after the last.
            var others = Count("SELECT count(*) FROM tb_sys_warning WHERE id <> @p0", id);
            await _host.CallAsync(HttpMethod.Put, $"api/v1/warnings/{id}/seq", new { Seq = 5 }, expect: 204);
            Assert.Equal(Math.Min(5, others), Count("SELECT seq FROM tb_sys_warning WHERE id = @p0", id));
            // Patching /state to false turns off is_active on the stored row.
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/warnings/{id}", new[] { new { op = "replace", path = "/state", value = false } }, expect: 204);
            Assert.Equal(false, _host.Scalar("SELECT is_active FROM tb_sys_warning WHERE id = @p0", id));

            await _host.CallAsync(HttpMethod.Delete, $"api/v1/warnings/{id}", expect: 204);
            Assert.Equal(0, Count("SELECT count(*) FROM tb_sys_warning WHERE id = @p0", id));
            Assert.Equal(0, Count("SELECT count(*) FROM tb_sys_qrtz_triggers WHERE trigger_name = @p0 AND trigger_group = 'WarningJob'", id.ToString()));
            // After deletion, both the designer read and the non-designer output answer 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _host.SendAsync(HttpMethod.Get, $"api/v1/warnings/{id}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _host.SendAsync(HttpMethod.Get, $"api/v1/warnings/{id}/output", designer: false)).StatusCode);
        }

        [Fact]
        public async Task A_warning_without_receivers_is_refused()
        {
            var d = await WorkflowTests.DesignAsync(_host);
            // The body has no Receiver property at all. The service must reject it with 409 and
            // store no row under that name.
            var response = await _host.SendAsync(HttpMethod.Post, "api/v1/warnings", new
            {
                Name = "w-" + d.Stamp, State = true, CronExpression = "0 0 1 * * ?", Message = "nobody",
                Columns = new[] { new { FieldName = "title", FieldType = 1, RawExpression = $"[{d.SheetName}].[title]", Seq = 1 } },
                Sources = new[] { new { TableId = d.SheetId, TableName = d.SheetName, NativeName = d.SheetName } }, Relations = new object[0]
            });
            Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
            Assert.Equal(0, Count("SELECT count(*) FROM tb_sys_warning WHERE warning_name = @p0", "w-" + d.Stamp));
        }

        [Fact]
        public async Task Template_emails_are_made_read_changed_and_removed()
        {
            var d = await WorkflowTests.DesignAsync(_host);
            // Builds a template e-mail owned by the design's template, addressed to the admin with
            // no copies and tied to the check activity. The body expression names the sheet's
            // title field.
            object Email(string name) => new
            {
                Owner = d.TemplateId, Name = name, State = true, RawSubject = "subject", RawBody = $"this.[{d.SheetName}].[title]",
                Address = new[] { new { Id = _host.AdminId, Name = "admin" } }, Copy = new object[0], Activities = new[] { d.CheckId }
            };
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/templateemails", Email("m-" + d.Stamp), expect: 201);
            var id = created.Value<int>("id");
            // The owner in the body becomes owner_id in the table.
            Assert.Equal(d.TemplateId, Count("SELECT owner_id FROM tb_sys_template_email WHERE id = @p0", id));
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Post, "api/v1/templateemails", Email("m-" + d.Stamp))).StatusCode);

            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/templateemails/{id}", designer: false);
            Assert.Equal(_host.AdminId, Assert.Single(read["address"]).Value<int>("id"));
            Assert.Equal(new[] { d.CheckId }, read["activities"].Select(e => e.Value<int>()));
            // The body of a record's mail, and without a record that of the form data sent (a preview).
            var (_, _, recordId) = await WorkflowTests.StartAsync(_host, d, "mail " + d.Stamp);
            // Given a record id as reportId, the output resolves the body against that record. An
            // empty JSON object is sent as the form data.
            var output = await _host.CallAsync(HttpMethod.Post, $"api/v1/templateemails/{id}/output?reportId={recordId}", new JObject(), designer: false);
            Assert.Equal(_host.AdminId, Assert.Single(output["user"]).Value<int>("id"));
            Assert.Equal("mail " + d.Stamp, Assert.Single(output["data"]).Value<string>("body"));
            // Without reportId, the body is resolved from the posted form data, so the preview
            // title appears in it.
            output = await _host.CallAsync(HttpMethod.Post, $"api/v1/templateemails/{id}/output", d.Form("preview " + d.Stamp), designer: false);
            Assert.Equal("preview " + d.Stamp, Assert.Single(output["data"]).Value<string>("body"));

            await _host.CallAsync(HttpMethod.Put, $"api/v1/templateemails/{id}", new JObject(JObject.FromObject(Email("m2-" + d.Stamp))) { ["id"] = id });
            Assert.Equal("m2-" + d.Stamp, _host.Scalar("SELECT email_name FROM tb_sys_template_email WHERE id = @p0", id));
            await _host.CallAsync(HttpMethod.Post, $"api/v1/templateemails/{id}/check", Email("m3-" + d.Stamp));
            // Moved behind a second e-mail of the template.
            var second = (await _host.CallAsync(HttpMethod.Post, "api/v1/templateemails", Email("m0-" + d.Stamp), expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Put, $"api/v1/templateemails/{id}/seq", new { Owner = d.TemplateId, Seq = 1 });
            // After the move, seq 0 must hold the second e-mail and seq 1 the moved one. Count
            // reads the id stored at each seq.
            Assert.Equal(new[] { second, id }, new[] { 0, 1 }.Select(seq => Count("SELECT id FROM tb_sys_template_email WHERE owner_id = @p0 AND seq = @p1", d.TemplateId, seq)));
            // The state is passed in the query string, and a value of 0 turns off is_active.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/templateemails/{id}/state?state=0");
            Assert.Equal(false, _host.Scalar("SELECT is_active FROM tb_sys_template_email WHERE id = @p0", id));

            await _host.CallAsync(HttpMethod.Delete, $"api/v1/templateemails/{id}");
            Assert.Equal(0, Count("SELECT count(*) FROM tb_sys_template_email WHERE id = @p0", id));
            await _host.CallAsync(HttpMethod.Get, $"api/v1/templateemails/{id}", designer: false, expect: 404);
        }

        [Fact]
        public async Task A_template_email_is_changed_only_as_the_record_of_its_route_and_template()
        {
            var d = await WorkflowTests.DesignAsync(_host);
            // A second design supplies a different template, used as the wrong owner in the
            // requests below.
            var other = await WorkflowTests.DesignAsync(_host);
            JObject Email(WorkflowTests.Design t, string name) => JObject.FromObject(new
            {
                Owner = t.TemplateId, Name = name, State = true, RawSubject = "subject", RawBody = $"this.[{t.SheetName}].[title]",
                Address = new[] { new { Id = _host.AdminId, Name = "admin" } }, Copy = new object[0], Activities = new[] { t.CheckId }
            });
            var first = (await _host.CallAsync(HttpMethod.Post, "api/v1/templateemails", Email(d, "m-" + d.Stamp), expect: 201)).Value<int>("id");
            var second = (await _host.CallAsync(HttpMethod.Post, "api/v1/templateemails", Email(d, "n-" + d.Stamp), expect: 201)).Value<int>("id");
            // Snapshots every e-mail of the template as "name:seq" pairs in id order, so any
            // change by a refused request would show up.
            string Stored() => (string)_host.Scalar("SELECT string_agg(email_name || ':' || seq, ',' ORDER BY id) FROM tb_sys_template_email WHERE owner_id = @p0", d.TemplateId);

            // The e-mail changed is the one of the route, not the one the body names.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/templateemails/{second}", new JObject(Email(d, "n2-" + d.Stamp)) { ["id"] = first });
            Assert.Equal(new[] { "m-" + d.Stamp, "n2-" + d.Stamp }, new[] { first, second }.Select(e => (string)_host.Scalar("SELECT email_name FROM tb_sys_template_email WHERE id = @p0", e)));
            // Sent under another template than its own, the e-mail is not found.
            var stored = Stored();
            // The body's owner is the other template, so the update must answer 404.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/templateemails/{first}", new JObject(Email(other, "m3-" + d.Stamp)) { ["id"] = first }, expect: 404);
            // A seq move under the wrong owner must also answer 404 and leave the snapshot
            // unchanged.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/templateemails/{second}/seq", new { Id = second, Owner = other.TemplateId, Seq = 0 }, expect: 404);
            Assert.Equal(stored, Stored());
            await _host.CallAsync(HttpMethod.Put, $"api/v1/templateemails/{second}/seq", new { Id = second, Owner = d.TemplateId, Seq = 0 });
            // Moving the second e-mail to seq 0 pushes the first to seq 1. Before the move, the
            // first sat at 0 and the second at 1.
            Assert.Equal($"m-{d.Stamp}:1,n2-{d.Stamp}:0", Stored());
        }

        /// <summary>
        /// The mail the program sends (the account activation of a self-registered user) reaches an
        /// SMTP server on loopback. The settings it reads: the solution's system mailbox (the
        /// tb_sys_email row of owner 0: address, password, SMTP host and port) and the local login
        /// provider's registration switch, set through api/v1/LoginProviders.
        /// </summary>
        [Fact]
        public async Task A_registering_user_gets_the_activation_mail_and_activates()
        {
            // A netDumbster SMTP server on loopback with a random free port. The using statement
            // shuts it down at the end of the test.
            using var smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
            var crypto = _host.Services.GetRequiredService<ICryptographyAlgorithmFactory>();
            // Makes sure an owner-0 mailbox row exists before updating it. The new id is max(id) +
            // 1, which is 1 on an empty table because of coalesce.
            if (Count("SELECT count(*) FROM tb_sys_email WHERE owner_id = 0") == 0)
            {
                _host.Scalar("INSERT INTO tb_sys_email (id, owner_id, smtp_port) SELECT coalesce(max(id), 0) + 1, 0, 0 FROM tb_sys_email");
            }
            // Points the system mailbox at the loopback server's port. The credential is stored in
            // the form produced by the host's HashEncryptString.
            _host.Scalar("UPDATE tb_sys_email SET name = @p0, email_address = @p1, credential = @p2, smtp_host = @p3, smtp_port = @p4 WHERE owner_id = 0",
                "system", "system@renvevio.test", crypto.HashEncryptString("system@renvevio.test", "mail-secret"), "127.0.0.1", smtp.Configuration.Port);
            // Makes sure a local (type 0) login provider exists, inserted with registration turned
            // off.
            if (Count("SELECT count(*) FROM tb_sys_login_provider WHERE type = 0") == 0)
            {
                _host.Scalar("INSERT INTO tb_sys_login_provider (id, identity_name, name, type, is_active, supported_entry, is_registration, dept_id, role_id) SELECT coalesce(max(id), 0) + 1, 'local', 'local', 0, true, 0, false, 0, 0 FROM tb_sys_login_provider");
            }
            var provider = Count("SELECT id FROM tb_sys_login_provider WHERE type = 0");
            // The update goes through the API so that registration is switched on, with the lowest
            // dept and role ids as defaults for new users.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/LoginProviders/{provider}", new
            {
                identityName = "local", name = "local", type = 0, state = true, registration = true, option = new JObject(),
                deptId = Count("SELECT min(id) FROM tb_sys_dept"), roleId = Count("SELECT min(id) FROM tb_sys_role")
            });

            // The login name is "reg" plus 8 hex characters, which keeps the user and address
            // unique across runs.
            var name = "reg" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Registration is posted with the plain client rather than CallAsync, naming the
            // solution by sid.
            var registered = await _host.Client.PostAsync("api/v1/users/register", new StringContent(
                new JObject { ["name"] = name, ["password"] = "Reg-" + name + "-9x!", ["email"] = name + "@renvevio.test", ["sid"] = SolutionHost.Solution }.ToString(),
                System.Text.Encoding.UTF8, "application/json"));
            // On failure, the message shows the response body and the last three errors the host
            // recorded.
            Assert.True(registered.IsSuccessStatusCode, await registered.Content.ReadAsStringAsync() + string.Join("\n", _host.Errors.TakeLast(3)));

            var userId = Count("SELECT id FROM tb_sys_user WHERE login_name = @p0 AND is_active = false", name);
            // A freshly registered user stays inactive. The hash of the user's RegisterActivation
            // token is the code that must appear in the mail.
            var code = (string)_host.Scalar("SELECT hash FROM tb_sys_token WHERE target = @p0 AND type = @p1", userId, (int)CredentialType.RegisterActivation);
            // Only mail sent to this user's address is considered, and exactly one such mail must
            // arrive, sent from the system mailbox.
            var mail = Assert.Single(smtp.ReceivedEmail, e => e.ToAddresses.Any(a => a.Address == name + "@renvevio.test"));
            Assert.Equal("system@renvevio.test", mail.FromAddress.Address);
            Assert.Contains(code, string.Join("\n", mail.MessageParts.Select(e => e.BodyData)));

            // Posting the code back with the sid must succeed and set is_active to true for that
            // user.
            var activated = await _host.Client.PostAsync("api/v1/users/activation", new StringContent(
                new JObject { ["sid"] = SolutionHost.Solution, ["code"] = code }.ToString(), System.Text.Encoding.UTF8, "application/json"));
            Assert.True(activated.IsSuccessStatusCode, await activated.Content.ReadAsStringAsync());
            Assert.Equal(true, _host.Scalar("SELECT is_active FROM tb_sys_user WHERE id = @p0", userId));
        }
    }
}
