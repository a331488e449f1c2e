/*
 * Moves the SQL Server schema forward: it drops the chart tables, adds columns to the condition
 * and strategy tables, creates email and score tables, and rewrites existing rows with raw SQL. EF
 * Core applies Up's operations in the order they are written. That order is what lets each UPDATE
 * follow the AddColumn calls that create the columns it writes. It also lets the five score rows
 * exist before the summary rows that point at their ids. The attributes tie the migration to
 * SqlServerDbContext and set the id that EF Core records once it has been applied.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20191130071658_Update231")]
    public partial class Update231 : Migration
    {
        /// <summary>
        /// Runs once per database when this migration is applied. The steps are order-dependent, so
        /// moving a data step above the schema step it relies on makes the SQL reference columns or
        /// rows that do not exist yet.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The first twelve operations remove every chart and template-chart table; Up copies
            // none of their rows elsewhere, so that data is gone after this step.
            migrationBuilder.DropTable(
                name: "tb_sys_chart",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_chart_category",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_chart_connect",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_chart_connect_node",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_chart_permission",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_chart_source",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_chart_source_field",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_chart_source_relation",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_chart_source_sort_order",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_chart_source_table",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_template_chart",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "tb_sys_template_chart_source",
                schema: "dbo");

            // Creates the dbo schema only if it is missing; the AddColumn and CreateTable calls
            // after it that pass schema "dbo" depend on it.
            migrationBuilder.EnsureSchema(
                name: "dbo");


            // The four new condition columns are nullable, so adding them to a table that already
            // has rows succeeds without a default.
            migrationBuilder.AddColumn<int>(
                name: "action_id",
                table: "tb_sys_template_field_condition",
                type: "int",
                schema: "dbo",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "alert_msg",
                table: "tb_sys_template_field_condition",
                type: "nvarchar(256)",
                maxLength: 256,
                schema: "dbo",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "alert_type",
                table: "tb_sys_template_field_condition",
                type: "int",
                schema: "dbo",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "position",
                table: "tb_sys_template_field_condition",
                type: "int",
                schema: "dbo",
                nullable: true);

            // Existing condition rows get 0 for action_id, alert_type and position. The statement
            // must come after those three AddColumn calls, which create the columns it names.
            // alert_msg is not touched and stays null.
            migrationBuilder.Sql("UPDATE dbo.tb_sys_template_field_condition SET action_id = 0,alert_type = 0,position = 0");

            // Holds up to 8000 bytes of binary filter data; existing rows keep null here, since no
            // UPDATE fills it.
            migrationBuilder.AddColumn<byte[]>(
                name: "ast_filter",
                table: "tb_sys_template_field_condition",
                type: "varbinary(8000)",
                maxLength: 8000,
                schema: "dbo",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ref_field",
                table: "tb_sys_template_field_condition",
                type: "nvarchar(1000)",
                maxLength: 1000,
                schema: "dbo",
                nullable: true);

            // Uses varchar rather than nvarchar, so bindings are limited to 200 non-Unicode
            // characters.
            migrationBuilder.AddColumn<string>(
                name: "bindings",
                table: "tb_sys_strategy",
                type: "varchar(200)",
                maxLength: 200,
                schema: "dbo",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "disp_position",
                table: "tb_sys_strategy",
                type: "int",
                schema: "dbo",
                nullable: true);

            // Gives existing strategy rows a display position of 0 so they are not left null.
            // bindings is not set and stays null.
            migrationBuilder.Sql("UPDATE dbo.tb_sys_strategy SET disp_position = 0");

            // The id column has no identity setting, so each row's id must be supplied by whoever
            // inserts it, as the seed row below does.
            migrationBuilder.CreateTable(
                name: "tb_sys_email",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    owner_id = table.Column<int>(type: "int", nullable: false),
                    email_address = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true),
                    credential = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true),
                    smtp_host = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true),
                    smtp_port = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_email", x => x.id);
                });

            // Seeds one row with id 100, owner 0, empty address, credential and host, and port 25,
            // the usual SMTP port.
            migrationBuilder.InsertData(
                table: "tb_sys_email",
                columns: new[] { "id", "owner_id", "email_address", "credential", "smtp_host", "smtp_port" },
                values: new object[] { 100, 0, string.Empty, string.Empty, string.Empty, 25 },
                schema: "dbo");

            // Each row describes one email template: the subject, the message body, who receives
            // it by user or by field, who is copied, and the success and failure follow-ups. Match
            // and recipient data are kept as strings or varbinary up to the shown lengths.
            migrationBuilder.CreateTable(
                name: "tb_sys_template_email",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    owner_id = table.Column<int>(type: "int", nullable: false),
                    subject = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    nature_email = table.Column<bool>(type: "bit", nullable: false),
                    strategy_id = table.Column<int>(type: "int", nullable: false),
                    to_user_id = table.Column<int>(type: "int", nullable: false),
                    recipient_from_field = table.Column<bool>(type: "bit", nullable: false),
                    to_user_field_id = table.Column<int>(type: "int", nullable: false),
                    send_scope = table.Column<bool>(type: "bit", nullable: false),
                    send_chk_line = table.Column<int>(type: "int", nullable: false),
                    to_field = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    cc_user_id = table.Column<int>(type: "int", nullable: false),
                    cc_form_def_id = table.Column<DateTime>(type: "datetime", nullable: false),
                    message_content = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    print_ids = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    match_def = table.Column<byte[]>(type: "varbinary(8000)", maxLength: 8000, nullable: true),
                    match_form_def = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    if_fail_form_def = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    fail_email = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    if_succ_form_def = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    match_flag = table.Column<byte[]>(type: "varbinary(8000)", maxLength: 8000, nullable: true),
                    succ_email = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    cc_field_id = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    to_form_def_id = table.Column<byte[]>(type: "varbinary(8000)", maxLength: 8000, nullable: true),
                    cc_user_field_id = table.Column<byte[]>(type: "varbinary(8000)", maxLength: 8000, nullable: true),
                    field_no = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_template_email", x => x.id);
                });

            // Holds the score symbol definitions seeded below; create_date is the only nullable
            // non-text column.
            migrationBuilder.CreateTable(
                name: "tb_sys_dataspec_score",
                schema: "dbo",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    base_type = table.Column<int>(type: "int", nullable: false),
                    native_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    score_type = table.Column<int>(type: "int", nullable: false),
                    create_user = table.Column<int>(type: "int", nullable: false),
                    create_date = table.Column<DateTime>(type: "datetime", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_dataspec_score", x => x.id);
                });

            // Only values exactly equal to '{}' become '[]'; any other classifyset content is left
            // as is.
            migrationBuilder.Sql("UPDATE tb_sys_query_formula SET classifyset = '[]' WHERE classifyset = '{}'");

            // Read once, so all five seeded score rows share one create_date: the server-local
            // time at the moment Up builds its operations.
            var now = DateTime.Now;
            // Seeds ids 101 to 105, all with base_type 9 and create_user 2. Their score_type runs
            // 0 to 4 in row order. The summary SQL that follows inserts spec_id 101 to 105, so
            // these ids must not change without changing it too.
            migrationBuilder.InsertData(
                table: "tb_sys_dataspec_score",
                columns: new[] { "id", "base_type", "native_name", "score_type", "create_user", "create_date" },
                values: new object[,]
                {
                    { 101, 9, "星星", 0, 2, now },
                    { 102, 9, "笑脸", 1, 2, now },
                    { 103, 9, "爱心", 2, 2, now },
                    { 104, 9, "奖章", 3, 2, now },
                    { 105, 9, "赞", 4, 2, now }
                },
                schema: "dbo");

            // Adds one summary row per seeded symbol, with ids continuing from the current
            // maximum. If the summary table is empty, the new ids start from 1.
            // The sequence with id 2000 is advanced by 5 to match the five inserted rows, so later
            // ids handed out from it skip past them.
            migrationBuilder.Sql("declare @maxId int = 0;\r\nselect @maxId = ISNULL(MAX(id), 0) from tb_sys_dataspec_summary\r\n\r\ninsert tb_sys_dataspec_summary(id, base_type, spec_id, spec_name)\r\nvalues(@maxId + 1, 9, 101, N\'星星\'),\r\n(@maxId + 2, 9, 102, N\'笑脸\'),\r\n(@maxId + 3, 9, 103, N\'爱心\'),\r\n(@maxId + 4, 9, 104, N\'奖章\'),\r\n(@maxId + 5, 9, 105, N\'赞\')\r\n\r\nupdate tb_sys_sequence set seq += 5, update_version += 1 where id = 2000");

            // Wraps the stored text of template fields whose base_type is 5 or 6 in a JSON object
            // that also carries a numeric id. First #temp_wf gets one row per such field, numbered
            // by owning-table id. It also gets the matching id column: the column name plus _I for
            // base type 5, or plus _A for base type 6. The loop starts at @row 0 and picks the
            // next row above @row each pass. Once no row is left, the select assigns nothing, @row
            // stays equal to @pre, and the break ends the loop. Each pass runs one dynamic UPDATE
            // per field. For example, a value abc with id column 7 becomes
            // {"data":[{"name":"abc","id":7}]}. Rows with a null value or an id of 0 or less stay
            // unchanged. The temp table is dropped both before and after so a leftover copy cannot
            // block the select into.
            migrationBuilder.Sql("if OBJECT_ID(\'tempdb..#temp_wf\') is not null drop table #temp_wf\r\n\r\nselect \r\nROW_NUMBER() over(order by t.id) as [row],\r\nt.table_name  as [table_name],\r\nf.column_name as [column_name],\r\nf.column_name + case f.base_type when 5 then \'_I\' else \'_A\' end as [id_column_name]\r\ninto #temp_wf\r\nfrom tb_sys_template_table as t \r\njoin tb_sys_template_field as f on t.Id = f.owner_id\r\nwhere f.base_type >= 5 and f.base_type <=6\r\n\r\ndeclare @pre int = 0\r\ndeclare @row int = 0\r\ndeclare @cmd nvarchar(500)\r\ndeclare @tb nvarchar(50)\r\ndeclare @col nvarchar(50)\r\ndeclare @idcol nvarchar(50)\r\n\r\nwhile @row is not null\r\nbegin\r\n\tselect @pre = @row\r\n\r\n\tselect top 1 @row = t.[row], @tb = t.[table_name], @col = t.[column_name], @idcol = t.[id_column_name] from #temp_wf as t where t.[row] > @row order by t.[row] asc\r\n\t\r\n\tif @pre = @row\r\n\tbegin\r\n\t\tbreak;\r\n\tend\r\n\r\n\tselect @cmd = \'update \' + @tb + \' set \' + @col + \' = \'\'{\"data\":[{\"name\":\"\'\' + \'  + @col + \' + \'\'\",\"id\":\'\' + cast(\'+ @idcol + \' as nvarchar(10)) + \'\'}]}\'\' where \' + @col + \' is not null and \' + @idcol + \' > 0\'\r\n\r\n\r\n    --print @cmd\r\n    EXECUTE sp_executesql @cmd\r\n    --break;\r\nend\r\n\r\nif OBJECT_ID(\'tempdb..#temp_wf\') is not null drop table #temp_wf");
        }
    }
}
