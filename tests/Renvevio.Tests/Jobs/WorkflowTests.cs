/*
 * Drives the workflow feature end to end against one shared SolutionHost. Tests make HTTP calls to
 * the api, read or change rows directly with SQL through Scalar, and run the Quartz jobs on the
 * solution's scheduler. DesignAsync builds a new template, field, category and workflow for each
 * test, named with a random stamp so that tests sharing the host and database do not see each
 * other's rows. StartAsync then begins an instance and hands back the ids the assertions need, and
 * TicketAsync fetches the record credential that every form change to an existing record carries.
 * Waits on background work are bounded polling loops that end with an assertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Quartz;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Tests.Web;
using Xunit;

namespace Renvevio.Tests.Jobs
{
    /// <summary>
    /// Workflows (group 10): a workflow designed over a template's form, an instance started on a
    /// form record, its tasks passed on and ended, and the user's task lists.
    /// </summary>
    [Collection(nameof(SolutionHost))]
    public class WorkflowTests
    {
        /// <summary>
        /// Shared by every test of the SolutionHost collection, so database rows left by one test
        /// are still there for the next; each test works only on the ids it made itself.
        /// </summary>
        private readonly SolutionHost _host;
        public WorkflowTests(SolutionHost host) { _host = host; }

        /// <summary>
        /// A template with one text field "title" on its master sheet, and a workflow start → check → end over it;
        /// a condition on the title may guard the link to end, and another the link from check to a carbon copy step "copy".
        /// </summary>
        internal sealed class Design
        {
            /// <summary>
            /// Stamp is eight hex digits from a new GUID. SheetName is the master sheet's name,
            /// which conditions and formulas use as [SheetName].[title].
            /// </summary>
            public string Stamp, SheetName;
            /// <summary>
            /// Filled in by DesignAsync. CopyId stays 0 when no copy step was designed, because the
            /// lookup there returns 0 for a missing activity name.
            /// </summary>
            public int TemplateId, SheetId, FieldId, CategoryId, WorkflowId, StartId, CheckId, EndId, CopyId;
            /// <summary>
            /// Builds a form body keyed by the sheet id, holding one row keyed by the field id. For
            /// example, SheetId 12 and FieldId 34 with "hi" give {"12":[{"34":"hi"}]}. Tests add an
            /// "id" to the row to change an existing record, and a top-level "ticket" for its
            /// credential.
            /// </summary>
            public JObject Form(string title) => new JObject { [SheetId.ToString()] = new JArray(new JObject { [FieldId.ToString()] = title }) };
        }

        /// <summary>
        /// The template is made through the program's repositories (no route creates templates yet);
        /// its field through api/v1/credentials and api/v1/datasheets; the workflow through
        /// api/v1/categorys and api/v1/workflows.
        /// </summary>
        internal static async Task<Design> DesignAsync(SolutionHost host, int messageTarget = 0, string condition = null, string copyCondition = null)
        {
            // Format "N" gives 32 hex digits with no dashes; the first eight are enough to tell
            // one test's names from another's.
            var d = new Design { Stamp = Guid.NewGuid().ToString("N").Substring(0, 8) };
            // A template category is needed first, because its id becomes the template's Owner
            // below.
            var templateCategory = await host.CallAsync(HttpMethod.Post, "api/v1/categorys", new { Name = "wft-" + d.Stamp, Type = (int)CategoryType.Template }, expect: 201);
            // The template is built on scoped services resolved outside any request, so a scope is
            // made here and disposed once the ids are read.
            using (var scope = host.Services.CreateScope())
            {
                var sp = scope.ServiceProvider;
                // Set before the repositories below are resolved and used, so that they work on
                // the solution that the api calls also reach.
                sp.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
                var templates = sp.GetRequiredService<ITemplateRepository>();
                var template = new TemplateEntity { Name = "wft-" + d.Stamp, Owner = templateCategory.Value<int>("id"), CreateUser = host.AdminId, CreateDate = DateTime.Now, LastModUser = host.AdminId, LastModDate = DateTime.Now };
                // AddTemplate uses the builder to give the template its sheets. The Single calls
                // that follow require exactly one child sheet and throw if there are more or none.
                await templates.AddTemplate(template, sp.GetRequiredService<ITemplateBuilder>());
                // The sheet's table is updated before SaveAsync, which must report at least one
                // written change.
                await templates.UpdateTemplateTable(template.Children.Single());
                Assert.True(await templates.SaveAsync() > 0);
                // The ids are read only after the save, when the entities have them.
                d.TemplateId = template.Id;
                d.SheetId = template.Children.Single().Id;
                d.SheetName = template.Children.Single().Name;
            }
            // The designer takes the template's credential before changing its sheets.
            await TicketAsync(host, CredentialType.Template, d.TemplateId, true);
            // The answer is an array of the sheet's fields; the one field sent, "title", comes
            // back first and its id is kept.
            var fields = await host.CallAsync(HttpMethod.Post, $"api/v1/datasheets/{d.SheetId}/datafields", new
            {
                Owner = d.TemplateId, Type = (int)DataSheetType.Master, Name = d.SheetName,
                Children = new[] { new { Name = "title", BaseType = (int)DataFieldType.Text, DataType = 1, FieldLength = 50, FieldRange = "B2", RowState = 4 } }
            });
            d.FieldId = fields[0].Value<int>("id");

            // This second category, of the workflow type, owns the workflow; the template category
            // cannot be used for that.
            var category = await host.CallAsync(HttpMethod.Post, "api/v1/categorys", new { Name = "wfc-" + d.Stamp, Type = (int)CategoryType.WorkFlow }, expect: 201);
            d.CategoryId = category.Value<int>("id");
            // The workflow is bound to the template, so its activities and forms use the
            // template's sheet.
            var workflow = await host.CallAsync(HttpMethod.Post, "api/v1/workflows", new { Name = "wf-" + d.Stamp, Owner = d.CategoryId, TemplateId = d.TemplateId }, expect: 201);
            d.WorkflowId = workflow.Value<int>("id");
            // The admin is the only handler of every activity, so all tasks land in the admin's
            // lists.
            var admin = new[] { new { Id = host.AdminId, Name = "admin" } };
            // A null predicate gives a null condition, which leaves the link unconditional. For
            // example, "LIKE 'go%'" on a sheet named S1 gives "[S1].[title] LIKE 'go%'".
            string Title(string predicate) => predicate == null ? null : $"[{d.SheetName}].[title] {predicate}";
            // Head, normal and end activities. The check step's ForwardOption combines two flags,
            // one for pausing and one for submitting the flow to its end, which later tests use.
            // messageTarget is passed to the head unchanged.
            var nodes = new List<object>
            {
                new { Key = -1, Text = "start", Type = (int)WorkflowActivityType.Head, TemplateId = d.TemplateId, IsTemplate = true, DealType = 1, User = admin, MessageTarget = messageTarget },
                new { Key = -2, Text = "check", Type = (int)WorkflowActivityType.Normal, TemplateId = d.TemplateId, IsTemplate = true, DealType = 1, User = admin,
                    ForwardOption = (int)(WorkflowTaskOperation.FromSubmitToPaused | WorkflowTaskOperation.FromSubmitToEndedflow) },
                new { Key = -3, Text = "end", Type = (int)WorkflowActivityType.End, TemplateId = d.TemplateId, DealType = 1, User = admin, Auto = true },
            };
            // Link keys refer to activity keys through From and To. The check-to-end link carries
            // the optional condition.
            var links = new List<object>
            {
                new { Key = -4, Owner = d.WorkflowId, Text = "to check", From = -1, To = -2 },
                new { Key = -5, Owner = d.WorkflowId, Text = "to end", From = -2, To = -3, RawCondition = Title(condition) },
            };
            // The copy step and its conditional link from check are added only when a copy
            // condition is given; otherwise CopyId stays 0.
            if (copyCondition != null)
            {
                nodes.Add(new { Key = -6, Text = "copy", Type = (int)WorkflowActivityType.CarbonCopy, TemplateId = d.TemplateId, DealType = 1, User = admin });
                links.Add(new { Key = -7, Owner = d.WorkflowId, Text = "to copy", From = -2, To = -6, RawCondition = Title(copyCondition) });
            }
            // Activities and links carry temporary negative keys; the save gives them ids.
            await host.CallAsync(HttpMethod.Put, $"api/v1/workflows/{d.WorkflowId}", new
            {
                Id = d.WorkflowId, Name = "wf-" + d.Stamp, Owner = d.CategoryId, TemplateId = d.TemplateId, State = true, Version = 1,
                NodeDataArray = nodes, LinkDataArray = links
            }, expect: 204);
            // The saved activities are read back to map names to the ids the save gave them.
            var activities = await host.CallAsync(HttpMethod.Get, $"api/v1/workflows/{d.WorkflowId}/activities");
            // Returns 0 when no activity has the name, as for "copy" in a design without it.
            // SingleOrDefault throws if two activities share a name.
            int Id(string name) => activities.SingleOrDefault(e => e.Value<string>("name") == name)?.Value<int>("id") ?? 0;
            (d.StartId, d.CheckId, d.EndId, d.CopyId) = (Id("start"), Id("check"), Id("end"), Id("copy"));
            return d;
        }

        /// <summary>Starts an instance on a new form record and passes the head task on to "check".</summary>
        internal static async Task<(string InstanceId, string CheckTaskId, int RecordId)> StartAsync(SolutionHost host, Design d, string title)
        {
            // Posting with workflowId and nextId starts a new instance on a new form record and
            // passes the head task to the check step in one call.
            var started = await host.CallAsync(HttpMethod.Post, $"api/v1/workflowtasks?workflowId={d.WorkflowId}&nextId={d.CheckId}", d.Form(title));
            // An answer code of 0 means the start went through; the starting test for a missing
            // link expects -1 instead.
            Assert.Equal(0, started.Value<int>("code"));
            var recordId = started.Value<int>("recordId");
            // The answer names only the head task, so the instance id is looked up through that
            // task's row.
            var instanceId = (string)host.Scalar("SELECT instance_id FROM tb_sys_workflow_task WHERE id = @p0", started.Value<string>("taskId"));
            // The check task is the one task of this instance at the check activity.
            var checkTaskId = (string)host.Scalar("SELECT id FROM tb_sys_workflow_task WHERE instance_id = @p0 AND activity_id = @p1", instanceId, d.CheckId);
            return (instanceId, checkTaskId, recordId);
        }

        /// <summary>A credential of the user on a target, from api/v1/credentials (answered as plain text).</summary>
        internal static async Task<string> TicketAsync(SolutionHost host, CredentialType type, int target, bool designer)
        {
            // designer is passed through to the host unchanged. The credential type goes as its
            // enum name, not its number.
            var response = await host.SendAsync(HttpMethod.Post, "api/v1/credentials", new { Type = type.ToString(), Target = target }, designer);
            var text = await response.Content.ReadAsStringAsync();
            // On failure, the answer text becomes the assertion message.
            Assert.True(response.IsSuccessStatusCode, text);
            // The credential may come back as a quoted JSON string; trimming the quote characters
            // leaves the bare value.
            return text.Trim('"');
        }

        /// <summary>
        /// Converts whatever Scalar returns to an int, so it reads counts, statuses and ids alike.
        /// </summary>
        private static int Count(SolutionHost host, string sql, params object[] values) => Convert.ToInt32(host.Scalar(sql, values));

        [Fact]
        public async Task Workflows_are_designed_saved_and_read_back()
        {
            var d = await DesignAsync(_host);

            // Read back as a non-designer user; the checks below also look at the stored tables
            // directly.
            var workflow = await _host.CallAsync(HttpMethod.Get, $"api/v1/workflows/{d.WorkflowId}", designer: false);
            // Nodes come back in the order they were saved.
            Assert.Equal(new[] { "start", "check", "end" }, workflow["nodeDataArray"].Select(e => e.Value<string>("text")));
            // The links' From values are now real activity ids, no longer the negative keys they
            // were saved with.
            Assert.Equal(new[] { d.StartId, d.CheckId }, workflow["linkDataArray"].Select(e => e.Value<int>("from")));
            // The category path begins with -1 and ends with the workflow's own category.
            Assert.Equal(new[] { -1, d.CategoryId }, workflow["categoryPath"].Select(e => e.Value<int>()));
            // Three activities, since this design has no copy step, and exactly one direction from
            // check to end.
            Assert.Equal(3, Count(_host, "SELECT count(*) FROM tb_sys_workflow_activity WHERE owner_id = @p0", d.WorkflowId));
            Assert.Equal(1, Count(_host, "SELECT count(*) FROM tb_sys_workflow_direction WHERE owner_id = @p0 AND prev_id = @p1 AND next_id = @p2", d.WorkflowId, d.CheckId, d.EndId));
            // Links take their ids from the range the workflow and its activities share.
            Assert.Equal(0, Count(_host, "SELECT count(*) FROM tb_sys_workflow_direction d JOIN tb_sys_workflow_activity a ON a.id = d.id"));

            // The category is new, so listing it must give exactly this workflow.
            var list = await _host.CallAsync(HttpMethod.Get, $"api/v1/workflows?cid={d.CategoryId}", designer: false);
            Assert.Equal("wf-" + d.Stamp, Assert.Single(list).Value<string>("name"));
            // The category tree holds this category, with the workflow as its only child.
            var tree = await _host.CallAsync(HttpMethod.Get, "api/v1/workflowcategorys?type=0&workflow=1", designer: false);
            var node = Assert.Single(tree, e => e.Value<int>("id") == d.CategoryId);
            Assert.Equal(d.WorkflowId, Assert.Single(node["children"]).Value<int>("id"));

            // The head activity, found by its workflow, with the users it names.
            var head = await _host.CallAsync(HttpMethod.Get, $"api/v1/workflowactivitys/0?workflow={d.WorkflowId}", designer: false);
            // Activity id 0 together with a workflow asks for that workflow's head; it must be the
            // start activity, naming only the admin.
            Assert.Equal(d.StartId, head.Value<int>("id"));
            Assert.Equal(_host.AdminId, Assert.Single(head["user"]).Value<int>("id"));
            // An activity that shows a field of the sheet makes its workflow a reference of the sheet.
            _host.Scalar("UPDATE tb_sys_workflow_activity SET oper_area_id = @p0 WHERE id = @p1", d.FieldId.ToString(), d.CheckId);
            // With a workflow now referring to the sheet, the reference check answers Conflict and
            // names the workflow in its body.
            var reference = await _host.SendAsync(HttpMethod.Get, $"api/v1/datasheets/{d.SheetId}/reference");
            Assert.Equal(HttpStatusCode.Conflict, reference.StatusCode);
            Assert.Contains("wf-" + d.Stamp, await reference.Content.ReadAsStringAsync());
            // A link condition is checked by the parser.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/workflowdirections/{d.CheckId}", new { Key = 0, From = d.StartId, To = d.CheckId, RawCondition = $"[{d.SheetName}].[title] = 'a'" }, expect: 204);
            await _host.CallAsync(HttpMethod.Post, $"api/v1/workflowdirections/{d.CheckId}", new { Key = 0, From = d.StartId, To = d.CheckId, RawCondition = "[title] = = 'a'" }, expect: 409);
        }

        [Fact]
        public async Task Workflows_are_renamed_moved_and_deleted()
        {
            var d = await DesignAsync(_host);
            // A second workflow with the same name in the same category is refused with 409.
            await _host.CallAsync(HttpMethod.Post, "api/v1/workflows", new { Name = "wf-" + d.Stamp, Owner = d.CategoryId }, expect: 409);

            // The attribute route renames the workflow and sets State false, which shows up as
            // is_active false; it answers 201.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/workflows/{d.WorkflowId}/attribute",
                new { Id = d.WorkflowId, Name = "wf2-" + d.Stamp, Owner = d.CategoryId, TemplateId = d.TemplateId, State = false }, expect: 201);
            Assert.Equal(false, _host.Scalar("SELECT is_active FROM tb_sys_workflow WHERE id = @p0", d.WorkflowId));
            // A JSON Patch replace of /name renames the workflow again; an empty name is refused
            // with 409.
            var patch = new[] { new { op = "replace", path = "/name", value = "wf3-" + d.Stamp } };
            var patched = await _host.CallAsync(HttpMethod.Patch, $"api/v1/workflows/{d.WorkflowId}", patch);
            Assert.Equal("wf3-" + d.Stamp, patched.Value<string>("name"));
            var empty = new[] { new { op = "replace", path = "/name", value = "" } };
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/workflows/{d.WorkflowId}", empty, expect: 409);

            // Deleting the workflow also removes its activities and directions. After that, the
            // workflow, its head lookup and the check activity each answer 404.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/workflows/{d.WorkflowId}", expect: 204);
            Assert.Equal(0, Count(_host, "SELECT count(*) FROM tb_sys_workflow_activity WHERE owner_id = @p0", d.WorkflowId));
            Assert.Equal(0, Count(_host, "SELECT count(*) FROM tb_sys_workflow_direction WHERE owner_id = @p0", d.WorkflowId));
            await _host.CallAsync(HttpMethod.Get, $"api/v1/workflows/{d.WorkflowId}", expect: 404);
            await _host.CallAsync(HttpMethod.Get, $"api/v1/workflowactivitys/0?workflow={d.WorkflowId}", expect: 404);
            await _host.CallAsync(HttpMethod.Get, $"api/v1/workflowactivitys/{d.CheckId}", expect: 404);
        }

        [Fact]
        public async Task An_instance_starts_on_a_form_record_is_passed_on_and_ends()
        {
            var d = await DesignAsync(_host);
            var (instanceId, checkTaskId, recordId) = await StartAsync(_host, d, "hello " + d.Stamp);

            // The form record, the running instance, the finished head task and the pending check task.
            Assert.Equal("hello " + d.Stamp, _host.Scalar($"SELECT \"UDF_S_{d.FieldId}\" FROM \"UDT_S_{d.SheetId}\" WHERE \"RID\" = @p0", recordId));
            // Status 0 is the instance's running state here; after the end submit it becomes
            // Finish.
            Assert.Equal(0, Count(_host, "SELECT status FROM tb_sys_workflow_instance WHERE id = @p0", instanceId));
            Assert.Equal((int)WorkflowTaskState.Finished, Count(_host, "SELECT status FROM tb_sys_workflow_task WHERE instance_id = @p0 AND activity_id = @p1", instanceId, d.StartId));
            // Executors are stored as a comma-wrapped list, so the admin alone reads ",id,".
            Assert.Equal($",{_host.AdminId},", _host.Scalar("SELECT executor FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));

            // The check task is in the admin's to-do list, and the instance is among the running
            // ones.
            var todo = await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{_host.AdminId}/workflowtasks?type=todo", designer: false);
            Assert.Contains(todo, e => e.Value<string>("id") == checkTaskId);
            var running = await _host.CallAsync(HttpMethod.Get, "api/v1/workflowinstances?type=doing", designer: false);
            Assert.Contains(running, e => e.Value<string>("id") == instanceId);
            // The schedule lists the activities still unfinished, which here is only the check
            // step.
            var schedule = await _host.CallAsync(HttpMethod.Get, $"api/v1/workflowtasks/{checkTaskId}/schedule", designer: false);
            Assert.Equal(new[] { d.CheckId }, schedule["unfinished"].Select(e => e.Value<int>()));
            // A second urge within five minutes sends nothing and leaves the urge time as it was.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/workflowtasks/{checkTaskId}/urge", designer: false);
            var urged = _host.Scalar("SELECT last_urge FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId);
            await _host.CallAsync(HttpMethod.Put, $"api/v1/workflowtasks/{checkTaskId}/urge", designer: false);
            Assert.Equal(urged, _host.Scalar("SELECT last_urge FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));

            // The handler reads the task, then submits it as the end of the flow.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/workflowtasks/{checkTaskId}/action?action=WorkflowRead", designer: false);
            // The read action moves the task from pending to processing.
            Assert.Equal((int)WorkflowTaskState.Processing, Count(_host, "SELECT status FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));
            // The form is saved with the task, and the answer carries the record's fixed columns.
            var endForm = d.Form("ended " + d.Stamp);
            // Giving the row an id makes the submit change the existing record instead of adding
            // one; the record credential goes along as the ticket.
            endForm[d.SheetId.ToString()][0]["id"] = recordId;
            endForm["ticket"] = await TicketAsync(_host, CredentialType.Report, recordId, false);
            // option chooses ending the flow, one of the two options the check step's
            // ForwardOption allows, and opinion is kept in the task log.
            var ended = await _host.CallAsync(HttpMethod.Post, $"api/v1/workflowtasks/{checkTaskId}?option=FromSubmitToEndedflow&opinion=ok", endForm, designer: false);
            Assert.Equal(0, ended.Value<int>("code"));
            // The answer carries the record's fixed columns under keys "r" plus the column number;
            // the Id column equals the record id.
            Assert.Equal(recordId, ended.Value<int>($"r{(int)DefinedColumn.Id}"));
            // Ending the flow finishes both the instance and the task, and logs the opinion under
            // the SubmitFinish log type.
            Assert.Equal((int)WorkflowInstanceState.Finish, Count(_host, "SELECT status FROM tb_sys_workflow_instance WHERE id = @p0", instanceId));
            Assert.Equal((int)WorkflowTaskState.Finished, Count(_host, "SELECT status FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));
            Assert.Equal("ok", _host.Scalar("SELECT submission_opinion FROM tb_sys_workflow_task_log WHERE task_id = @p0 AND deal_type = @p1", checkTaskId, (int)WorkFlowTaskLogType.SubmitFinish));

            // Once finished, the task moves from the admin's to-do list to the completed list.
            todo = await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{_host.AdminId}/workflowtasks?type=todo", designer: false);
            Assert.DoesNotContain(todo, e => e.Value<string>("id") == checkTaskId);
            var completed = await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{_host.AdminId}/workflowtasks?type=completed", designer: false);
            Assert.Contains(completed, e => e.Value<string>("id") == checkTaskId);
        }

        [Fact]
        public async Task A_task_is_passed_to_the_end_activity_which_closes_the_instance()
        {
            // The carbon copy step is given a copy when the record, as the task saves it, meets its link's condition.
            var d = await DesignAsync(_host, copyCondition: "LIKE 'changed%'");
            // The start title does not meet the copy condition; only the changed title saved on
            // passing does.
            var (instanceId, checkTaskId, recordId) = await StartAsync(_host, d, "second " + d.Stamp);
            // Changing the record of a task asks for the record's credential.
            var form = d.Form("changed " + d.Stamp);
            // The row id and record credential make the pass change the start record instead of
            // adding another.
            form[d.SheetId.ToString()][0]["id"] = recordId;
            form["ticket"] = await TicketAsync(_host, CredentialType.Report, recordId, false);
            // Posting with id and nextId passes an existing task on to the given activity.
            var passed = await _host.CallAsync(HttpMethod.Post, $"api/v1/workflowtasks?id={checkTaskId}&nextId={d.EndId}", form, designer: false);
            Assert.Equal(0, passed.Value<int>("code"));

            // The record holds the changed title. The instance is finished through the end
            // activity's task, which is marked as the flow's end.
            Assert.Equal("changed " + d.Stamp, _host.Scalar($"SELECT \"UDF_S_{d.FieldId}\" FROM \"UDT_S_{d.SheetId}\" WHERE \"RID\" = @p0", recordId));
            Assert.Equal((int)WorkflowInstanceState.Finish, Count(_host, "SELECT status FROM tb_sys_workflow_instance WHERE id = @p0", instanceId));
            Assert.Equal(1, Count(_host, "SELECT count(*) FROM tb_sys_workflow_task WHERE instance_id = @p0 AND activity_id = @p1 AND status = @p2 AND flowend = 1", instanceId, d.EndId, (int)WorkflowTaskState.Finished));
            // "changed …" meets "LIKE 'changed%'", so the copy step got a task for the admin as
            // well.
            Assert.Equal($",{_host.AdminId},", _host.Scalar("SELECT executor FROM tb_sys_workflow_task WHERE instance_id = @p0 AND activity_id = @p1", instanceId, d.CopyId));
        }

        [Fact]
        public async Task A_task_taken_back_returns_to_the_start_after_its_rollback_formula()
        {
            var d = await DesignAsync(_host);
            // A formula of the check step that runs before a rollback renames the record.
            var formula = await _host.CallAsync(HttpMethod.Post, "api/v1/writeformulas", new
            {
                Owner = d.TemplateId, Type = (int)WriteFormulaType.Update, Name = "back " + d.Stamp, WriteType = (int)WriteType.UpdateRecord,
                ApplyTime = (int)ApplyTiming.BeforeRollback, TargetId = d.SheetId, State = true, Relations = new object[0],
                Columns = new[] { new { FieldId = d.FieldId, RawExpression = "'taken back'" } },
                Sources = new[] { new { TableId = d.SheetId, TableName = $"UDT_S_{d.SheetId}", NativeName = d.SheetName } },
            }, expect: 201);
            // Ties the formula to the check activity (its id stored as text) so that it runs for
            // that step.
            _host.Scalar("UPDATE tb_sys_update_formula SET is_in_workflow = true, activity_id = @p1 WHERE id = @p0", formula.Value<int>("id"), d.CheckId.ToString());
            // Lets the check step be taken back, and sets its deal type to countersign.
            _host.Scalar("UPDATE tb_sys_workflow_activity SET is_back = true, deal_type = @p1 WHERE id = @p0", d.CheckId, (int)WorkflowActivityProcessType.Countersign);
            var (instanceId, checkTaskId, recordId) = await StartAsync(_host, d, "back " + d.Stamp);

            // Backward needs no form, so an empty object is sent.
            var back = await _host.CallAsync(HttpMethod.Post, $"api/v1/workflowtasks/{checkTaskId}?option=Backward", new JObject(), designer: false);
            Assert.Equal(0, back.Value<int>("code"));
            // The record stays with the instance.
            Assert.Equal(1, Count(_host, $"SELECT count(*) FROM \"UDT_S_{d.SheetId}\" WHERE \"RID\" = @p0", recordId));
            // The check task is finished and a new pending task waits at the start.
            Assert.Equal((int)WorkflowTaskState.Finished, Count(_host, "SELECT status FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));
            Assert.Equal(1, Count(_host, "SELECT count(*) FROM tb_sys_workflow_task WHERE instance_id = @p0 AND activity_id = @p1 AND status = @p2", instanceId, d.StartId, (int)WorkflowTaskState.Pending));
            var title = $"SELECT \"UDF_S_{d.FieldId}\" FROM \"UDT_S_{d.SheetId}\" WHERE \"RID\" = @p0";
            // Polls up to 50 times, 100 ms apart (about five seconds), for the formula's value.
            // The final assertion then shows the value actually found.
            for (var i = 0; i < 50 && !"taken back".Equals(_host.Scalar(title, recordId)); i++) await Task.Delay(100);
            Assert.Equal("taken back", _host.Scalar(title, recordId));
        }

        [Fact]
        public async Task Task_lists_name_their_kind_and_the_user_they_belong_to()
        {
            var d = await DesignAsync(_host);
            // The start task's id is not returned by StartAsync, so it is read from the database.
            var (instanceId, checkTaskId, _) = await StartAsync(_host, d, "lists " + d.Stamp);
            var startTaskId = (string)_host.Scalar("SELECT id FROM tb_sys_workflow_task WHERE instance_id = @p0 AND activity_id = @p1", instanceId, d.StartId);

            // A page size of 500 keeps these tasks on the first page even with rows left by
            // earlier tests.
            async Task<string[]> List(string type) =>
                (await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{_host.AdminId}/workflowtasks?type={type}&pageSize=500", designer: false)).Select(e => e.Value<string>("id")).ToArray();
            // The pending check task is to do. The start task, already passed on, is in the done,
            // unfinished, completed and initiated lists, and the check task is not in circulation.
            Assert.Contains(checkTaskId, await List("todo"));
            Assert.DoesNotContain(startTaskId, await List("todo"));
            Assert.Contains(startTaskId, await List("done"));
            Assert.Contains(startTaskId, await List("myunfinished"));
            Assert.Contains(startTaskId, await List("completed"));
            Assert.Contains(startTaskId, await List("initiated"));
            Assert.DoesNotContain(checkTaskId, await List("circulation"));
            // Workflows the admin started include this one.
            var workflows = await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{_host.AdminId}/workflows/task?type=initiated", designer: false);
            Assert.Contains(workflows, e => e.Value<int>("id") == d.WorkflowId);

            // An unknown list type, or a user id other than the admin's, is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await _host.SendAsync(HttpMethod.Get, $"api/v1/users/{_host.AdminId}/workflowtasks?type=nosuch", designer: false)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _host.SendAsync(HttpMethod.Get, $"api/v1/users/{_host.AdminId + 1000}/workflowtasks?type=todo", designer: false)).StatusCode);
        }

        [Fact]
        public async Task Deleting_an_instance_removes_its_tasks_and_form_record()
        {
            var d = await DesignAsync(_host);
            var (instanceId, _, recordId) = await StartAsync(_host, d, "gone " + d.Stamp);
            // The instance's form is read by those whose permission views the template's records.
            var form = await _host.CallAsync(HttpMethod.Get, $"api/v1/workflowinstances/{instanceId}/form", designer: false);
            // The form of the instance holds the start title.
            Assert.Contains("gone " + d.Stamp, form.ToString());

            // Deleting the instance removes its tasks, the instance row and its form record.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/workflowinstances/{instanceId}", designer: false);
            Assert.Equal(0, Count(_host, "SELECT count(*) FROM tb_sys_workflow_task WHERE instance_id = @p0", instanceId));
            Assert.Equal(0, Count(_host, "SELECT count(*) FROM tb_sys_workflow_instance WHERE id = @p0", instanceId));
            Assert.Equal(0, Count(_host, $"SELECT count(*) FROM \"UDT_S_{d.SheetId}\" WHERE \"RID\" = @p0", recordId));
            // Once it is gone, a second delete and a read of its form both answer 404, and an id
            // that is not a GUID answers 400.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/workflowinstances/{instanceId}", designer: false, expect: 404);
            await _host.CallAsync(HttpMethod.Get, $"api/v1/workflowinstances/{instanceId}/form", designer: false, expect: 404);
            await _host.CallAsync(HttpMethod.Get, "api/v1/workflowinstances/not-a-guid/form", designer: false, expect: 400);
        }

        [Fact]
        public async Task Starting_needs_a_link_to_the_next_activity()
        {
            var d = await DesignAsync(_host);
            // No link leads from start to end: the start is saved, paused, and nothing goes on.
            var answer = await _host.CallAsync(HttpMethod.Post, $"api/v1/workflowtasks?workflowId={d.WorkflowId}&nextId={d.EndId}", d.Form("nolink"));
            // Code -1 marks a start that could not go on to the requested activity.
            Assert.Equal(-1, answer.Value<int>("code"));
            // The answer may lack a task id, in which case the workflow's only task is looked up
            // instead.
            var taskId = answer.Value<string>("taskId") ?? (string)_host.Scalar("SELECT id FROM tb_sys_workflow_task WHERE workflow_id = @p0", d.WorkflowId);
            // The start task is paused and it is the only task of the workflow: nothing was made
            // at end.
            Assert.Equal((int)WorkflowTaskState.ProcessingPaused, Count(_host, "SELECT status FROM tb_sys_workflow_task WHERE id = @p0", taskId));
            Assert.Equal(1, Count(_host, "SELECT count(*) FROM tb_sys_workflow_task WHERE workflow_id = @p0", d.WorkflowId));
            // A workflow that does not exist has no head activity.
            await _host.CallAsync(HttpMethod.Post, "api/v1/workflowtasks?workflowId=999999", d.Form("none"), expect: 404);
        }

        [Fact]
        public async Task Workflow_permissions_name_the_roles_given()
        {
            var d = await DesignAsync(_host);
            // The roles' permissions (a role over all departments) are what a workflow is given.
            var permission = Count(_host, "SELECT min(id) FROM tb_sys_role_org WHERE dept_id = -1");
            // Sending one permission stores exactly it, and the workflow's permission list gives
            // it back. An empty list clears every row.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/workflows/{d.WorkflowId}/permissions", new { Permission = new[] { new { Id = permission } } });
            Assert.Equal(permission, Count(_host, "SELECT permission_id FROM tb_sys_workflow_permission WHERE workflow_id = @p0", d.WorkflowId));
            var given = await _host.CallAsync(HttpMethod.Get, $"api/v1/workflows/{d.WorkflowId}/permissions", designer: false);
            Assert.Equal(permission, Assert.Single(given).Value<int>("id"));
            await _host.CallAsync(HttpMethod.Put, $"api/v1/workflows/{d.WorkflowId}/permissions", new { Permission = new object[0] });
            Assert.Equal(0, Count(_host, "SELECT count(*) FROM tb_sys_workflow_permission WHERE workflow_id = @p0", d.WorkflowId));
        }

        [Fact]
        public async Task A_task_saves_its_form_and_waits()
        {
            var d = await DesignAsync(_host);
            // A formula that fails after the first save of a new record marks the record.
            var failing = await _host.CallAsync(HttpMethod.Post, "api/v1/writeformulas", new
            {
                Owner = d.TemplateId, Type = (int)WriteFormulaType.Update, Name = "fails " + d.Stamp, WriteType = (int)WriteType.UpdateRecord,
                ApplyTime = (int)ApplyTiming.AfterSaving, TargetId = d.SheetId, State = true, Relations = new object[0],
                Columns = new[] { new { FieldId = d.FieldId, RawExpression = $"1 / (LEN([{d.SheetName}].[title]) * 0)" } },
                Sources = new[] { new { TableId = d.SheetId, TableName = $"UDT_S_{d.SheetId}", NativeName = d.SheetName } },
            }, expect: 201);
            // The start saves the new record, the failing formula then runs, and the record's TAG
            // becomes 1.
            var (_, checkTaskId, recordId) = await StartAsync(_host, d, "save " + d.Stamp);
            var tag = $"SELECT \"TAG\" FROM \"UDT_S_{d.SheetId}\" WHERE \"RID\" = @p0";
            Assert.Equal(1, Count(_host, tag, recordId));
            // The mark is cleared by the actions after the next save.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/writeformulas/{failing.Value<int>("id")}/state?state=0");
            var form = d.Form("saved " + d.Stamp);
            form[d.SheetId.ToString()][0]["id"] = recordId;
            form["ticket"] = await TicketAsync(_host, CredentialType.Report, recordId, false);
            // PUT saves the form on the task without passing it on, so the task is left paused.
            var saved = await _host.CallAsync(HttpMethod.Put, $"api/v1/workflowtasks/{checkTaskId}", form, designer: false);
            // r1 in the answer is the record's id.
            Assert.Equal(recordId, saved.Value<int>("r1"));
            Assert.Equal("saved " + d.Stamp, _host.Scalar($"SELECT \"UDF_S_{d.FieldId}\" FROM \"UDT_S_{d.SheetId}\" WHERE \"RID\" = @p0", recordId));
            Assert.Equal((int)WorkflowTaskState.ProcessingPaused, Count(_host, "SELECT status FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));
            // Polls up to 100 times, 100 ms apart, for the mark to clear.
            for (var i = 0; i < 100 && Count(_host, tag, recordId) != 0; i++) await Task.Delay(100);
            Assert.Equal(0, Count(_host, tag, recordId));
            // The ticket is used up.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Put, $"api/v1/workflowtasks/{checkTaskId}", form, designer: false)).StatusCode);
        }

        [Fact]
        public async Task A_task_without_a_record_is_saved_only_by_its_user()
        {
            var d = await DesignAsync(_host);
            var (_, checkTaskId, _) = await StartAsync(_host, d, "own " + d.Stamp);
            var other = _host.AdminId + 1000;
            // report_id 0 takes the record away from the task, and executor and deal_user name the
            // handler.
            var task = "UPDATE tb_sys_workflow_task SET executor = @p1, deal_user = @p2, report_id = 0 WHERE id = @p0";
            // Counts every row in the sheet's table. The table is new for this test, so only this
            // test's records are counted.
            var records = $"SELECT count(*) FROM \"UDT_S_{d.SheetId}\"";
            // A task given to another user, with no record yet, is not saved by the caller.
            _host.Scalar(task, checkTaskId, $",{other},", other);
            // The save is refused with 409. No record is added, the handler stays the other user,
            // and the task stays pending.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Put, $"api/v1/workflowtasks/{checkTaskId}", d.Form("not mine " + d.Stamp), designer: false)).StatusCode);
            Assert.Equal(1, Count(_host, records));
            Assert.Equal(other, Count(_host, "SELECT deal_user FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));
            Assert.Equal((int)WorkflowTaskState.Pending, Count(_host, "SELECT status FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));
            // Given to the caller, it is saved as a new record.
            _host.Scalar(task, checkTaskId, $",{_host.AdminId},", 0);
            // Saved by its own executor, the task makes a second record, takes the caller as
            // deal_user and is paused.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/workflowtasks/{checkTaskId}", d.Form("mine " + d.Stamp), designer: false);
            Assert.Equal(2, Count(_host, records));
            Assert.Equal(_host.AdminId, Count(_host, "SELECT deal_user FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));
            Assert.Equal((int)WorkflowTaskState.ProcessingPaused, Count(_host, "SELECT status FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));
        }

        [Fact]
        public async Task Tasks_waiting_for_the_user_are_passed_on_in_a_batch()
        {
            // The link to end is taken by records whose title begins with "go".
            var d = await DesignAsync(_host, condition: "LIKE 'go%'");
            // One title meets the end link's condition and one does not.
            var (instanceId, checkTaskId, _) = await StartAsync(_host, d, "go " + d.Stamp);
            var (stayInstanceId, stayTaskId, _) = await StartAsync(_host, d, "stay " + d.Stamp);
            // The batch passes on each waiting task. "go …" finishes and ends its instance; "stay
            // …" stays pending with no task at end.
            await _host.CallAsync(HttpMethod.Post, "api/v1/workflowtasks/batch", new[] { checkTaskId, stayTaskId }, designer: false);
            Assert.Equal((int)WorkflowTaskState.Finished, Count(_host, "SELECT status FROM tb_sys_workflow_task WHERE id = @p0", checkTaskId));
            Assert.Equal((int)WorkflowInstanceState.Finish, Count(_host, "SELECT status FROM tb_sys_workflow_instance WHERE id = @p0", instanceId));
            Assert.Equal((int)WorkflowTaskState.Pending, Count(_host, "SELECT status FROM tb_sys_workflow_task WHERE id = @p0", stayTaskId));
            Assert.Equal(0, Count(_host, "SELECT count(*) FROM tb_sys_workflow_task WHERE instance_id = @p0 AND activity_id = @p1", stayInstanceId, d.EndId));
            // A task no longer waiting is not taken again.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Post, "api/v1/workflowtasks/batch", new[] { checkTaskId }, designer: false)).StatusCode);
        }

        [Fact]
        public async Task Clearing_a_workflows_data_removes_its_instances_and_records()
        {
            var d = await DesignAsync(_host);
            // Clearing the data of the workflow removes its instances, their tasks and their form
            // records.
            var (instanceId, _, recordId) = await StartAsync(_host, d, "clear " + d.Stamp);
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/workflows/{d.WorkflowId}/data");
            Assert.Equal(0, Count(_host, "SELECT count(*) FROM tb_sys_workflow_instance WHERE owner_id = @p0", d.WorkflowId));
            Assert.Equal(0, Count(_host, "SELECT count(*) FROM tb_sys_workflow_task WHERE instance_id = @p0", instanceId));
            Assert.Equal(0, Count(_host, $"SELECT count(*) FROM \"UDT_S_{d.SheetId}\" WHERE \"RID\" = @p0", recordId));
            // Once the designer lets the workflow go, its data is no longer the designer's to clear.
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/workflows/{d.WorkflowId}/editlock", new int[0]);
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Delete, $"api/v1/workflows/{d.WorkflowId}/data")).StatusCode);
        }

        [Fact]
        public async Task Scheduled_jobs_remind_due_tasks_and_queue_automatic_ones()
        {
            // The automatic step takes the one of its conditional directions that the record meets.
            var d = await DesignAsync(_host, condition: "LIKE 'go%'", copyCondition: "NOT LIKE 'go%'");
            var (_, dueTaskId, _) = await StartAsync(_host, d, "due " + d.Stamp);
            var (_, autoTaskId, _) = await StartAsync(_host, d, "go " + d.Stamp);
            var (_, stayTaskId, _) = await StartAsync(_host, d, "stay " + d.Stamp);
            // Backdating creation by two hours and setting alert and deadline values makes this
            // task due for the prompt job.
            _host.Scalar("UPDATE tb_sys_workflow_task SET alert_unit = 60, dead_day = 1, create_date = create_date - interval '2 hours' WHERE id = @p0", dueTaskId);
            // Making the check step automatic lets the factory job queue a job for each pending
            // check task.
            _host.Scalar("UPDATE tb_sys_workflow_activity SET is_auto = true WHERE id = @p0", d.CheckId);
            // A scope with the solution's connection key gives the solution's scheduler, on which
            // the jobs are run once straight away.
            using var scope = _host.Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
            var scheduler = scope.ServiceProvider.GetRequiredService<ICurrentScheduler>().SolutionInstance;
            // The prompt job (run every 6 minutes) marks a task past its deadline and reminds its handler.
            await scheduler.ScheduleJob(JobBuilder.Create<WorkflowJob>().Build(), TriggerBuilder.Create().StartNow().Build());
            // last_prompt reads as DBNull until the prompt job sets it; the loop polls up to 100
            // times, 100 ms apart.
            for (var i = 0; i < 100 && _host.Scalar("SELECT last_prompt FROM tb_sys_workflow_task WHERE id = @p0", dueTaskId) is DBNull; i++) await Task.Delay(100);
            Assert.Equal(true, _host.Scalar("SELECT is_expired FROM tb_sys_workflow_task WHERE id = @p0", dueTaskId));
            // The reminder is a message to the admin with sender 0, sent at the time stored as
            // last_prompt.
            Assert.Equal(1, Count(_host, "SELECT count(*) FROM tb_sys_message m JOIN tb_sys_workflow_task t ON m.send_time = t.last_prompt WHERE t.id = @p0 AND m.receiver = @p1 AND m.sender = 0", dueTaskId, _host.AdminId));
            // The factory job (every 7 minutes, no pivot at its first run) queues a job per pending task of an automatic activity.
            await scheduler.ScheduleJob(JobBuilder.Create<WorkflowAutoFactoryJob>().Build(), TriggerBuilder.Create().StartNow().Build());
            // Queued jobs are keyed by task id within the automatic job group.
            var queued = new JobKey(autoTaskId, WorkflowAutoJob.GroupName);
            for (var i = 0; i < 100 && !await scheduler.CheckExists(queued); i++) await Task.Delay(100);
            // The due task was queued too; its job is deleted so that only the two tasks driven
            // below run.
            await scheduler.DeleteJob(new JobKey(dueTaskId, WorkflowAutoJob.GroupName));
            // On failure, the message shows the host's last three errors.
            Assert.True(await scheduler.CheckExists(queued), string.Join("\n", _host.Errors.TakeLast(3)));
            // Run now, with a workflow designer to act as, the queued job passes the task on to end and saves.
            var designers = $"api/v1/permissions/{(int)DefaultRoles.WorkFlowDesigner}/users";
            // The admin is made a workflow designer for the queued jobs to act as; the finally
            // block takes the role away again even when an assertion fails.
            await _host.CallAsync(HttpMethod.Post, designers, new[] { new { id = _host.AdminId, state = true } });
            try
            {
                var status = "SELECT status FROM tb_sys_workflow_task WHERE id = @p0";
                // The "go" task must reach end and the "stay" task the copy step.
                foreach (var (taskId, next) in new[] { (autoTaskId, d.EndId), (stayTaskId, d.CopyId) })
                {
                    // The queued job's trigger is replaced with one that fires now, under the same
                    // task-id key.
                    await scheduler.RescheduleJob(new TriggerKey(taskId, WorkflowAutoJob.GroupName), TriggerBuilder.Create().WithIdentity(taskId, WorkflowAutoJob.GroupName).ForJob(new JobKey(taskId, WorkflowAutoJob.GroupName)).StartNow().Build());
                    for (var i = 0; i < 100 && Count(_host, status, taskId) != (int)WorkflowTaskState.Finished; i++) await Task.Delay(100);
                    Assert.True((int)WorkflowTaskState.Finished == Count(_host, status, taskId), string.Join("\n", _host.Errors.TakeLast(3)));
                    // The task made next has this task as prev_id, and it sits at the expected
                    // activity.
                    Assert.Equal(next, Count(_host, "SELECT activity_id FROM tb_sys_workflow_task WHERE prev_id = @p0", taskId));
                }
            }
            finally
            {
                // Takes the designer role away again, so later tests in the collection see the
                // admin as before.
                await _host.CallAsync(HttpMethod.Post, designers, new[] { new { id = _host.AdminId, state = false } });
            }
        }
    }
}
