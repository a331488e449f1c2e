/*
 * Integration tests for template design that drive the running solution through SolutionHost,
 * mostly over HTTP routes under api/v1, and then check each outcome by counting rows with raw SQL
 * against the same PostgreSQL database. Most tests start from NewTemplateAsync, which builds a
 * template and its master sheet's table through ITemplateRepository in a scope of its own and then
 * asks for the template's credential. Many tests then add the title and amount fields with
 * AddFieldsAsync before working on rules, formats, specifications or records that name those
 * fields. Names are made distinct with Unique because all tests in the collection share one host.
 * The owner tests create two templates and send bodies naming the wrong owner or id, to show that
 * the stored record, not the body, decides what changes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Tests.Web;
using Xunit;

namespace Renvevio.Tests.Jobs
{
    /// <summary>Groups 5 and 6: templates and forms, data specifications.</summary>
    [Collection(nameof(SolutionHost))]
    public class TemplatesTests
    {
        /// <summary>
        /// Shared fixture from the xUnit collection: every class in the SolutionHost collection
        /// receives the same instance, and xUnit runs that collection's tests one after another
        /// rather than in parallel, so the tests here see one host, one service provider and one
        /// database.
        /// </summary>
        private readonly SolutionHost _host;
        public TemplatesTests(SolutionHost host) { _host = host; }

        /// <summary>
        /// Appends the first 8 hex digits of a new GUID, formatted with "N" (32 digits, no
        /// hyphens), so "tpl" becomes for example "tpl3f2a9c1b". The tests use such names where the
        /// server refuses duplicates or where a keyword search must find exactly one match.
        /// </summary>
        private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);
        private long Count(string table, string where, params object[] values)
            => Convert.ToInt64(_host.Scalar($"SELECT count(*) FROM {table} WHERE {where}", values));
        /// <summary>
        /// Returns only the numeric status and reads no body, so tests can assert refusals such as
        /// 404 or 409 as plain numbers; a failing status is not treated as an error here.
        /// </summary>
        private async Task<int> StatusAsync(HttpMethod method, string route, object body = null)
            => (int)(await _host.SendAsync(method, route, body)).StatusCode;

        /// <summary>
        /// Makes a template with its master sheet's table as the repository does it (no route of the
        /// program creates templates): AddTemplate, UpdateTemplateTable, SaveAsync. Gives the template's
        /// and the master sheet's ids and the table's name.
        /// </summary>
        private async Task<(int Template, int Sheet, string Table)> NewTemplateAsync(string name)
        {
            // A scope of its own, so the scoped repository and connection are dropped when the
            // method returns, while the saved template stays in the database.
            using var scope = _host.Services.CreateScope();
            var sp = scope.ServiceProvider;
            // The scope's ICurrentDbConnection gets SolutionHost.Solution as its key before the
            // repository is resolved or called; FormRecords repeats this step for its own scope
            // before using the repository and the form services.
            sp.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
            var repository = sp.GetRequiredService<ITemplateRepository>();
            // Owner -1 and the host's admin as creator; CreateDate comes from the local clock.
            var template = new TemplateEntity { Name = name, Owner = -1, CreateUser = _host.AdminId, CreateDate = DateTime.Now };
            // AddTemplate is given an ITemplateBuilder from the same scope, and the next line
            // reads the sheet it left in template.Children.
            await repository.AddTemplate(template, sp.GetRequiredService<ITemplateBuilder>());
            // Single demands exactly one child, the master sheet, and throws if the builder made
            // none or more than one.
            var sheet = template.Children.Single();
            // UpdateTemplateTable is called on the master sheet before the save;
            // TemplateMakesItsTable shows that by the time this method returns the sheet's table
            // exists with one column per field.
            await repository.UpdateTemplateTable(sheet);
            // SaveAsync must report more than zero written rows, otherwise nothing would be there
            // for the credential request and the routes the tests call next.
            Assert.True(await repository.SaveAsync() > 0);
            // the designer holds the template's credential while designing it
            Assert.Equal(200, await StatusAsync(HttpMethod.Post, "api/v1/credentials", new { Type = nameof(CredentialType.Template), Target = template.Id }));
            // The ids are read after SaveAsync; the table name returned is the one the sheet
            // carries, which tests quote when they query the table directly.
            return (template.Id, sheet.Id, sheet.TableName);
        }

        /// <summary>
        /// Looks up a field's id by its physical column name (column_name), not by its display
        /// name. The tests pass "TAG", a column they expect on each fresh master sheet, so link,
        /// code and connect nodes can name a field without adding any.
        /// </summary>
        private int FieldId(int sheet, string column)
            => Convert.ToInt32(_host.Scalar("SELECT id FROM tb_sys_template_field WHERE owner_id = @p0 AND column_name = @p1", sheet, column));

        /// <summary>Calls a route and asserts a success status (200 or 204).</summary>
        private async Task Done(HttpMethod method, string route, object body = null)
        {
            // The response is kept so its body can go into the failure message.
            var response = await _host.SendAsync(method, route, body);
            // On failure the message carries the method, the route, the numeric status, the
            // response body and the host's last recorded error, if any, for example "PUT
            // api/v1/controls/7 -> 409 …".
            Assert.True(response.IsSuccessStatusCode, $"{method} {route} -> {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()} {_host.Errors.LastOrDefault()}");
        }

        /// <summary>
        /// Counts the rows of information_schema.columns whose table_name equals the given name
        /// exactly, that is the physical columns of the table (summed over schemas if the name
        /// occurs in more than one); tests compare it with the sheet's field rows.
        /// </summary>
        private long Columns(string table) => Count("information_schema.columns", "table_name = @p0", table);

        /// <summary>Adds the fields "title" (text) and "amount" (numeric) to a master sheet through api/v1/datasheets.</summary>
        private async Task<JToken> AddFieldsAsync(int template, int sheet)
            => await _host.CallAsync(HttpMethod.Post, $"api/v1/datasheets/{sheet}/datafields",
                new { Id = sheet, Owner = template, Type = (int)DataSheetType.Master, Children = new[] { Field("title", "B2"), Field("amount", "C2", 4) } });

        /// <summary>
        /// A fresh template already has a physical table: its name starts with UDT_S_ in either
        /// case, tb_sys_template_table links it to the master sheet and the template, and it has as
        /// many columns as the sheet has field rows before any field is added.
        /// </summary>
        [Fact]
        public async Task TemplateMakesItsTable()
        {
            var (template, sheet, table) = await NewTemplateAsync(Unique("tpl"));
            Assert.StartsWith("UDT_S_", table, StringComparison.OrdinalIgnoreCase);
            Assert.Equal(1, Count("tb_sys_template_table", "id = @p0 AND owner_id = @p1 AND table_name = @p2", sheet, template, table));
            // More than zero columns although no field was sent, so the table comes with columns
            // of its own.
            Assert.True(Columns(table) > 0);
            // One column per field row: fields the builder adds are counted on both sides, so a
            // field row without its column, or a column without its row, breaks the equality.
            Assert.Equal(Count("tb_sys_template_field", "owner_id = @p0", sheet), Columns(table));
        }

        /// <summary>A field of the seeded data types: 2 text, 4 numeric.</summary>
        private static object Field(string name, string range, int dataType = 2)
            => new { Name = name, FieldRange = range, DataType = dataType, BaseType = dataType == 2 ? (int)DataFieldType.Text : (int)DataFieldType.Numeric, FieldLength = 50, Scale = 2, RowState = (int)RowState.Added };

        /// <summary>
        /// Works on a sheet's fields from both sides: the master sheet gets two fields over the
        /// datasheets route, a detail sheet is created through route id 0, and then the listing,
        /// the reference check and two error cases follow.
        /// </summary>
        [Fact]
        public async Task DataSheets()
        {
            var name = Unique("ds");
            var (template, sheet, table) = await NewTemplateAsync(name);
            // fields added to the master sheet become columns of its table
            Assert.Equal(2, (await AddFieldsAsync(template, sheet)).Count());
            // The same invariant as in TemplateMakesItsTable, now including title and amount:
            // field rows and table columns grow together.
            Assert.Equal(Count("tb_sys_template_field", "owner_id = @p0", sheet), Columns(table));
            // The listing is read back with designer set to false and must contain the numeric
            // field by its display name.
            var fields = await _host.CallAsync(HttpMethod.Get, $"api/v1/datasheets/{sheet}/datafields", designer: false);
            Assert.Contains(fields, e => e.Value<string>("name") == "amount");
            // a detail sheet of its own gets a table of its own
            var detail = await _host.CallAsync(HttpMethod.Post, "api/v1/datasheets/0/datafields",
                new { Owner = template, Type = (int)DataSheetType.Detail, Name = Unique("detail"), Children = new[] { Field("line", "B5", 4) } });
            // The response to the new sheet carries the id and the tableName it was given.
            var detailTable = detail.Value<string>("tableName");
            // Detail tables start with UDT_M_, checked case sensitively here, where the master
            // table starts with UDT_S_.
            Assert.StartsWith("UDT_M_", detailTable);
            // More than one column although the detail sheet was sent with the single field line,
            // so its table holds columns beyond the fields sent.
            Assert.True(Columns(detailTable) > 1);
            var list = await _host.CallAsync(HttpMethod.Get, $"api/v1/datasheets?owner={template}&detail=true", designer: false);
            // Assert.Equal on sequences also checks order: with detail=true the listing has the
            // master sheet first, then the detail sheet, and nothing else for this template.
            Assert.Equal(new[] { sheet, detail.Value<int>("id") }, list.Select(e => e.Value<int>("id")));
            // 204 with no body: nothing refers to this sheet yet.
            Assert.Equal(204, await StatusAsync(HttpMethod.Get, $"api/v1/datasheets/{sheet}/reference"));
            // a field whose name is taken, a sheet that does not exist
            Assert.Equal(409, await StatusAsync(HttpMethod.Post, $"api/v1/datasheets/{sheet}/datafields",
                new { Id = sheet, Owner = template, Type = (int)DataSheetType.Master, Children = new[] { Field("title", "D2") } }));
            // 999999 is taken as an id that no sheet has.
            Assert.Equal(404, await StatusAsync(HttpMethod.Get, "api/v1/datasheets/999999/datafields"));
        }

        /// <summary>
        /// A form's record in the master sheet's own table. FormSheetController
        /// (api/v1/templates/{templateId}/forms/{rid}) holds no action, so the route answers 404 and the
        /// record goes through the services the program's form writers use: IFormDataService and ITableStorage.
        /// </summary>
        [Fact]
        public async Task FormRecords()
        {
            var (template, sheet, table) = await NewTemplateAsync(Unique("form"));
            await AddFieldsAsync(template, sheet);
            Assert.Equal(404, await StatusAsync(HttpMethod.Get, $"api/v1/templates/{template}/forms/0"));

            // A new scope for the form services; its connection key is set first, as in
            // NewTemplateAsync, and the same scope serves both templates of this test.
            using var scope = _host.Services.CreateScope();
            var sp = scope.ServiceProvider;
            sp.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
            // The projections copy only what the form services are given here: the sheet's id,
            // owner, table, name and type, and each field's id, owner, physical column, name, base
            // type, length, scale and primary-key flag. Single below requires the template to have
            // exactly one sheet.
            var sheets = await sp.GetRequiredService<ITemplateRepository>().GetTemplateSheetAndFieldsAsync(e => e.Owner == template,
                e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, TableName = e.TableName, Name = e.Name, Type = e.Type },
                e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, Column = e.Column, Name = e.Name, BaseType = e.BaseType, FieldLength = e.FieldLength, Scale = e.Scale, PrimaryKey = e.PrimaryKey });
            var fields = sheets.Single().Children;
            // Single by display name fails if title or amount is missing or appears twice.
            var title = fields.Single(e => e.Name == "title");
            var amount = fields.Single(e => e.Name == "amount");
            // The admin's profile, cast to UserContext, is handed to each Process call below.
            var profile = (UserContext)await sp.GetRequiredService<ILoginService>().GetProfileAsync(_host.AdminId);
            var forms = sp.GetRequiredService<IFormDataService>();
            var storage = sp.GetRequiredService<ITableStorage>();
            // Builds the input the form services take: one DataTable named after the sheet id,
            // with one column per field named after the field id, in the order of fields. Values
            // go into the row by position, so the first value fills the first field's column, and
            // columns beyond the values passed stay empty. With more than two values an "id"
            // column is appended after all the field columns.
            System.Data.DataSet Input(params object[] values)
            {
                var input = new System.Data.DataSet();
                var rows = input.Tables.Add(sheet.ToString());
                foreach (var field in fields) rows.Columns.Add(field.Id.ToString());
                if (values.Length > 2) rows.Columns.Add("id");
                rows.Rows.Add(values);
                return input;
            }
            // Filter text for Count with the record id as @p0 and the expected value as @p1; RID
            // and the column are double-quoted so PostgreSQL matches them with their case instead
            // of folding them to lower case.
            string Where(string column) => $"\"RID\" = @p0 AND \"{column}\" = @p1";

            // ProcessAddFormAsync turns the DataSet into what SaveChangesAsync takes, and
            // SaveChangesAsync with DataRowState.Added inserts it; the tuple's first item is the
            // new record id, the third an error text, shown together with the host's last two
            // errors when the id is not positive.
            var (recordId, _, error) = await storage.SaveChangesAsync(sheets, await forms.ProcessAddFormAsync(sheets, Input("first", "12.345"), profile), System.Data.DataRowState.Added);
            Assert.True(recordId > 0, error + string.Join("\n", _host.Errors.TakeLast(2)));
            Assert.Equal(1, Count($"\"{table}\"", Where(title.Column), recordId, "first"));
            // Scale 2 comes from Field(), so the input 12.345 is read back as 12.35: the third
            // decimal is rounded away on the way to the column.
            Assert.Equal(12.35m, Convert.ToDecimal(_host.Scalar($"SELECT \"{amount.Column}\" FROM \"{table}\" WHERE \"RID\" = @p0", recordId)));
            // GetFormDataAsync reads the record back; it is serialized to JSON text only to search
            // it for the saved title.
            Assert.Contains("first", JToken.FromObject(await storage.GetFormDataAsync(sheets, recordId)).ToString());

            // The same record again, now with DataRowState.Modified; the third value passed to
            // Input is the record id.
            var saved = await storage.SaveChangesAsync(sheets, await forms.ProcessUpdateFormAsync(sheets, Input("second", "1", recordId), profile), System.Data.DataRowState.Modified);
            // ModifyCount reports the changed rows, and Value becomes the failure message when
            // none changed.
            Assert.True(saved.ModifyCount > 0, saved.Value);
            Assert.Equal(1, Count($"\"{table}\"", Where(title.Column), recordId, "second"));

            // DeleteAsync takes a list of record ids and reports one deleted row here; afterwards
            // the table holds nothing under that RID.
            Assert.Equal(1, await storage.DeleteAsync(sheets, new[] { recordId }));
            Assert.Equal(0, Count($"\"{table}\"", "\"RID\" = @p0", recordId));

            // a numeric field with more than 15 decimals is saved, not refused by the rounding
            var (template2, sheet2, table2) = await NewTemplateAsync(Unique("form"));
            // The second template gets one numeric field, rate, with Scale 18 and FieldLength 30,
            // more decimals than Field() sets.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/datasheets/{sheet2}/datafields", new { Id = sheet2, Owner = template2, Type = (int)DataSheetType.Master,
                Children = new[] { new { Name = "rate", FieldRange = "B2", DataType = 4, BaseType = (int)DataFieldType.Numeric, FieldLength = 30, Scale = 18, RowState = (int)RowState.Added } } });
            // Loaded with the same repository and projections, filtered to the second template
            // only.
            var sheets2 = await sp.GetRequiredService<ITemplateRepository>().GetTemplateSheetAndFieldsAsync(e => e.Owner == template2,
                e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, TableName = e.TableName, Name = e.Name, Type = e.Type },
                e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, Column = e.Column, Name = e.Name, BaseType = e.BaseType, FieldLength = e.FieldLength, Scale = e.Scale, PrimaryKey = e.PrimaryKey });
            var rate = sheets2.Single().Children.Single(e => e.Name == "rate");
            // A DataSet built by hand with only the rate column, since Input is bound to the first
            // template's sheet and fields.
            var input2 = new System.Data.DataSet();
            input2.Tables.Add(sheet2.ToString()).Columns.Add(rate.Id.ToString());
            input2.Tables[0].Rows.Add("0.25");
            var (recordId2, _, error2) = await storage.SaveChangesAsync(sheets2, await forms.ProcessAddFormAsync(sheets2, input2, profile), System.Data.DataRowState.Added);
            Assert.True(recordId2 > 0, error2);
            // 0.25 must come back unchanged from the Scale 18 column.
            Assert.Equal(0.25m, Convert.ToDecimal(_host.Scalar($"SELECT \"{rate.Column}\" FROM \"{table2}\" WHERE \"RID\" = @p0", recordId2)));
        }

        /// <summary>
        /// A category tree through api/v1/categorys: create a root and a child, read it, rename it
        /// by JSON Patch, and delete in the order the parent rule allows.
        /// </summary>
        [Fact]
        public async Task Categorys()
        {
            var name = Unique("cat");
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/categorys", new { ParentId = 0, Type = (int)CategoryType.Template, Name = name }, expect: 201);
            var id = created.Value<int>("id");
            // ParentId 0 in the body is stored as parent_id -1 for a root category.
            Assert.Equal(1, Count("tb_sys_category", "id = @p0 AND category_name = @p1 AND parent_id = -1", id, name));
            var child = await _host.CallAsync(HttpMethod.Post, "api/v1/categorys", new { ParentId = id, Type = (int)CategoryType.Template, Name = Unique("sub") }, expect: 201);
            Assert.Equal(name, (await _host.CallAsync(HttpMethod.Get, $"api/v1/categorys/{id}", designer: false)).Value<string>("name"));
            var renamed = Unique("ren");
            // The JSON Patch body is an array with a single replace operation on /name.
            await Done(HttpMethod.Patch, $"api/v1/categorys/{id}", new JArray(new JObject { ["op"] = "replace", ["path"] = "/name", ["value"] = renamed }));
            Assert.Equal(1, Count("tb_sys_category", "id = @p0 AND category_name = @p1", id, renamed));
            // a category with children is not deleted; a missing one is not found
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/categorys/{id}", expect: 409);
            // The child goes first; once it is gone the parent has no children and its delete
            // succeeds.
            await Done(HttpMethod.Delete, $"api/v1/categorys/{child.Value<int>("id")}");
            await Done(HttpMethod.Delete, $"api/v1/categorys/{id}");
            Assert.Equal(0, Count("tb_sys_category", "id = @p0", id));
            // Reading the deleted id is expected to give 404.
            await _host.CallAsync(HttpMethod.Get, $"api/v1/categorys/{id}", designer: false, expect: 404);
        }

        /// <summary>
        /// A category created without ParentId must appear, with its id and name, in the flat list
        /// that templatecategorys gives for the query type=1&amp;tree=0&amp;template=1.
        /// </summary>
        [Fact]
        public async Task TemplateCategorys()
        {
            var name = Unique("tc");
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/categorys", new { Type = (int)CategoryType.Template, Name = name }, expect: 201)).Value<int>("id");
            var tree = await _host.CallAsync(HttpMethod.Get, "api/v1/templatecategorys?type=1&tree=0&template=1", designer: false);
            Assert.Contains(tree, e => e.Value<int>("id") == id && e.Value<string>("name") == name);
        }

        [Fact]
        public async Task DataTypes()
        {
            var types = await _host.CallAsync(HttpMethod.Get, "api/v1/datatypes", designer: false);
            // The where text "true" matches every row, so the route must list exactly as many data
            // types as the table holds.
            Assert.Equal(Count("tb_sys_datatype", "true"), types.Count());
        }

        [Fact]
        public async Task SystemVariables()
        {
            var variables = await _host.CallAsync(HttpMethod.Get, "api/v1/systemvariables", designer: false);
            // The response is a JSON object with string keys, and the value under the key "2" must
            // read admin.
            Assert.Equal("admin", variables.Value<string>("2"));
        }

        /// <summary>
        /// Serial number specs: create with prefix SN and a four-digit counter starting at 1, list,
        /// draw twice, rename, refuse a duplicate name and an advanced rule set without its counter
        /// rule, then delete.
        /// </summary>
        [Fact]
        public async Task SerialSpecs()
        {
            var name = Unique("serial");
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/serialspecs", new { Name = name, Prefix = "SN", SeqLength = 4, SeqStart = 1, State = true }, expect: 201);
            var id = created.Value<int>("id");
            Assert.Equal(1, Count("tb_sys_dataspec_serial", "id = @p0 AND serial_name = @p1", id, name));
            var list = await _host.CallAsync(HttpMethod.Get, "api/v1/serialspecs?pageIndex=0&pageSize=100");
            Assert.Contains(list, e => e.Value<int>("id") == id);
            // a serial number drawn twice gives two numbers
            var first = (await _host.CallAsync(HttpMethod.Get, $"api/v1/serialspecs/{id}/output", designer: false))["serialNumbers"].Single().ToString();
            var second = (await _host.CallAsync(HttpMethod.Get, $"api/v1/serialspecs/{id}/output", designer: false))["serialNumbers"].Single().ToString();
            // Two draws in a row must differ, so drawing moves the counter on, and both carry the
            // prefix.
            Assert.NotEqual(first, second);
            Assert.StartsWith("SN", first);
            await Done(HttpMethod.Put, $"api/v1/serialspecs/{id}", new { Id = id, Name = name + "x", Prefix = "SN", SeqLength = 4, SeqStart = 1, State = true });
            Assert.Equal(1, Count("tb_sys_dataspec_serial", "id = @p0 AND serial_name = @p1", id, name + "x"));
            // After the rename the spec owns name + "x", so a new spec with that name is refused
            // with 409.
            Assert.Equal(409, await StatusAsync(HttpMethod.Post, "api/v1/serialspecs", new { Name = name + "x", SeqLength = 4 }));
            // advanced mode without its counter rule is refused, not a server error
            Assert.Equal(400, await StatusAsync(HttpMethod.Post, "api/v1/serialspecs", new { Name = name + "y", Advanced = true, Rules = new[] { new { Type = 2 } } }));
            await Done(HttpMethod.Delete, $"api/v1/serialspecs/{id}");
            Assert.Equal(0, Count("tb_sys_dataspec_serial", "id = @p0", id));
            // Output for a deleted spec gives 404.
            Assert.Equal(404, await StatusAsync(HttpMethod.Get, $"api/v1/serialspecs/{id}/output"));
        }

        /// <summary>
        /// Switch specs pair an open and a close value, Y/N on create and 1/0 after the update; the
        /// name is stored in native_name.
        /// </summary>
        [Fact]
        public async Task SwitchSpecs()
        {
            var name = Unique("switch");
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/switchspecs", new { Name = name, OpenValue = "Y", CloseValue = "N", State = true }, expect: 201)).Value<int>("id");
            Assert.Equal(1, Count("tb_sys_dataspec_switch", "id = @p0 AND native_name = @p1 AND open_value = 'Y'", id, name));
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/switchspecs?pageSize=100"), e => e.Value<int>("id") == id);
            await Done(HttpMethod.Put, $"api/v1/switchspecs/{id}", new { Id = id, Name = name, OpenValue = "1", CloseValue = "0", State = true });
            Assert.Equal(1, Count("tb_sys_dataspec_switch", "id = @p0 AND open_value = '1'", id));
            Assert.Equal("1", (await _host.CallAsync(HttpMethod.Get, $"api/v1/switchspecs/{id}", designer: false)).Value<string>("openValue"));
            await Done(HttpMethod.Delete, $"api/v1/switchspecs/{id}");
            Assert.Equal(0, Count("tb_sys_dataspec_switch", "id = @p0", id));
            // A second delete of the same id finds nothing and answers 404.
            Assert.Equal(404, await StatusAsync(HttpMethod.Delete, $"api/v1/switchspecs/{id}"));
        }

        /// <summary>
        /// Check specs with two ordered items, stored as rows of tb_sys_dataspec_check_node owned
        /// by the spec.
        /// </summary>
        [Fact]
        public async Task CheckSpecs()
        {
            var name = Unique("check");
            var nodes = new[] { new { Item = "passed", Seq = 0, State = true }, new { Item = "refused", Seq = 1, State = true } };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/checkspecs", new { Name = name, Manual = true, State = true, CheckNode = nodes }, expect: 201)).Value<int>("id");
            Assert.Equal(1, Count("tb_sys_dataspec_check", "id = @p0", id));
            Assert.Equal(2, Count("tb_sys_dataspec_check_node", "owner_id = @p0", id));
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/checkspecs?pageSize=100"), e => e.Value<int>("id") == id);
            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/checkspecs/{id}", designer: false);
            Assert.Equal(name, read.Value<string>("name"));
            // The spec read back is changed in place and sent as the PUT body, so every other
            // value goes back exactly as the route returned it; only the first item's text
            // changes.
            read["checkNode"][0]["item"] = "accepted";
            await Done(HttpMethod.Put, $"api/v1/checkspecs/{id}", read);
            Assert.Equal(1, Count("tb_sys_dataspec_check_node", "owner_id = @p0 AND item = 'accepted'", id));
            await Done(HttpMethod.Delete, $"api/v1/checkspecs/{id}");
            Assert.Equal(0, Count("tb_sys_dataspec_check", "id = @p0", id));
        }

        /// <summary>
        /// Combo specs work like check specs, with their items in tb_sys_dataspec_combo_node and
        /// the name in combo_name.
        /// </summary>
        [Fact]
        public async Task ComboSpecs()
        {
            var name = Unique("combo");
            var nodes = new[] { new { Item = "red", Seq = 0, State = true }, new { Item = "blue", Seq = 1, State = true } };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/combospecs", new { Name = name, Manual = true, State = true, ComboNode = nodes }, expect: 201)).Value<int>("id");
            Assert.Equal(1, Count("tb_sys_dataspec_combo", "id = @p0 AND combo_name = @p1", id, name));
            Assert.Equal(2, Count("tb_sys_dataspec_combo_node", "owner_id = @p0", id));
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/combospecs?pageIndex=0&pageSize=100"), e => e.Value<int>("id") == id);
            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/combospecs/{id}", designer: false);
            // The same read, change and send-back round trip as in CheckSpecs, this time on the
            // second node.
            read["comboNode"][1]["item"] = "green";
            await Done(HttpMethod.Put, $"api/v1/combospecs/{id}", read);
            Assert.Equal(1, Count("tb_sys_dataspec_combo_node", "owner_id = @p0 AND item = 'green'", id));
            await Done(HttpMethod.Delete, $"api/v1/combospecs/{id}");
            Assert.Equal(0, Count("tb_sys_dataspec_combo", "id = @p0", id));
        }

        /// <summary>
        /// A switch spec also shows up in the dataspecs summary: the keyword search by its unique
        /// name gives exactly one row, whose specId is the switch spec's id, backed by a
        /// tb_sys_dataspec_summary row with the same name.
        /// </summary>
        [Fact]
        public async Task DataSpecs()
        {
            var name = Unique("sum");
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/switchspecs", new { Name = name, OpenValue = "Y", CloseValue = "N", State = true }, expect: 201)).Value<int>("id");
            var list = await _host.CallAsync(HttpMethod.Get, $"api/v1/dataspecs?keywords={name}&pageIndex=0", designer: false);
            Assert.Equal(id, list.Single().Value<int>("specId"));
            Assert.Equal(1, Count("tb_sys_dataspec_summary", "spec_id = @p0 AND spec_name = @p1", id, name));
        }

        [Fact]
        public async Task TemplateClassifications()
        {
            var (template, _, _) = await NewTemplateAsync(Unique("cls"));
            // Classifications are owned by the template itself, so the count below is by template
            // id.
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/templateclassifications", new { Owner = template, Name = "by title" }, expect: 201);
            var id = created.Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/templateclassifications", new { Owner = template, Name = "by amount" }, expect: 201);
            Assert.Equal(2, Count("tb_sys_classification_node", "owner_id = @p0", template));
            Assert.Equal("by title", (await _host.CallAsync(HttpMethod.Get, $"api/v1/templateclassifications/{id}", designer: false)).Value<string>("name"));
            // The update sends Seq 3 along with the new name; only the name is checked afterwards.
            await Done(HttpMethod.Put, $"api/v1/templateclassifications/{id}", new { Id = id, Owner = template, Name = "by date", Seq = 3 });
            Assert.Equal("by date", (await _host.CallAsync(HttpMethod.Get, $"api/v1/templateclassifications/{id}", designer: false)).Value<string>("name"));
            // "by amount" is still taken within this template, so a second one with that name is
            // refused with 409.
            Assert.Equal(409, await StatusAsync(HttpMethod.Post, "api/v1/templateclassifications", new { Owner = template, Name = "by amount" }));
            await Done(HttpMethod.Delete, $"api/v1/templateclassifications/{id}");
            Assert.Equal(0, Count("tb_sys_classification_node", "id = @p0", id));
        }

        /// <summary>
        /// The stored owner wins: an update whose body names the other template, through the plain
        /// or the seq route, gives 404 and changes nothing, and a body whose Id names another
        /// classification changes the one in the route and leaves the other alone.
        /// </summary>
        [Fact]
        public async Task TemplateClassificationsKeepTheirOwner()
        {
            var (template, _, _) = await NewTemplateAsync(Unique("clsO"));
            var (other, _, _) = await NewTemplateAsync(Unique("clsP"));
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templateclassifications", new { Owner = template, Name = "mine" }, expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/templateclassifications", new { Owner = template, Name = "mine too" }, expect: 201);
            var theirs = (await _host.CallAsync(HttpMethod.Post, "api/v1/templateclassifications", new { Owner = other, Name = "theirs" }, expect: 201)).Value<int>("id");
            // a body naming another owner, or another classification, than the stored one's
            Assert.Equal(404, await StatusAsync(HttpMethod.Put, $"api/v1/templateclassifications/{id}", new { Id = id, Owner = other, Name = "moved" }));
            Assert.Equal(404, await StatusAsync(HttpMethod.Put, $"api/v1/templateclassifications/{id}/seq", new { Id = id, Owner = other, Seq = 1 }));
            Assert.Equal(1, Count("tb_sys_classification_node", "id = @p0 AND owner_id = @p1 AND native_name = 'mine'", id, template));
            // Body Id is theirs, route id is id: the route decides, so id is renamed and theirs
            // keeps its name.
            await Done(HttpMethod.Put, $"api/v1/templateclassifications/{id}", new { Id = theirs, Owner = template, Name = "renamed" });
            Assert.Equal(1, Count("tb_sys_classification_node", "id = @p0 AND native_name = 'renamed'", id));
            Assert.Equal(1, Count("tb_sys_classification_node", "id = @p0 AND native_name = 'theirs'", theirs));
            // With the stored owner in the body the seq update goes through.
            await Done(HttpMethod.Put, $"api/v1/templateclassifications/{id}/seq", new { Id = id, Owner = template, Seq = 1 });
        }

        /// <summary>
        /// The same owner checks as for classifications, on template codes. Each code, whichever
        /// owner it has, points at the second template through TemplateId and maps the TAG field of
        /// the first template's sheet to the TAG field of the second's.
        /// </summary>
        [Fact]
        public async Task TemplateCodesKeepTheirOwner()
        {
            var (template, sheet, _) = await NewTemplateAsync(Unique("codeO"));
            var (other, otherSheet, _) = await NewTemplateAsync(Unique("codeP"));
            var nodes = new[] { new { FromField = FieldId(sheet, "TAG"), DestField = FieldId(otherSheet, "TAG"), Seq = 0 } };
            // Builds a code body; creates pass no id and so send Id 0.
            object Code(int owner, string name, int id = 0) => new { Id = id, Owner = owner, Name = name, State = true, Type = "QR", TemplateId = other, Nodes = nodes };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templatecodes", Code(template, "mine"), expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/templatecodes", Code(template, "mine too"), expect: 201);
            var theirs = (await _host.CallAsync(HttpMethod.Post, "api/v1/templatecodes", Code(other, "theirs"), expect: 201)).Value<int>("id");
            // a body naming another owner, or another code, than the stored one's
            Assert.Equal(404, await StatusAsync(HttpMethod.Put, $"api/v1/templatecodes/{id}", Code(other, "moved", id)));
            Assert.Equal(404, await StatusAsync(HttpMethod.Put, $"api/v1/templatecodes/{id}/seq", Code(other, "mine", id)));
            Assert.Equal(1, Count("tb_sys_template_code", "id = @p0 AND owner_id = @p1 AND native_name = 'mine'", id, template));
            // As with classifications, the route id decides over the body's Id.
            await Done(HttpMethod.Put, $"api/v1/templatecodes/{id}", Code(template, "renamed", theirs));
            Assert.Equal(1, Count("tb_sys_template_code", "id = @p0 AND native_name = 'renamed'", id));
            Assert.Equal(1, Count("tb_sys_template_code", "id = @p0 AND native_name = 'theirs'", theirs));
            await Done(HttpMethod.Put, $"api/v1/templatecodes/{id}/seq", Code(template, "mine", id));
        }

        /// <summary>
        /// The same owner checks on template labels, whose Origin and Option are sent as empty JSON
        /// objects in text.
        /// </summary>
        [Fact]
        public async Task TemplateLabelsKeepTheirOwner()
        {
            var (template, _, _) = await NewTemplateAsync(Unique("lblO"));
            var (other, _, _) = await NewTemplateAsync(Unique("lblP"));
            object Label(int owner, string name, int id = 0) => new { Id = id, Owner = owner, Name = name, State = true, Origin = "{}", Option = "{}" };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templatelabels", Label(template, "mine"), expect: 201)).Value<int>("id");
            var theirs = (await _host.CallAsync(HttpMethod.Post, "api/v1/templatelabels", Label(other, "theirs"), expect: 201)).Value<int>("id");
            // a body naming another owner, or another label, than the stored one's
            Assert.Equal(404, await StatusAsync(HttpMethod.Put, $"api/v1/templatelabels/{id}", Label(other, "moved", id)));
            Assert.Equal(1, Count("tb_sys_template_label", "id = @p0 AND owner_id = @p1 AND native_name = 'mine'", id, template));
            await Done(HttpMethod.Put, $"api/v1/templatelabels/{id}", Label(template, "renamed", theirs));
            Assert.Equal(1, Count("tb_sys_template_label", "id = @p0 AND native_name = 'renamed'", id));
            Assert.Equal(1, Count("tb_sys_template_label", "id = @p0 AND native_name = 'theirs'", theirs));
        }

        /// <summary>
        /// The same owner checks on template actions.
        /// </summary>
        [Fact]
        public async Task TemplateActionsKeepTheirOwner()
        {
            var (template, _, _) = await NewTemplateAsync(Unique("actO"));
            var (other, _, _) = await NewTemplateAsync(Unique("actP"));
            object Act(int owner, string name, int id = 0) => new { Id = id, Owner = owner, Name = name, Alias = name, State = true, Position = 1 };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templateactions", Act(template, "mine"), expect: 201)).Value<int>("id");
            var theirs = (await _host.CallAsync(HttpMethod.Post, "api/v1/templateactions", Act(other, "theirs"), expect: 201)).Value<int>("id");
            // a body naming another owner, or another action, than the stored one's
            Assert.Equal(404, await StatusAsync(HttpMethod.Put, $"api/v1/templateactions/{id}", Act(other, "moved", id)));
            // The seq body carries only the id, the owner and the new seq.
            Assert.Equal(404, await StatusAsync(HttpMethod.Put, $"api/v1/templateactions/{id}/seq", new { Id = id, Owner = other, Seq = 0 }));
            Assert.Equal(1, Count("tb_sys_template_action", "id = @p0 AND owner_id = @p1 AND native_name = 'mine'", id, template));
            await Done(HttpMethod.Put, $"api/v1/templateactions/{id}", Act(template, "renamed", theirs));
            Assert.Equal(1, Count("tb_sys_template_action", "id = @p0 AND native_name = 'renamed'", id));
            Assert.Equal(1, Count("tb_sys_template_action", "id = @p0 AND native_name = 'theirs'", theirs));
            await Done(HttpMethod.Put, $"api/v1/templateactions/{id}/seq", new { Id = id, Owner = template, Seq = 0 });
        }

        /// <summary>
        /// Actions on one template: two created, counted together with the reserved one, read,
        /// renamed and deleted.
        /// </summary>
        [Fact]
        public async Task TemplateActions()
        {
            var (template, _, _) = await NewTemplateAsync(Unique("act"));
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templateactions", new { Owner = template, Name = "approve", Alias = "Approve", State = true, Position = 1 }, expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/templateactions", new { Owner = template, Name = "reject", Alias = "Reject", State = true, Position = 1 }, expect: 201);
            // the reserved query action that every template gets, and the two new ones
            Assert.Equal(3, Count("tb_sys_template_action", "owner_id = @p0", template));
            Assert.Equal("approve", (await _host.CallAsync(HttpMethod.Get, $"api/v1/templateactions/{id}", designer: false)).Value<string>("name"));
            await Done(HttpMethod.Put, $"api/v1/templateactions/{id}", new { Id = id, Owner = template, Name = "approve all", Alias = "Approve", State = true, Position = 1 });
            Assert.Equal(1, Count("tb_sys_template_action", "id = @p0 AND native_name = 'approve all'", id));
            await Done(HttpMethod.Delete, $"api/v1/templateactions/{id}");
            Assert.Equal(0, Count("tb_sys_template_action", "id = @p0", id));
            Assert.Equal(404, await StatusAsync(HttpMethod.Get, $"api/v1/templateactions/{id}"));
        }

        /// <summary>
        /// Labels on one template; Origin and Option are JSON text, and the update changes Option
        /// to {"w":1} along with the name.
        /// </summary>
        [Fact]
        public async Task TemplateLabels()
        {
            var (template, _, _) = await NewTemplateAsync(Unique("lbl"));
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templatelabels", new { Owner = template, Name = "small", State = true, Origin = "{}", Option = "{}" }, expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/templatelabels", new { Owner = template, Name = "large", State = true, Origin = "{}", Option = "{}" }, expect: 201);
            Assert.Equal(2, Count("tb_sys_template_label", "owner_id = @p0", template));
            await Done(HttpMethod.Put, $"api/v1/templatelabels/{id}", new { Id = id, Owner = template, Name = "tiny", State = true, Origin = "{}", Option = "{\"w\":1}" });
            Assert.Equal("tiny", (await _host.CallAsync(HttpMethod.Get, $"api/v1/templatelabels/{id}", designer: false)).Value<string>("name"));
            await Done(HttpMethod.Delete, $"api/v1/templatelabels/{id}");
            Assert.Equal(0, Count("tb_sys_template_label", "id = @p0", id));
        }

        /// <summary>
        /// A code of type QR and one of type CODE128 on the same template, both mapping its TAG
        /// field to the target template's TAG field.
        /// </summary>
        [Fact]
        public async Task TemplateCodes()
        {
            var (template, sheet, _) = await NewTemplateAsync(Unique("code"));
            var (target, targetSheet, _) = await NewTemplateAsync(Unique("codeT"));
            var nodes = new[] { new { FromField = FieldId(sheet, "TAG"), DestField = FieldId(targetSheet, "TAG"), Seq = 0 } };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templatecodes", new { Owner = template, Name = "qr", State = true, Type = "QR", TemplateId = target, Nodes = nodes }, expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/templatecodes", new { Owner = template, Name = "bar", State = true, Type = "CODE128", TemplateId = target, Nodes = nodes }, expect: 201);
            Assert.Equal(2, Count("tb_sys_template_code", "owner_id = @p0", template));
            await Done(HttpMethod.Put, $"api/v1/templatecodes/{id}", new { Id = id, Owner = template, Name = "qr2", State = true, Type = "QR", TemplateId = target, Nodes = nodes });
            Assert.Equal("qr2", (await _host.CallAsync(HttpMethod.Get, $"api/v1/templatecodes/{id}")).Value<string>("name"));
            await Done(HttpMethod.Delete, $"api/v1/templatecodes/{id}");
            Assert.Equal(0, Count("tb_sys_template_code", "id = @p0", id));
        }

        [Fact]
        public async Task TemplateConnects()
        {
            var (template, sheet, _) = await NewTemplateAsync(Unique("con"));
            var (target, targetSheet, _) = await NewTemplateAsync(Unique("conT"));
            var nodes = new[] { new { FromField = FieldId(sheet, "TAG"), DestField = FieldId(targetSheet, "TAG"), Seq = 0 } };
            // LinkNodes is nodes.Take(0): an empty sequence of the same element type, sent as an
            // empty JSON array.
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templateconnects", new { Owner = template, Name = "open", Alias = "Open", TemplateId = target, State = true, Nodes = nodes, LinkNodes = nodes.Take(0) }, expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/templateconnects", new { Owner = template, Name = "copy", Alias = "Copy", TemplateId = target, State = true, Nodes = nodes, LinkNodes = nodes.Take(0) }, expect: 201);
            // Both connects are stored with target_id set to the template named in TemplateId.
            Assert.Equal(2, Count("tb_sys_template_connect", "owner_id = @p0 AND target_id = @p1", template, target));
            await Done(HttpMethod.Put, $"api/v1/templateconnects/{id}", new { Id = id, Owner = template, Name = "open2", Alias = "Open", TemplateId = target, State = true, Nodes = nodes, LinkNodes = nodes.Take(0) });
            Assert.Equal("open2", (await _host.CallAsync(HttpMethod.Get, $"api/v1/templateconnects/{id}", designer: false)).Value<string>("name"));
            await Done(HttpMethod.Delete, $"api/v1/templateconnects/{id}");
            Assert.Equal(0, Count("tb_sys_template_connect", "id = @p0", id));
        }

        [Fact]
        public async Task TemplateLinks()
        {
            var (template, sheet, _) = await NewTemplateAsync(Unique("lnk"));
            var (target, targetSheet, _) = await NewTemplateAsync(Unique("lnkT"));
            var nodes = new[] { new { FromField = FieldId(sheet, "TAG"), DestField = FieldId(targetSheet, "TAG"), Seq = 0 } };
            // FromField is sent as text, the field id turned into a string, while the nodes carry
            // field ids as numbers.
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templatelinks", new { Owner = template, Name = "go", Alias = "Go", TemplateId = target, State = true, Nodes = nodes, FromField = FieldId(sheet, "TAG").ToString() }, expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/templatelinks", new { Owner = template, Name = "see", Alias = "See", TemplateId = target, State = true, Nodes = nodes, FromField = FieldId(sheet, "TAG").ToString() }, expect: 201);
            // Links are stored in tb_sys_template_hyperlink, counted by owner and target.
            Assert.Equal(2, Count("tb_sys_template_hyperlink", "owner_id = @p0 AND target_id = @p1", template, target));
            await Done(HttpMethod.Put, $"api/v1/templatelinks/{id}", new { Id = id, Owner = template, Name = "go2", Alias = "Go", TemplateId = target, State = true, Nodes = nodes, FromField = FieldId(sheet, "TAG").ToString() });
            Assert.Equal("go2", (await _host.CallAsync(HttpMethod.Get, $"api/v1/templatelinks/{id}", designer: false)).Value<string>("name"));
            await Done(HttpMethod.Delete, $"api/v1/templatelinks/{id}");
            Assert.Equal(0, Count("tb_sys_template_hyperlink", "id = @p0", id));
        }

        [Fact]
        public async Task TemplateLinkKeepsItsOwner()
        {
            var (template, sheet, _) = await NewTemplateAsync(Unique("lnkO"));
            var (other, otherSheet, _) = await NewTemplateAsync(Unique("lnkP"));
            var nodes = new[] { new { FromField = FieldId(sheet, "TAG"), DestField = FieldId(otherSheet, "TAG"), Seq = 0 } };
            // The link body carries no Id, so on a PUT the route alone names the link.
            object Link(int owner, string name) => new { Owner = owner, Name = name, Alias = "Go", TemplateId = other, State = true, Nodes = nodes, FromField = FieldId(sheet, "TAG").ToString() };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templatelinks", Link(template, "go"), expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/templatelinks", Link(template, "see"), expect: 201);
            // an update or a seq update naming another template as owner finds no such link
            Assert.Equal(404, await StatusAsync(HttpMethod.Put, $"api/v1/templatelinks/{id}", Link(other, "went")));
            Assert.Equal(404, await StatusAsync(HttpMethod.Put, $"api/v1/templatelinks/{id}/seq", new { Id = id, Owner = other, Seq = 1 }));
            // The refused calls left both the name go and seq 0 in place.
            Assert.Equal(1, Count("tb_sys_template_hyperlink", "id = @p0 AND owner_id = @p1 AND native_name = 'go' AND seq = 0", id, template));
            // with its own owner both go through
            await Done(HttpMethod.Put, $"api/v1/templatelinks/{id}/seq", new { Id = id, Owner = template, Seq = 1 });
            await Done(HttpMethod.Put, $"api/v1/templatelinks/{id}", Link(template, "went"));
            Assert.Equal(1, Count("tb_sys_template_hyperlink", "id = @p0 AND native_name = 'went' AND seq = 1", id));
        }

        /// <summary>
        /// Copies the permission settings of one template to two others, then deletes one copied
        /// row and checks the error cases.
        /// </summary>
        [Fact]
        public async Task TemplatePermissions()
        {
            var (from, _, _) = await NewTemplateAsync(Unique("perm"));
            var (to1, _, _) = await NewTemplateAsync(Unique("permA"));
            var (to2, _, _) = await NewTemplateAsync(Unique("permB"));
            // Scalar also runs statements that return no rows; here it marks each permission row
            // of the source template as exportable before the copy.
            _host.Scalar("UPDATE tb_sys_template_permission SET is_export = 1 WHERE owner_id = @p0", from);
            await Done(HttpMethod.Post, "api/v1/templatepermissions", new { FromTemplate = from, List = new[] { to1, to2 } });
            // Both targets now have an exportable permission row, so the flag was carried over
            // from the source.
            Assert.Equal(2, Count("tb_sys_template_permission", "owner_id IN (@p0, @p1) AND is_export = 1", to1, to2));
            // The permission row of the first target, deleted next by its id.
            var id = Convert.ToInt32(_host.Scalar("SELECT id FROM tb_sys_template_permission WHERE owner_id = @p0", to1));
            await Done(HttpMethod.Delete, $"api/v1/templatepermissions/{id}");
            Assert.Equal(0, Count("tb_sys_template_permission", "id = @p0", id));
            // A second delete of the same id answers 404.
            Assert.Equal(404, await StatusAsync(HttpMethod.Delete, $"api/v1/templatepermissions/{id}"));
            // A copy request without List is refused with 400.
            Assert.Equal(400, await StatusAsync(HttpMethod.Post, "api/v1/templatepermissions", new { FromTemplate = from }));
        }

        [Fact]
        public async Task TemplateMobiles()
        {
            var (template, _, _) = await NewTemplateAsync(Unique("mob"));
            var mobile = await _host.CallAsync(HttpMethod.Get, $"api/v1/templatemobiles/{template}", designer: false);
            // A new template starts with its mobile state off.
            Assert.False(mobile.Value<bool>("mobileState"));
            mobile["mobileState"] = true;
            mobile["mobileSubtitle"] = "on the phone";
            // The object read is changed and sent back whole.
            await Done(HttpMethod.Put, $"api/v1/templatemobiles/{template}", mobile);
            // is_mobile_active is a boolean column and serves directly as a condition.
            Assert.Equal(1, Count("tb_sys_template", "id = @p0 AND is_mobile_active AND mobile_subtitle = 'on the phone'", template));
            // The query ?type=1 reads the same state back.
            Assert.True((await _host.CallAsync(HttpMethod.Get, $"api/v1/templatemobiles/{template}?type=1", designer: false)).Value<bool>("mobileState"));
            // Template id 0 is refused with 400 rather than 404.
            Assert.Equal(400, await StatusAsync(HttpMethod.Get, "api/v1/templatemobiles/0"));
        }

        [Fact]
        public async Task TemplateFormats()
        {
            var name = Unique("fmt");
            var (template, sheet, _) = await NewTemplateAsync(name);
            await AddFieldsAsync(template, sheet);
            // Filters name the master sheet in brackets as the template name plus the sheet
            // suffix, the same form TemplateWithRowsAsync returns, and then the field by its
            // display name.
            var filter = $"[{name}_主表].[amount] > 100";
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/templateformats", new { Owner = template, Name = "big", State = true, RawFilter = filter }, expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/templateformats", new { Owner = template, Name = "small", State = true, RawFilter = $"[{name}_主表].[amount] < 1" }, expect: 201);
            Assert.Equal(2, Count("tb_sys_template_style_action", "owner_id = @p0", template));
            // ast_filter is filled on save, so the raw filter was turned into a stored form as
            // well.
            Assert.Equal(1, Count("tb_sys_template_style_action", "id = @p0 AND ast_filter IS NOT NULL", id));
            Assert.Contains("amount", (await _host.CallAsync(HttpMethod.Get, $"api/v1/templateformats/{id}")).Value<string>("rawFilter"));
            await Done(HttpMethod.Put, $"api/v1/templateformats/{id}", new { Id = id, Owner = template, Name = "huge", State = true, RawFilter = $"[{name}_主表].[amount] > 1000" });
            Assert.Equal(1, Count("tb_sys_template_style_action", "id = @p0 AND native_name = 'huge'", id));
            // moved behind the other format
            await Done(HttpMethod.Put, $"api/v1/templateformats/{id}/seq?seq=1");
            Assert.Equal(1, Count("tb_sys_template_style_action", "id = @p0 AND seq = 1", id));
            // an unknown field in the filter is refused
            Assert.Equal(409, await StatusAsync(HttpMethod.Post, "api/v1/templateformats", new { Owner = template, Name = "bad", State = true, RawFilter = $"[{name}_主表].[nothing] > 1" }));
            await Done(HttpMethod.Delete, $"api/v1/templateformats/{id}");
            Assert.Equal(0, Count("tb_sys_template_style_action", "id = @p0", id));
        }

        [Fact]
        public async Task FieldConditions()
        {
            var name = Unique("fc");
            var (template, sheet, _) = await NewTemplateAsync(name);
            await AddFieldsAsync(template, sheet);
            // The id of the amount field, looked up by display name; conditions are owned by this
            // field.
            var field = Convert.ToInt32(_host.Scalar("SELECT id FROM tb_sys_template_field WHERE owner_id = @p0 AND native_name = 'amount'", sheet));
            // A condition body: the field is its owner, the sheet and template go alongside, and
            // the same text is sent as Expression and RawExpression.
            object Condition(string title, string expression) => new { Owner = field, TableId = sheet, TemplateId = template, Name = title, State = true, Expression = expression, RawExpression = expression, AlertMessage = "too big" };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/fieldconditions", Condition("limit", $"[{name}_主表].[amount] > 100"), expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/fieldconditions", Condition("floor", $"[{name}_主表].[amount] < 0"), expect: 201);
            Assert.Equal(2, Count("tb_sys_template_field_condition", "owner_id = @p0", field));
            // The field's condition listing gives the same two.
            Assert.Equal(2, (await _host.CallAsync(HttpMethod.Get, $"api/v1/datafields/{field}/conditions", designer: false)).Count());
            Assert.Equal("limit", (await _host.CallAsync(HttpMethod.Get, $"api/v1/fieldconditions/{id}", designer: false)).Value<string>("name"));
            await Done(HttpMethod.Put, $"api/v1/fieldconditions/{id}", Condition("ceiling", $"[{name}_主表].[amount] > 1000"));
            Assert.Equal(1, Count("tb_sys_template_field_condition", "id = @p0 AND condition_name = 'ceiling'", id));
            // A row sent back as listed, moved behind the other condition.
            var row = (JObject)(await _host.CallAsync(HttpMethod.Get, $"api/v1/datafields/{field}/conditions", designer: false)).First(e => e.Value<int>("id") == id);
            row["seq"] = 1;
            await Done(HttpMethod.Put, $"api/v1/fieldconditions/{id}/seq", row);
            Assert.Equal(1, Count("tb_sys_template_field_condition", "id = @p0 AND seq = 1", id));
            await Done(HttpMethod.Delete, $"api/v1/fieldconditions/{id}");
            Assert.Equal(0, Count("tb_sys_template_field_condition", "id = @p0", id));
            // The condition left belongs to a template whose credential the designer no longer holds.
            var other = Convert.ToInt32(_host.Scalar("SELECT id FROM tb_sys_template_field_condition WHERE owner_id = @p0", field));
            // Removes the token rows with the template as target and the Template credential type,
            // the same pair NewTemplateAsync asked for; the seq update then answers 409.
            _host.Scalar("DELETE FROM tb_sys_token WHERE target = @p0 AND type = @p1", template, (int)CredentialType.Template);
            Assert.Equal(409, await StatusAsync(HttpMethod.Put, $"api/v1/fieldconditions/{other}/seq", new { Id = other, Owner = field, Seq = 0 }));
        }

        [Fact]
        public async Task FieldConditionKeepsItsField()
        {
            var name = Unique("fcO");
            var (template, sheet, _) = await NewTemplateAsync(name);
            await AddFieldsAsync(template, sheet);
            // Field id by display name on this template's master sheet.
            int FieldOf(string native) => Convert.ToInt32(_host.Scalar("SELECT id FROM tb_sys_template_field WHERE owner_id = @p0 AND native_name = @p1", sheet, native));
            // Both conditions use the amount filter; only the owner field differs.
            object Condition(string field, string title) => new { Owner = FieldOf(field), TableId = sheet, TemplateId = template, Name = title, State = true, Expression = $"[{name}_主表].[amount] > 100", RawExpression = $"[{name}_主表].[amount] > 100" };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/fieldconditions", Condition("amount", "limit"), expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/fieldconditions", Condition("title", "first"), expect: 201);
            // a seq update naming another field as owner finds no such condition, and that field's conditions keep their order
            Assert.Equal(404, await StatusAsync(HttpMethod.Put, $"api/v1/fieldconditions/{id}/seq", new { Id = id, Owner = FieldOf("title"), Seq = 0 }));
            // The condition owned by title still has seq 0 after the refused call.
            Assert.Equal(1, Count("tb_sys_template_field_condition", "owner_id = @p0 AND seq = 0", FieldOf("title")));
        }

        [Fact]
        public async Task DataSheetKeepsItsTemplate()
        {
            var (template, _, _) = await NewTemplateAsync(Unique("dsO"));
            var (other, otherSheet, _) = await NewTemplateAsync(Unique("dsP"));
            // fields sent for another template's sheet, naming this template as owner: no such sheet
            Assert.Equal(404, await StatusAsync(HttpMethod.Post, $"api/v1/datasheets/{otherSheet}/datafields",
                new { Id = otherSheet, Owner = template, Type = (int)DataSheetType.Master, Children = new[] { Field("title", "B2") } }));
            Assert.Equal(0, Count("tb_sys_template_field", "owner_id = @p0 AND native_name = 'title'", otherSheet));
            // The same fields go through once the owner matches the sheet's template.
            Assert.Equal(2, (await AddFieldsAsync(other, otherSheet)).Count());
        }

        [Fact]
        public async Task Controls()
        {
            var name = Unique("ctl");
            var (template, sheet, _) = await NewTemplateAsync(name);
            await AddFieldsAsync(template, sheet);
            // Control body with ApplyTime 1; filters begin with THIS. before the bracketed sheet
            // and field.
            object Control(string title, string filter, int id = 0) => new { Id = id, Owner = template, Name = title, State = true, Filter = filter, RawFilter = filter, Message = "refused", ApplyTime = 1 };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/controls", Control("positive", $"THIS.[{name}_主表].[amount] > 0"), expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/controls", Control("titled", $"THIS.[{name}_主表].[title] IS NOT NULL"), expect: 201);
            // Both controls are stored with apply_time 1.
            Assert.Equal(2, Count("tb_sys_control", "owner_id = @p0 AND apply_time = 1", template));
            Assert.Equal("positive", (await _host.CallAsync(HttpMethod.Get, $"api/v1/controls/{id}", designer: false)).Value<string>("name"));
            await Done(HttpMethod.Put, $"api/v1/controls/{id}", Control("non-negative", $"THIS.[{name}_主表].[amount] >= 0", id));
            Assert.Equal(1, Count("tb_sys_control", "id = @p0 AND control_name = 'non-negative'", id));
            // A JSON Patch replace of /state with false clears is_active.
            await Done(HttpMethod.Patch, $"api/v1/controls/{id}", new JArray(new JObject { ["op"] = "replace", ["path"] = "/state", ["value"] = false }));
            Assert.Equal(1, Count("tb_sys_control", "id = @p0 AND NOT is_active", id));
            await Done(HttpMethod.Delete, $"api/v1/controls/{id}");
            Assert.Equal(0, Count("tb_sys_control", "id = @p0", id));
        }

        /// <summary>
        /// Constraints are rows of tb_sys_control as well; they are sent without ApplyTime and
        /// stored with apply_time 0, which tells them apart from the controls test's rows.
        /// </summary>
        [Fact]
        public async Task Constraints()
        {
            var name = Unique("cst");
            var (template, sheet, _) = await NewTemplateAsync(name);
            await AddFieldsAsync(template, sheet);
            object Constraint(string title, string filter, int id = 0) => new { Id = id, Owner = template, Name = title, State = true, Filter = filter, RawFilter = filter, Message = "refused" };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/constraints", Constraint("positive", $"THIS.[{name}_主表].[amount] > 0"), expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, "api/v1/constraints", Constraint("titled", $"THIS.[{name}_主表].[title] IS NOT NULL"), expect: 201);
            Assert.Equal(2, Count("tb_sys_control", "owner_id = @p0 AND apply_time = 0", template));
            Assert.Equal("positive", (await _host.CallAsync(HttpMethod.Get, $"api/v1/constraints/{id}", designer: false)).Value<string>("name"));
            await Done(HttpMethod.Put, $"api/v1/constraints/{id}", Constraint("non-negative", $"THIS.[{name}_主表].[amount] >= 0", id));
            Assert.Equal(1, Count("tb_sys_control", "id = @p0 AND control_name = 'non-negative'", id));
            await Done(HttpMethod.Delete, $"api/v1/constraints/{id}");
            Assert.Equal(0, Count("tb_sys_control", "id = @p0", id));
        }

        [Fact]
        public async Task DataFields()
        {
            var (template, sheet, _) = await NewTemplateAsync(Unique("df"));
            await AddFieldsAsync(template, sheet);
            var field = Convert.ToInt32(_host.Scalar("SELECT id FROM tb_sys_template_field WHERE owner_id = @p0 AND native_name = 'title'", sheet));
            var spec = (await _host.CallAsync(HttpMethod.Post, "api/v1/switchspecs", new { Name = Unique("dfs"), OpenValue = "Y", CloseValue = "N", State = true }, expect: 201)).Value<int>("id");
            // The spec type is passed as its integer value in bodies and query strings.
            var type = (int)DataSpecification.Switch;
            // the field takes a switch rule, and the rule now has a reference
            await Done(HttpMethod.Put, $"api/v1/datafields/{field}/dataspec", new { Id = field, TemplateId = template, TableId = sheet, SpecId = spec, SpecType = type });
            // The field spec row is keyed by the field id and records the spec's id and type.
            Assert.Equal(1, Count("tb_sys_template_field_spec", "id = @p0 AND spec_id = @p1 AND spec_type = @p2", field, spec, type));
            Assert.Equal(spec, (await _host.CallAsync(HttpMethod.Get, $"api/v1/datafields/{field}/dataspec?specId={spec}&specType={type}")).Value<int>("specId"));
            // The spec's reference listing now names the field.
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, $"api/v1/dataspecs/{spec}/reference?type={type}"), e => e.Value<int>("fieldId") == field);
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, $"api/v1/datafields/{field}/summary", designer: false), e => e.Value<int>("type") == type);
            // Nothing refers to the field itself, so the answer is 204.
            Assert.Equal(204, await StatusAsync(HttpMethod.Get, $"api/v1/datafields/{field}/reference"));
            await Done(HttpMethod.Delete, $"api/v1/datafields/{field}/dataspec?specId={spec}&specType={type}");
            Assert.Equal(0, Count("tb_sys_template_field_spec", "id = @p0", field));
            Assert.Equal(404, await StatusAsync(HttpMethod.Get, $"api/v1/datafields/{field}/dataspec?specId={spec}&specType={type}"));
            // 999999 is taken as an id that no field has.
            Assert.Equal(404, await StatusAsync(HttpMethod.Get, "api/v1/datafields/999999/reference"));
        }

        /// <summary>A template with the fields "title" and "amount" and two rows in its table.</summary>
        private async Task<(int Template, int Sheet, string SheetName, string Table)> TemplateWithRowsAsync(string name)
        {
            var (template, sheet, table) = await NewTemplateAsync(name);
            await AddFieldsAsync(template, sheet);
            // Maps a display name to the physical column the field was given.
            string Column(string field) => (string)_host.Scalar("SELECT column_name FROM tb_sys_template_field WHERE owner_id = @p0 AND native_name = @p1", sheet, field);
            // Inserts two rows straight into the table, RID 1 alpha 10 and RID 2 beta 20; each
            // call makes a new table, so these RIDs do not clash.
            foreach (var (rid, title, amount) in new[] { (1, "alpha", 10m), (2, "beta", 20m) })
            {
                _host.Scalar($"INSERT INTO \"{table}\" (\"RID\", \"{Column("title")}\", \"{Column("amount")}\") VALUES (@p0, @p1, @p2)", rid, title, amount);
            }
            // The sheet name as filters and sources write it: the template name followed by the
            // suffix.
            return (template, sheet, name + "_主表", table);
        }

        [Fact]
        public async Task ListSpecs()
        {
            var name = Unique("ls");
            var (_, sheet, sheetName, table) = await TemplateWithRowsAsync(name);
            // Column body: OrderBy is 1 only for seq 0, so title orders the list and amount does
            // not.
            object Column(string field, int seq) => new { Name = field, RawExpression = $"[{sheetName}].[{field}]", Seq = seq, OrderBy = seq == 0 ? 1 : 0 };
            // One source, the master sheet's table under its written name, and no relations.
            object List(string title, int id = 0) => new { Id = id, Name = title, State = true, Sources = new[] { new { TableId = sheet, TableName = table, NativeName = sheetName } }, Relations = new object[0], Columns = new[] { Column("title", 0), Column("amount", 1) } };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/listspecs", List(name), expect: 201)).Value<int>("id");
            Assert.Equal(1, Count("tb_sys_dataspec_list", "id = @p0", id));
            Assert.Equal(2, Count("tb_sys_dataspec_list_field", "owner_id = @p0", id));
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/listspecs?pageSize=100"), e => e.Value<int>("id") == id);
            Assert.Equal(2, (await _host.CallAsync(HttpMethod.Get, $"api/v1/listspecs/{id}", designer: false))["columns"].Count());
            // The output is paged through the query string with an empty object as body, and the
            // second inserted row must appear in it.
            var output = await _host.CallAsync(HttpMethod.Post, $"api/v1/listspecs/{id}/output?pageIndex=1&pageSize=10", new JObject(), designer: false);
            Assert.Contains("beta", output.ToString());
            await Done(HttpMethod.Put, $"api/v1/listspecs/{id}", List(name + "x", id));
            Assert.Equal(1, Count("tb_sys_dataspec_list", "id = @p0 AND list_name = @p1", id, name + "x"));
            await Done(HttpMethod.Delete, $"api/v1/listspecs/{id}");
            Assert.Equal(0, Count("tb_sys_dataspec_list", "id = @p0", id));
        }

        [Fact]
        public async Task Specs_whose_query_does_not_translate_are_refused_with_the_error()
        {
            var (_, sheet, sheetName, table) = await TemplateWithRowsAsync(Unique("tr"));
            // The filter holds a subquery in its IN list; both the combo and the tree spec built
            // on it are expected to be refused with 409.
            var filter = $"[{sheetName}].[title] IN (SELECT [{sheetName}].[title] FROM 本报表.[{sheetName}])";
            // ValueFieldId takes two lookups: the display name title gives its column name, which
            // FieldId turns into the field id.
            var combo = new { Name = Unique("c"), SourceType = true, TableId = sheet, ValueFieldId = FieldId(sheet, (string)_host.Scalar("SELECT column_name FROM tb_sys_template_field WHERE owner_id = @p0 AND native_name = 'title'", sheet)), State = true, RawFilter = filter };
            Assert.Equal(409, await StatusAsync(HttpMethod.Post, "api/v1/combospecs", combo));
            var tree = new { Name = Unique("t"), State = true, RawFilter = filter, Sources = new[] { new { TableId = sheet, TableName = table, NativeName = sheetName } }, Relations = new object[0],
                Columns = new[] { new { Name = "title", RawExpression = $"[{sheetName}].[title]", Seq = 0, Child = true, Show = true, Level = 1 } } };
            Assert.Equal(409, await StatusAsync(HttpMethod.Post, "api/v1/treespecs", tree));
        }

        [Fact]
        public async Task TreeSpecs()
        {
            var name = Unique("ts");
            var (_, sheet, sheetName, table) = await TemplateWithRowsAsync(name);
            // Column body: title is marked as child, amount as parent, both shown at level 1.
            object Column(string field, int seq, bool parent, bool child) => new { Name = field, RawExpression = $"[{sheetName}].[{field}]", Seq = seq, Parent = parent, Child = child, Show = true, Level = 1 };
            object Tree(string title, int id = 0) => new { Id = id, Name = title, State = true, Sources = new[] { new { TableId = sheet, TableName = table, NativeName = sheetName } }, Relations = new object[0], Columns = new[] { Column("title", 0, false, true), Column("amount", 1, true, false) } };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/treespecs", Tree(name), expect: 201)).Value<int>("id");
            Assert.Equal(1, Count("tb_sys_dataspec_tree", "id = @p0 AND native_name = @p1", id, name));
            Assert.Equal(2, Count("tb_sys_dataspec_tree_field", "owner_id = @p0", id));
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/treespecs?pageSize=100"), e => e.Value<int>("id") == id);
            Assert.Equal(2, (await _host.CallAsync(HttpMethod.Get, $"api/v1/treespecs/{id}", designer: false))["columns"].Count());
            // The tree output is read with GET, unlike the list output, and must contain the first
            // inserted row.
            Assert.Contains("alpha", (await _host.CallAsync(HttpMethod.Get, $"api/v1/treespecs/{id}/output?pageIndex=1&pageSize=10", designer: false)).ToString());
            await Done(HttpMethod.Put, $"api/v1/treespecs/{id}", Tree(name + "x", id));
            Assert.Equal(1, Count("tb_sys_dataspec_tree", "id = @p0 AND native_name = @p1", id, name + "x"));
            await Done(HttpMethod.Delete, $"api/v1/treespecs/{id}");
            Assert.Equal(0, Count("tb_sys_dataspec_tree", "id = @p0", id));
        }

        [Fact]
        public async Task UniqueFieldsGetTheirUniqueConstraint()
        {
            var (template, _, _) = await NewTemplateAsync(Unique("uq"));
            // Returns an array with one text field marked Unique, ready to be the Children of a
            // sheet body.
            object Code(string name) => new[] { new { Name = name, FieldRange = "B5", DataType = 2, BaseType = (int)DataFieldType.Text, FieldLength = 50, Unique = true, RowState = (int)RowState.Added } };
            // The detail sheet is created through route id 0, and its id is taken from the
            // response.
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/datasheets/0/datafields",
                new { Owner = template, Type = (int)DataSheetType.Detail, Name = Unique("detail"), Children = Code("code") })).Value<int>("id");
            // the field added later to the sheet too
            await _host.CallAsync(HttpMethod.Post, $"api/v1/datasheets/{id}/datafields", new { Id = id, Owner = template, Type = (int)DataSheetType.Detail, Children = Code("code2") });
            // Both fields, the one sent with the new sheet and the one added later, need a unique
            // constraint named AK_ followed by the sheet id and the field id, for example
            // AK_12_345 for sheet 12 and field 345; contype 'u' is PostgreSQL's mark for a unique
            // constraint.
            foreach (var name in new[] { "code", "code2" })
            {
                var field = _host.Scalar("SELECT id FROM tb_sys_template_field WHERE owner_id = @p0 AND native_name = @p1", id, name);
                Assert.Equal(1, Count("pg_constraint", "contype = 'u' AND conname = @p0", $"AK_{id}_{field}"));
            }
        }
    }
}
