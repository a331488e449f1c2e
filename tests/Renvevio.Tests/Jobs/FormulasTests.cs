/*
 * Builds throwaway templates straight through the program's repositories, then drives the
 * write-formula, function, command, information, view, view-combine and strategy routes over them
 * and checks the effects in the sheet tables with SQL. MakeSheetAsync creates a template whose
 * master sheet gets two added fields, fills the sheet's table with the given records numbered from
 * 1, and takes the template's lock. It returns a Sheet holding the ids and names that the request
 * bodies need. Formula, View and Source shape those bodies, and Sheet.Field writes the bracketed
 * field references the expressions use. Expected values follow from the records each test inserts,
 * so every assertion can be traced by hand.
 */
using System;
using System.Linq;
using System.Net;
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
    /// <summary>
    /// Formulas, functions, commands, information, views and strategies (job groups 7, 8, 9) over
    /// a template whose master sheet has records: expressions in the product's language go through
    /// 006's parser and the PostgreSQL translator and run on the sheet's table.
    /// </summary>
    [Collection(nameof(SolutionHost))]
    public class FormulasTests
    {
        /// <summary>
        /// The host shared by the collection; sheets made here stay in its database after the test.
        /// </summary>
        private readonly SolutionHost _host;
        public FormulasTests(SolutionHost host) { _host = host; }

        /// <summary>A template whose master sheet has 名称 (text) and 金额 (numeric), its table and records.</summary>
        internal sealed class Sheet
        {
            /// <summary>
            /// Ids assigned when the template is saved; NameFieldId and AmountFieldId belong to the
            /// two added fields.
            /// </summary>
            public int TemplateId, SheetId, NameFieldId, AmountFieldId;
            /// <summary>
            /// Table is the sheet's database table; Name is the sheet's name as expressions refer
            /// to it.
            /// </summary>
            public string Table, Name;
            /// <summary>
            /// For a sheet named X, Field("金额") gives "[X].[金额]", the reference form the filters
            /// and expressions below use.
            /// </summary>
            public string Field(string field) => $"[{Name}].[{field}]";
        }

        /// <summary>The program's builder makes the master sheet and its reserved fields; this adds two fields after it.</summary>
        private sealed class FieldsBuilder : ITemplateBuilder
        {
            private readonly ITemplateBuilder _inner;
            private readonly DataFieldEntity[] _fields;
            public FieldsBuilder(ITemplateBuilder inner, DataFieldEntity[] fields) { _inner = inner; _fields = fields; }
            public INameGeneratorFactory NameGeneratorFactory => _inner.NameGeneratorFactory;
            /// <summary>
            /// The inner builder runs first, so the two fields go into the first child's field list
            /// after the reserved fields it made.
            /// </summary>
            public void BuildMaster(TemplateEntity entity) { _inner.BuildMaster(entity); foreach (var f in _fields) entity.Children[0].Children.Add(f); }
            public void BuildSheet(DataSheetEntity entity) => _inner.BuildSheet(entity);
        }

        /// <summary>
        /// The template routes are another group's (and not in the program yet): the template, its
        /// table and records are made through the program's repository, then the designer takes
        /// the template's lock through api/v1/credentials as it does before editing.
        /// </summary>
        internal static async Task<Sheet> MakeSheetAsync(SolutionHost host, string prefix, params (string name, decimal amount)[] records)
        {
            // A scope of its own holds the repository and the connection for this method and
            // releases them when it is disposed at the end.
            using var scope = host.Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
            var sp = scope.ServiceProvider;
            // The connection key is set to the solution before any repository is resolved from the
            // scope.
            sp.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
            var repository = sp.GetRequiredService<ITemplateRepository>();
            // The name is the prefix plus six hex characters of a new GUID, so repeated runs do
            // not clash.
            var template = new TemplateEntity { Name = prefix + Guid.NewGuid().ToString("N").Substring(0, 6), CreateUser = host.AdminId, CreateDate = DateTime.Now };
            var fields = new[]
            {
                new DataFieldEntity { Name = "名称", Column = "F_NAME", BaseType = (int)DataFieldType.Text, DbType = (int)System.Data.DbType.String, FieldLength = 50 },
                new DataFieldEntity { Name = "金额", Column = "F_AMOUNT", BaseType = (int)DataFieldType.Numeric, DbType = (int)System.Data.DbType.Decimal, FieldLength = 18, Scale = 2 },
            };
            // Built with FieldsBuilder, the template has exactly one sheet, which Single on the
            // next line requires.
            await repository.AddTemplate(template, new FieldsBuilder(sp.GetRequiredService<ITemplateBuilder>(), fields));
            var sheet = template.Children.Single();
            // Creates the sheet's table in the database; SaveAsync must then write at least one
            // row.
            await repository.UpdateTemplateTable(sheet);
            Assert.True(await repository.SaveAsync() > 0);
            var rid = 0;
            // Records get RID 1, 2, ... in the order given, with the admin as filler and the
            // current time as fill date.
            foreach (var (name, amount) in records)
            {
                host.Scalar($"INSERT INTO \"{sheet.TableName}\" (\"RID\", \"F_NAME\", \"F_AMOUNT\", \"FILLUSERID\", \"FILLDATE\") VALUES (@p0, @p1, @p2, @p3, now())", ++rid, name, amount, host.AdminId);
            }
            // Takes the template's lock as the designer does before editing; the key is not kept,
            // so the lock stays held.
            await LockAsync(host, "Template", template.Id);
            // The field ids are read after the save, from the same entity objects handed to the
            // builder.
            return new Sheet { TemplateId = template.Id, SheetId = sheet.Id, NameFieldId = fields[0].Id, AmountFieldId = fields[1].Id, Table = sheet.TableName, Name = sheet.Name };
        }

        /// <summary>The designer's lock on an object (api/v1/credentials); its key releases it.</summary>
        private static async Task<string> LockAsync(SolutionHost host, string type, int target)
        {
            // The body names the object type and target id; a 200 answer carries the lock's key as
            // a JSON string.
            var response = await host.SendAsync(HttpMethod.Post, "api/v1/credentials", new { Type = type, Target = target });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Trimming the quotes leaves the bare key that DELETE api/v1/credentials/{key} takes.
            return (await response.Content.ReadAsStringAsync()).Trim('"');
        }

        /// <summary>
        /// The amount of the record with that name, or null when no record has it.
        /// </summary>
        private object Amount(Sheet s, string name) => _host.Scalar($"SELECT \"F_AMOUNT\" FROM \"{s.Table}\" WHERE \"F_NAME\" = @p0", name);

        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// The source entry that a formula, view or data source lists for one sheet.
        /// </summary>
        private static object Source(Sheet s) => new { TableId = s.SheetId, TableName = s.Table, NativeName = s.Name };

        /// <summary>
        /// Sets 金额 to 金额 * 2 on the records the filter picks and runs only when invoked by hand; a
        /// null filter picks every record.
        /// </summary>
        internal static object Formula(Sheet s, string name, string filter, WriteFormulaType type = WriteFormulaType.Update) => new
        {
            Owner = s.TemplateId, Type = (int)type, Name = name, WriteType = (int)WriteType.UpdateRecord,
            ApplyTime = (int)ApplyTiming.ManualExecute, TargetId = s.SheetId, State = true, RawFilter = filter,
            Columns = new[] { new { FieldId = s.AmountFieldId, RawExpression = s.Field("金额") + " * 2" } },
            Sources = new[] { Source(s) }, Relations = new object[0],
        };

        [Fact]
        public async Task Writeformulas_update_the_records_their_filter_picks()
        {
            // Two records: a with 10 and b with 20.
            var s = await MakeSheetAsync(_host, "w", ("a", 10m), ("b", 20m));
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/writeformulas", Formula(s, "double a", s.Field("名称") + " = 'a'"), expect: 201);
            var id = created.Value<int>("id");
            // Saving parses the formula, so the stored AST column is filled.
            Assert.NotNull(_host.Scalar("SELECT ast_query FROM tb_sys_update_formula WHERE id = @p0", id));

            await _host.CallAsync(HttpMethod.Post, $"api/v1/writeformulas/{id}/invoke?templateId={s.TemplateId}", new { });
            // Only a matched the filter, so 10 became 20; b keeps its own 20.
            Assert.Equal(20m, Amount(s, "a"));
            Assert.Equal(20m, Amount(s, "b"));

            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/writeformulas/{id}");
            // The filter comes back as written, with its quotes not doubled.
            Assert.Contains("'a'", read.Value<string>("rawFilter"));
            Assert.DoesNotContain("''a''", read.Value<string>("rawFilter"));
            // Each column read back names its target column, here F_AMOUNT.
            Assert.Equal("F_AMOUNT", read["columns"][0].Value<string>("fieldName"));
            // Listing by owner and timing finds only this formula, since the template is new.
            var list = await _host.CallAsync(HttpMethod.Get, $"api/v1/writeformulas?owner={s.TemplateId}&timing={(int)ApplyTiming.ManualExecute}", designer: false);
            Assert.Equal(id, list.Single().Value<int>("id"));

            // The object GET returned is edited and put back, so PUT accepts what GET gives.
            read["name"] = "double b";
            read["rawFilter"] = s.Field("名称") + " = 'b'";
            await _host.CallAsync(HttpMethod.Put, $"api/v1/writeformulas/{id}", read);
            await _host.CallAsync(HttpMethod.Post, $"api/v1/writeformulas/{id}/invoke?templateId={s.TemplateId}", new { });
            // Now b matches: 20 * 2 = 40.
            Assert.Equal(40m, Amount(s, "b"));
            Assert.Equal("double b", _host.Scalar("SELECT formula_name FROM tb_sys_update_formula WHERE id = @p0", id));

            // The functions go by their Chinese names too (四舍五入 is ROUND, 转大写 UPPER).
            read = await _host.CallAsync(HttpMethod.Get, $"api/v1/writeformulas/{id}");
            // The amount becomes 四舍五入(金额 / 3, 1), and a second column sets 名称 to 转大写 of itself,
            // both on the records named b.
            read["columns"][0]["rawExpression"] = "四舍五入(" + s.Field("金额") + " / 3, 1)";
            ((JArray)read["columns"]).Add(new JObject { ["fieldId"] = s.NameFieldId, ["rawExpression"] = "转大写(" + s.Field("名称") + ")" });
            await _host.CallAsync(HttpMethod.Put, $"api/v1/writeformulas/{id}", read);
            await _host.CallAsync(HttpMethod.Post, $"api/v1/writeformulas/{id}/invoke?templateId={s.TemplateId}", new { });
            // b held 40, so 40 / 3 = 13.33 rounds to 13.3, and its name is now B, so the lookup
            // uses B.
            Assert.Equal(13.3m, Amount(s, "B"));

            await _host.CallAsync(HttpMethod.Delete, $"api/v1/writeformulas/{id}", expect: 204);
            // Deleting the formula removes its column rows too.
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_update_formula_field WHERE owner_id = @p0", id));
            // The updates and the delete are logged as two operations.
            Assert.Equal(2L, _host.Scalar("SELECT count(DISTINCT log_what) FROM tb_sys_log WHERE ref_id = @p0 AND ref_name = 'double b'", id));
        }

        [Fact]
        public async Task Writeformulas_refuse_a_bad_formula_and_a_disabled_one()
        {
            var s = await MakeSheetAsync(_host, "x", ("a", 10m));
            // An empty name is answered 400.
            var unnamed = await _host.SendAsync(HttpMethod.Post, "api/v1/writeformulas", Formula(s, "", null));
            Assert.Equal(HttpStatusCode.BadRequest, unnamed.StatusCode);
            // A field the sheet does not have, 没有, fails the parse with 409.
            var unknown = await _host.SendAsync(HttpMethod.Post, "api/v1/writeformulas", Formula(s, "unknown", $"[{s.Name}].[没有] = 1"));
            Assert.Equal(HttpStatusCode.Conflict, unknown.StatusCode);
            // Neither refused formula was stored for the template.
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_update_formula WHERE owner_id = @p0", s.TemplateId));

            // With no filter, this formula picks every record.
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/writeformulas", Formula(s, "all", null), expect: 201)).Value<int>("id");
            // state=0 switches the formula off, stored as is_active false.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/writeformulas/{id}/state?state=0");
            Assert.Equal(false, _host.Scalar("SELECT is_active FROM tb_sys_update_formula WHERE id = @p0", id));
            var disabled = await _host.SendAsync(HttpMethod.Post, $"api/v1/writeformulas/{id}/invoke?templateId={s.TemplateId}", new { });
            // A disabled formula is refused with 409 when invoked, and a keeps 10.
            Assert.Equal(HttpStatusCode.Conflict, disabled.StatusCode);
            Assert.Equal(10m, Amount(s, "a"));
        }

        [Fact]
        public async Task Writeformulas_add_and_delete_reports_of_another_template()
        {
            var from = await MakeSheetAsync(_host, "r", ("a", 10m));
            var to = await MakeSheetAsync(_host, "t", ("z", 1m));
            // Run by hand, the formula's own record (本报表) is the one the request carries.
            var record = new JObject { [from.SheetId.ToString()] = new JArray(new JObject { [from.AmountFieldId.ToString()] = 30 }) };
            // Both formulas target the other template and write its amount from 本报表's amount; the
            // caller picks the write type, name and filter.
            object Report(WriteType type, string name, string filter) => new
            {
                Owner = from.TemplateId, Type = (int)WriteFormulaType.Update, Name = name, WriteType = (int)type, ApplyTime = (int)ApplyTiming.ManualExecute,
                TargetId = to.TemplateId, State = true, RawFilter = filter, Relations = new object[0],
                Columns = new[] { new { FieldId = to.AmountFieldId, RawExpression = "本报表." + from.Field("金额") } },
            };

            // The filter reads 本报表's amount; the carried 30 passes 30 > 15, so one record is
            // added.
            var add = (await _host.CallAsync(HttpMethod.Post, "api/v1/writeformulas", Report(WriteType.NewReport, "copy out", "本报表." + from.Field("金额") + " > 15"), expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, $"api/v1/writeformulas/{add}/invoke?templateId={from.TemplateId}", record);
            // The target table held z; the added record makes two.
            Assert.Equal(2L, _host.Scalar($"SELECT count(*) FROM \"{to.Table}\""));
            // The added record has ISINWF set to false rather than left null.
            Assert.Equal(false, _host.Scalar($"SELECT \"ISINWF\" FROM \"{to.Table}\" WHERE \"F_AMOUNT\" = 30"));

            // Deletes the target records whose amount equals the carried 30.
            var delete = (await _host.CallAsync(HttpMethod.Post, "api/v1/writeformulas", Report(WriteType.DeleteReport, "remove", to.Field("金额") + " = 本报表." + from.Field("金额")), expect: 201)).Value<int>("id");
            await _host.CallAsync(HttpMethod.Post, $"api/v1/writeformulas/{delete}/invoke?templateId={from.TemplateId}", record);
            // Only z is left in the target table.
            Assert.Equal("z", _host.Scalar($"SELECT string_agg(\"F_NAME\", ',') FROM \"{to.Table}\""));
        }

        [Fact]
        public async Task Writeformulas_update_add_and_delete_rows_of_a_detail_sheet()
        {
            var s = await MakeSheetAsync(_host, "d", ("a", 10m));
            // The detail sheet's name is made unique, since the view and sheet names must not
            // clash across runs.
            var name = Unique("明细");
            // Posts a detail sheet under the template with one numeric field, 数量; the answer gives
            // the sheet id, its table and the field's id and column.
            var detail = await _host.CallAsync(HttpMethod.Post, "api/v1/datasheets/0/datafields", new
            {
                Owner = s.TemplateId, Type = (int)DataSheetType.Detail, Name = name, SheetName = "Sheet1", TableRange = "A5:B6", State = true,
                Children = new[] { new { Name = "数量", BaseType = (int)DataFieldType.Numeric, DataType = 4, FieldLength = 18, Scale = 2, RowState = RowState.Added, FieldRange = "A5" } },
            });
            var (sheet, table, field, column) = (detail.Value<int>("id"), detail.Value<string>("tableName"), detail["children"][0].Value<int>("id"), detail["children"][0].Value<string>("column"));
            // Two detail rows of record 1: row 1 with 数量 1 and row 2 with 数量 2.
            _host.Scalar($"INSERT INTO \"{table}\" (\"RID\", \"OBYID\", \"{column}\") VALUES (1, 1, 1), (1, 2, 2)");
            // Lists the rows as OBYID=value in row order; string_agg over no rows gives null,
            // hence the ?. before ToString.
            string Rows() => _host.Scalar($"SELECT string_agg(\"OBYID\" || '=' || \"{column}\"::int, ',' ORDER BY \"OBYID\") FROM \"{table}\"")?.ToString();
            // Creates a formula of the given write type with filter 数量 > 1 and value 数量 * 10, then
            // invokes it once; each call makes a new formula.
            async Task RunAsync(WriteType type)
            {
                var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/writeformulas", new
                {
                    Owner = s.TemplateId, Type = (int)WriteFormulaType.Update, Name = type.ToString(), WriteType = (int)type, ApplyTime = (int)ApplyTiming.ManualExecute,
                    TargetId = sheet, State = true, RawFilter = $"[{name}].[数量] > 1", Relations = new object[0],
                    Columns = new[] { new { FieldId = field, RawExpression = $"[{name}].[数量] * 10" } },
                    Sources = new[] { new { TableId = sheet, TableName = table, NativeName = name } },
                }, expect: 201)).Value<int>("id");
                await _host.CallAsync(HttpMethod.Post, $"api/v1/writeformulas/{id}/invoke?templateId={s.TemplateId}", new { });
            }

            // A detail row is matched by its record and its row number (RID, OBYID).
            await RunAsync(WriteType.UpdateRecord);
            // Only row 2 matched: 2 * 10 = 20.
            Assert.Equal("1=1,2=20", Rows());
            await RunAsync(WriteType.AddRecord);
            // Row 2, now 20, matches again, so one row is added with 20 * 10 = 200.
            Assert.Equal(3, Rows().Split(',').Length);
            Assert.EndsWith("=200", Rows());
            // the added row takes the number after the record's last one
            Assert.Equal("1=1,2=20,3=200", Rows());
            await RunAsync(WriteType.DeleteRecord);
            // The delete matches rows 2 and 3 (20 and 200), leaving row 1.
            Assert.Equal("1=1", Rows());
        }

        [Fact]
        public async Task Functions_list_the_expression_language_by_group()
        {
            var groups = await _host.CallAsync(HttpMethod.Get, "api/v1/functions", designer: false);
            // Counts the functions in every group.
            var total = groups.Sum(g => g["children"].Count());
            // count(*) comes back as a long, so the sum is cast to compare.
            Assert.Equal(_host.Scalar("SELECT count(*) FROM tb_sys_fun WHERE is_active"), (long)total);
            // The first function of the first group must read back singly with the same name.
            var first = groups.SelectMany(g => g["children"]).First();
            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/functions/{first.Value<int>("id")}", designer: false);
            Assert.Equal(first.Value<string>("funName"), read.Value<string>("funName"));
            // An unknown id is answered 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _host.SendAsync(HttpMethod.Get, "api/v1/functions/999999", designer: false)).StatusCode);
        }

        [Fact]
        public async Task Commands_check_a_filter_on_the_table_and_read_a_stored_one_back()
        {
            var s = await MakeSheetAsync(_host, "c", ("a", 10m), ("b", 20m));
            var filter = s.Field("金额") + " > 15";
            // A filter over the sheet's own fields passes the check.
            await _host.CallAsync(HttpMethod.Post, "api/v1/commands/0/check", new { Owner = s.TemplateId, Type = (int)SelfCommandType.Query, RawFilter = filter });
            var unknown = await _host.SendAsync(HttpMethod.Post, "api/v1/commands/0/check", new { Owner = s.TemplateId, Type = (int)SelfCommandType.Query, RawFilter = $"[{s.Name}].[没有] > 15" });
            Assert.Equal(HttpStatusCode.Conflict, unknown.StatusCode);
            // A lock command (Update) is checked by running it: the records its filter picks get the (boolean) lock.
            await _host.CallAsync(HttpMethod.Post, "api/v1/commands/0/check", new { Owner = s.TemplateId, Type = (int)SelfCommandType.Update, RawFilter = filter });
            // a has 10, outside the filter, so its LOCKSTATE stays null, shown as '-'; b has 20
            // and is locked.
            Assert.Equal("a:-,b:true", _host.Scalar($"SELECT string_agg(\"F_NAME\" || ':' || coalesce(\"LOCKSTATE\"::text, '-'), ',' ORDER BY \"F_NAME\") FROM \"{s.Table}\""));

            // A stored command (the template's lock filter, whose route is the templates group's),
            // parsed and kept as the program keeps it.
            int id;
            using (var scope = _host.Services.GetRequiredService<IServiceScopeFactory>().CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
                var commands = scope.ServiceProvider.GetRequiredService<ICommandRepository>();
                // The filter and the raw filter hold the same text.
                var command = new CommandEntity { Owner = s.TemplateId, TemplateId = s.TemplateId, Type = (int)SelfCommandType.Query, Filter = filter, RawFilter = filter, CreateUser = _host.AdminId, CreateDate = DateTime.Now };
                // ParseEntityAsync answers null when the filter parses.
                Assert.Null(await commands.ParseEntityAsync(command));
                await scope.ServiceProvider.GetRequiredService<ITemplateRepository>().AddTemplateLockFilter(command);
                await commands.CompressEntityAsync(command);
                Assert.True(await commands.SaveAsync() > 0);
                id = command.Id;
            }
            // The saved row holds the command's AST.
            Assert.NotNull(_host.Scalar("SELECT ast_command FROM tb_sys_command WHERE id = @p0", id));
            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/commands/{id}", designer: false);
            Assert.Contains(s.Field("金额"), read.Value<string>("rawFilter"));
            // The template name is read back as the sheet's name with _主表 removed.
            Assert.Equal(s.Name.Replace("_主表", string.Empty), read.Value<string>("templateName"));
        }

        [Fact]
        public async Task Commands_run_for_one_record_count_and_lock_only_that_record()
        {
            var s = await MakeSheetAsync(_host, "k", ("a", 10m), ("b", 20m));
            using var scope = _host.Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
            scope.ServiceProvider.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
            var commands = scope.ServiceProvider.GetRequiredService<ICommandRepository>();
            // Commands without a filter (only a having part), run for record 2 (b).
            var having = $"HAVING SUM({s.Field("金额")}) > 15";
            var count = new CommandEntity { Owner = s.TemplateId, TemplateId = s.TemplateId, Type = (int)SelfCommandType.Query, Filter = having };
            Assert.Null(await commands.ParseEntityAsync(count));
            // For record 2, b, the sum is 20 > 15, so the count is 1 and no message comes back.
            Assert.Equal((1, (string)null), await commands.ExecuteCommandEntityAstAsync(count, 2));
            var lockCommand = new CommandEntity { Owner = s.TemplateId, TemplateId = s.TemplateId, Type = (int)SelfCommandType.Update, Filter = having };
            Assert.Null(await commands.ParseEntityAsync(lockCommand));
            Assert.Null((await commands.ExecuteCommandEntityAstAsync(lockCommand, 2)).message);
            // Only record 2, b, was locked; a keeps a null lock.
            Assert.Equal("a:-,b:true", _host.Scalar($"SELECT string_agg(\"F_NAME\" || ':' || coalesce(\"LOCKSTATE\"::text, '-'), ',' ORDER BY \"F_NAME\") FROM \"{s.Table}\""));
        }

        [Fact]
        public async Task Informations_are_checked_on_the_table_kept_and_read_back()
        {
            var s = await MakeSheetAsync(_host, "i", ("a", 10m), ("b", 20m));
            // An information on the master sheet after saving: filter amount > 15, content the
            // name, and the admin as its one receiver.
            var info = new JObject
            {
                ["owner"] = s.TemplateId, ["name"] = "big amount", ["applyTime"] = (int)ApplyTiming.AfterSaving, ["targetId"] = s.SheetId, ["state"] = true,
                ["rawFilter"] = s.Field("金额") + " > 15", ["rawContent"] = s.Field("名称"), ["receiverType"] = 1,
                ["receiver"] = new JArray(new JObject { ["id"] = _host.AdminId, ["name"] = "admin" }), ["orgType"] = new JArray(), ["columns"] = new JArray(),
            };
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/informations", info, expect: 201)).Value<int>("id");
            // Saving parses the filter, so the AST column is filled.
            Assert.NotNull(_host.Scalar("SELECT ast_query FROM tb_sys_information WHERE id = @p0", id));

            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/informations/{id}", designer: false);
            Assert.Equal(_host.AdminId, read["receiver"].Single().Value<int>("id"));
            // What GET returned, saved back, keeps the receivers.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/informations/{id}", read, expect: 204);
            // The receiver column keeps the receivers' ids as text, here only the admin's id.
            Assert.Equal(_host.AdminId.ToString(), _host.Scalar("SELECT receiver FROM tb_sys_information WHERE id = @p0", id));
            // targetName is the sheet's table name.
            Assert.Equal(s.Table, read.Value<string>("targetName"));
            Assert.Contains(s.Field("金额"), read.Value<string>("rawFilter"));
            // Listing by owner and timing finds only this information.
            Assert.Equal(id, (await _host.CallAsync(HttpMethod.Get, $"api/v1/informations?owner={s.TemplateId}&timing={(int)ApplyTiming.AfterSaving}", designer: false)).Single().Value<int>("id"));

            info["name"] = "small amount";
            info["rawFilter"] = s.Field("金额") + " < 15";
            // The first body, with a new name and filter, replaces the stored one; the name lands
            // in native_name.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/informations/{id}", info, expect: 204);
            Assert.Equal("small amount", _host.Scalar("SELECT native_name FROM tb_sys_information WHERE id = @p0", id));

            info["rawFilter"] = $"[{s.Name}].[没有] < 15";
            // The check route refuses a filter over an unknown field with 409.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Post, $"api/v1/informations/{id}/check", info)).StatusCode);

            await _host.CallAsync(HttpMethod.Delete, $"api/v1/informations/{id}", expect: 204);
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_information WHERE id = @p0", id));
        }

        /// <summary>
        /// Two view columns: 名称 as it is and 双倍 as 金额 * 2.
        /// </summary>
        private static object View(Sheet s, string name, string filter) => new
        {
            NativeName = name, RawFilter = filter,
            Columns = new[] { new { Name = "名称", RawExpression = s.Field("名称"), Seq = 1, Type = 1 }, new { Name = "双倍", RawExpression = s.Field("金额") + " * 2", Seq = 2, Type = 3 } },
            Sources = new[] { Source(s) }, Relations = new object[0],
        };

        [Fact]
        public async Task Views_become_database_views_over_the_sheet()
        {
            // Three records: a 10, b 20, c 30.
            var s = await MakeSheetAsync(_host, "v", ("a", 10m), ("b", 20m), ("c", 30m));
            var name = Unique("视图");
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/views", View(s, name, s.Field("金额") + " > 15"), expect: 201);
            var id = created.Value<int>("id");
            // The answer's name is the database view's name.
            var table = created.Value<string>("name");
            // The filter > 15 keeps b and c.
            Assert.Equal(2L, _host.Scalar($"SELECT count(*) FROM \"{table}\""));

            var rows = await _host.CallAsync(HttpMethod.Get, $"api/v1/views/{id}/preview?pageIndex=1&pageSize=10");
            // The preview doubles their amounts: 20 becomes 40 and 30 becomes 60.
            Assert.Equal(new[] { "b:40", "c:60" }, rows.Select(r => $"{r.Value<string>("名称")}:{r.Value<decimal>("双倍"):0}").OrderBy(e => e));
            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/views/{id}");
            Assert.Equal(name, read.Value<string>("nativeName"));

            // The view's lock is taken before it is edited; its key is kept for the release below.
            var key = await LockAsync(_host, "DataView", id);
            var update = (JObject)read.DeepClone();
            update["rawFilter"] = s.Field("金额") + " < 15";
            // Each column is marked Modified before the PUT.
            foreach (var column in update["columns"]) column["rowState"] = RowState.Modified;
            await _host.CallAsync(HttpMethod.Put, $"api/v1/views/{id}", update, expect: 204);
            // The view's columns are named UDF_V_ plus the column id; with the filter < 15 only a
            // remains.
            Assert.Equal("a", _host.Scalar($"SELECT string_agg(\"UDF_V_{read["columns"][0].Value<int>("id")}\", ',') FROM \"{table}\""));

            // A view is not deleted while its lock is held, even by the one who deletes it.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Delete, $"api/v1/views/{id}")).StatusCode);
            // Releasing the key lets the delete on the next line through.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/credentials/{key}");
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/views/{id}", expect: 204);
            // The database view itself is dropped too.
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM information_schema.views WHERE table_name = @p0", table));
        }

        [Fact]
        public async Task Viewcombines_put_the_rows_of_two_sheets_together()
        {
            var s1 = await MakeSheetAsync(_host, "m", ("a", 10m), ("b", 20m));
            var s2 = await MakeSheetAsync(_host, "n", ("x", 5m), ("y", 50m));
            // Maps a combined column to one sheet's field; Seq follows the column number.
            object Fill(Sheet s, int column, string name, string field) => new { TableId = s.SheetId, FieldId = column, Name = name, Type = 1, Seq = column, RawExpression = s.Field(field) };
            // Both sources filter amount > 15 and fill the same two columns, 名称 and 金额.
            var combine = new
            {
                NativeName = Unique("联合"),
                Columns = new[] { new { Id = 1, Name = "名称", Type = 1, Seq = 1 }, new { Id = 2, Name = "金额", Type = 3, Seq = 2 } },
                Sources = new[] { new { Id = 1, TableId = s1.SheetId, TableName = s1.Table, NativeName = s1.Name, RawFilter = s1.Field("金额") + " > 15" },
                                  new { Id = 2, TableId = s2.SheetId, TableName = s2.Table, NativeName = s2.Name, RawFilter = s2.Field("金额") + " > 15" } },
                Fills = new[] { Fill(s1, 1, "名称", "名称"), Fill(s1, 2, "金额", "金额"), Fill(s2, 1, "名称", "名称"), Fill(s2, 2, "金额", "金额") },
                Views = new object[0],
            };
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/viewcombines", combine, expect: 201);
            var id = created.Value<int>("id");
            // From s1 only b (20) passes, and from s2 only y (50).
            Assert.Equal(2L, _host.Scalar($"SELECT count(*) FROM \"{created.Value<string>("name")}\""));

            var rows = await _host.CallAsync(HttpMethod.Get, $"api/v1/viewcombines/{id}/preview?pageIndex=1&pageSize=10");
            Assert.Equal(new[] { "b:20", "y:50" }, rows.Select(r => $"{r.Value<string>("名称")}:{r.Value<decimal>("金额"):0}").OrderBy(e => e));
            var read = await _host.CallAsync(HttpMethod.Get, $"api/v1/viewcombines/{id}");
            Assert.Equal(2, read["sources"].Count());

            var key = await LockAsync(_host, "DataView", id);
            // Saving the combine as read is accepted.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/viewcombines/{id}", read, expect: 204);
            // The view changed is the one of the route, also when the body names none.
            var distinct = (JObject)read.DeepClone();
            // The body's id is set to 0, so only the route names the view.
            distinct["id"] = 0;
            distinct["distinct"] = true;
            await _host.CallAsync(HttpMethod.Put, $"api/v1/viewcombines/{id}", distinct, expect: 204);
            // The distinct flag landed on the route's view.
            Assert.Equal(true, _host.Scalar("SELECT is_distinct FROM tb_sys_combine_view WHERE id = @p0", id));
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/credentials/{key}");
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/viewcombines/{id}", expect: 204);
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_combine_view WHERE id = @p0", id));
        }

        [Fact]
        public async Task Strategycategorys_hold_strategies_under_unique_names()
        {
            var name = Unique("类");
            // A category at the root, under parent 0.
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/strategycategorys", new { ParentId = 0, Name = name }, expect: 201)).Value<int>("id");
            // The category row is stored with category_type 3.
            Assert.Equal(3, _host.Scalar("SELECT category_type FROM tb_sys_category WHERE id = @p0", id));
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/strategycategorys", designer: false), e => e.Value<int>("id") == id);
            // A second category with the same name answers 409.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Post, "api/v1/strategycategorys", new { ParentId = 0, Name = name })).StatusCode);
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/strategycategorys/{id}");
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_category WHERE id = @p0", id));
        }

        [Fact]
        public async Task Strategys_read_their_charts_data_lists_and_links_over_the_records()
        {
            // Three records: a 10, b 20, c 30.
            var s = await MakeSheetAsync(_host, "s", ("a", 10m), ("b", 20m), ("c", 30m));
            var category = (await _host.CallAsync(HttpMethod.Post, "api/v1/strategycategorys", new { ParentId = 0, Name = Unique("类") }, expect: 201)).Value<int>("id");
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/strategys", new { Owner = category, Name = Unique("策略"), State = true }, expect: 201)).Value<int>("id");
            // Renamed, then moved behind a sibling, the strategy stays in its category.
            await _host.CallAsync(HttpMethod.Post, "api/v1/strategys", new { Owner = category, Name = Unique("策略"), State = true }, expect: 201);
            // A category that holds strategies is not deleted.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Delete, $"api/v1/strategycategorys/{category}")).StatusCode);
            // JSON Patch replace operations, first of the name, then of the position.
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/strategys/{id}", new[] { new { op = "replace", path = "/name", value = Unique("策略") } });
            await _host.CallAsync(HttpMethod.Patch, $"api/v1/strategys/{id}", new[] { new { op = "replace", path = "/seq", value = 1 } });
            // After both patches the owner is still the category and seq is 1.
            Assert.Equal($"{category} 1", _host.Scalar("SELECT owner_id || ' ' || seq FROM tb_sys_strategy WHERE id = @p0", id));
            // One data source over the sheet: 名称 as series x, 金额 as series y, and an action that
            // opens the template with no nodes.
            object Data(string filter) => new
            {
                Seq = 1, IndexId = "s1", RawFilter = filter, Sources = new[] { Source(s) }, Relations = new object[0], SortOrders = new object[0],
                Columns = new[] { new { Seq = 1, Name = "名称", SeriesId = "x", RawExpression = s.Field("名称") }, new { Seq = 2, Name = "金额", SeriesId = "y", RawExpression = s.Field("金额") } },
                Action = new { Name = "打开", TemplateId = s.TemplateId, Nodes = new object[0], LinkNodes = new object[0] },
            };
            // One chart with two data sources (> 15 and < 15) and one data list (< 25).
            var strategy = new
            {
                Id = id, Owner = category, Name = Unique("策略"), State = true, DataSpecs = new object[0], Links = new object[0],
                Charts = new[] { new { Seq = 1, Name = "图", IndexId = "c1", DataSources = new[] { Data(s.Field("金额") + " > 15"), Data(s.Field("金额") + " < 15") } } },
                DataLists = new[] { Data(s.Field("金额") + " < 25") },
            };
            // The PUT answers 201 and returns the saved strategy with the new chart and data-list
            // ids.
            var saved = await _host.CallAsync(HttpMethod.Put, $"api/v1/strategys/{id}", strategy, expect: 201);
            var chart = saved["charts"][0].Value<int>("id");
            var dataList = saved["dataLists"][0].Value<int>("id");
            // Three sources with a parsed query: the chart's two and the data list.
            Assert.Equal(3L, _host.Scalar("SELECT count(*) FROM tb_sys_strategy_chart_source WHERE ast_query IS NOT NULL AND (owner_id = @p0 OR owner_id = @p1)", chart, id));

            // One result set per data source of the chart.
            var output = await _host.CallAsync(HttpMethod.Get, $"api/v1/strategys/{id}/output", designer: false);
            // r[0] is the first column, 名称; the first source gives b,c (20 and 30 > 15) and the
            // second gives a (10 < 15).
            Assert.Equal("b,c|a", string.Join("|", output[chart.ToString()].Select(e => string.Join(",", e["source"].Select(r => r[0])))));
            var list = await _host.CallAsync(HttpMethod.Get, $"api/v1/strategys/{id}/datalist/{dataList}/output?pageIndex=1&pageSize=10", designer: false);
            // The data list's filter < 25 keeps a and b.
            Assert.Equal(2, list.Count());
            // The data list's forms: the target template's records (id, filler, date), all of them while the action has no nodes.
            var forms = await _host.CallAsync(HttpMethod.Post, $"api/v1/strategys/{id}/datalist/{dataList}/forms", new { }, designer: false);
            // The template holds the three records made above, RIDs 1 to 3.
            Assert.Equal(new[] { 1, 2, 3 }, forms["data"].Select(r => r.Value<int>("rid")).OrderBy(e => e));

            // On the user's front end once a permission of theirs links it with FrontDisplay.
            var permission = (int)_host.Scalar("SELECT permission_id FROM tb_sys_user_role WHERE user_id = @p0 LIMIT 1", _host.AdminId);
            // Before the permission is linked, the strategy is not in the admin's list.
            Assert.DoesNotContain(await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{_host.AdminId}/strategys", designer: false), e => e.Value<int>("id") == id);
            // The permission's role and department are read from tb_sys_role_org by its id.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/strategys/{id}/permissions", new { Permission = new[] { new { FrontDisplay = true,
                RoleId = (int)_host.Scalar("SELECT role_id FROM tb_sys_role_org WHERE id = @p0", permission), DeptId = new[] { (int)_host.Scalar("SELECT dept_id FROM tb_sys_role_org WHERE id = @p0", permission) } } } });
            Assert.Equal(true, _host.Scalar("SELECT is_front_display FROM tb_sys_strategy_permission WHERE strategy_id = @p0 AND permission_id = @p1", id, permission));
            // Once linked with FrontDisplay, the strategy appears in the admin's list.
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, $"api/v1/users/{_host.AdminId}/strategys", designer: false), e => e.Value<int>("id") == id);

            var read = (JObject)await _host.CallAsync(HttpMethod.Get, $"api/v1/strategys/{id}", designer: false);
            Assert.Equal(s.TemplateId, read["dataLists"][0]["action"].Value<int>("templateId"));
            // A link from the chart to the data list with filter 名称 = 'a', carrying 金额 to the
            // list's column 1.
            read["links"] = JArray.FromObject(new[] { new { Seq = 1, Name = "联动", SourceId = chart, TargetId = 0, State = true,
                Targets = new[] { new { Seq = 1, DestId = dataList, TargetType = 2, RawFilter = s.Field("名称") + " = 'a'",
                    Nodes = new[] { new { Seq = 1, FromField = s.Field("金额"), DestField = 1, DestName = "金额" } } } } } });
            // The id of the data list's second column, 金额.
            var amount = read["dataLists"][0]["columns"][1].Value<int>("id");
            // The action's node maps that column to the template's amount field.
            read["dataLists"][0]["action"]["nodes"] = JArray.FromObject(new[] { new { Seq = 1, FromField = amount, DestField = s.AmountFieldId } });
            // A sort order added to the kept data list is stored.
            read["dataLists"][0]["sortOrders"] = JArray.FromObject(new[] { new { FieldId = s.AmountFieldId, SheetId = s.SheetId, OrderBy = 1 } });
            await _host.CallAsync(HttpMethod.Put, $"api/v1/strategys/{id}", read, expect: 201);
            Assert.Equal(1L, _host.Scalar("SELECT count(*) FROM tb_sys_strategy_chart_source_sort_order WHERE owner_id = @p0", dataList));
            // It is read back, so saving the strategy as read keeps it.
            read = (JObject)await _host.CallAsync(HttpMethod.Get, $"api/v1/strategys/{id}", designer: false);
            await _host.CallAsync(HttpMethod.Put, $"api/v1/strategys/{id}", read, expect: 201);
            Assert.Equal(1L, _host.Scalar("SELECT count(*) FROM tb_sys_strategy_chart_source_sort_order WHERE owner_id = @p0", dataList));
            // A node picks the forms whose field equals the row's value (a number compared as a number).
            forms = await _host.CallAsync(HttpMethod.Post, $"api/v1/strategys/{id}/datalist/{dataList}/forms", new JObject { [amount.ToString()] = "20" }, designer: false);
            // Only b has amount 20, so only RID 2 comes back.
            Assert.Equal(2, forms["data"].Single().Value<int>("rid"));
            var link = (await _host.CallAsync(HttpMethod.Get, $"api/v1/strategys/{id}", designer: false))["links"][0].Value<int>("id");
            var linked = await _host.CallAsync(HttpMethod.Post, $"api/v1/strategys/{id}/link/{link}/output", new { }, designer: false);
            // The link's filter picks a, so the data list's first value is 10.
            Assert.Equal(10m, linked[dataList.ToString()]["source"][0][0].Value<decimal>());

            // The creator holds the strategy's lock from its creation; it is released before the delete.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Delete, $"api/v1/strategys/{id}")).StatusCode);
            // Takes the strategy's lock and releases it at once by its key.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/credentials/{await LockAsync(_host, "Strategy", id)}");
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/strategys/{id}");
            // The delete also removes the link targets that pointed at the data list.
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_strategy_link_target WHERE dest_id = @p0", dataList));
        }
    }
}
