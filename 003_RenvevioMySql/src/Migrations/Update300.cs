/*
 * Applies one schema upgrade to a MySQL database through Entity Framework Core, run as a single
 * ordered `Up` pass. It removes obsolete formula columns and the email/message formulas together
 * with their field rows. It adds workflow, template, connect and dataspec columns and fills them
 * from existing data or with zero defaults. It creates the cron job and name-value tables, makes
 * sure `tb_sys_email` has a `name` column and a default row, and finally has `DataOperations`
 * update the workflow view. The steps depend on their order: row cleanup relies on columns that
 * survive the drops, and the view update runs after the columns it needs exist.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;
using Renvevio.MySql;

namespace Renvevio.MySql.Migrations
{
    [DbContext(typeof(MySqlDbContext))]
    [Migration("20201114023739_Update300")]
    public partial class Update300:Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Eight columns are dropped from the formula table, but `is_email` and `is_message`
            // are kept because the two DELETE statements below filter on them.
            migrationBuilder.DropColumn(
                name: "is_allow_report",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "content",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "is_executor",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "raw_content",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "receiver",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "report_field",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "sql_spec",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "target_mode",
                table: "tb_sys_update_formula");

            // This uses MySQL's multi-table DELETE to remove field rows whose owning formula is an
            // email or message formula. It must run before the formula rows are deleted, because
            // afterwards the join would find no owners and those field rows would be left behind.
            migrationBuilder.Sql("DELETE tb_sys_update_formula_field FROM tb_sys_update_formula_field\r\nINNER JOIN tb_sys_update_formula AS f\r\nON tb_sys_update_formula_field.owner_id = f.id\r\nWHERE f.is_email = 1 OR f.is_message = 1");

            migrationBuilder.Sql("DELETE FROM tb_sys_update_formula WHERE is_email = 1 OR is_message = 1");

            migrationBuilder.DropColumn(
                name: "hide_field",
                table: "tb_sys_template");

            // The column is added as nullable so the existing rows can receive it. It is then
            // backfilled and altered to NOT NULL. Most of the following additions use the same
            // add, fill and alter sequence.
            migrationBuilder.AddColumn<int>(
                name: "flowend",
                table: "tb_sys_workflow_task",
                type: "int",
                nullable: true);

            // The self-join marks a task as the end of its flow when its status is 3 and no other
            // task names it as `prev_id`. For example, with tasks 1→2→3 (task 2 has `prev_id` 1
            // and task 3 has `prev_id` 2), all in status 3, only task 3 has no successor row. The
            // LEFT JOIN therefore yields `r.id IS NULL` for task 3 alone, and only task 3 gets
            // `flowend` = 1.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_task t LEFT JOIN tb_sys_workflow_task r on t.id = r.prev_id \r\nSET t.flowend = 1 \r\nWHERE t.`status` = 3 AND r.id IS NULL");

            // Every row not marked above gets 0, so no NULL remains when the next statement makes
            // the column NOT NULL.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_task SET flowend = 0 WHERE flowend IS NULL");

            migrationBuilder.Sql("ALTER TABLE tb_sys_workflow_task MODIFY flowend INT NOT NULL");

            migrationBuilder.AddColumn<DateTime>(
                name: "end_date",
                table: "tb_sys_workflow_instance",
                type: "datetime",
                nullable: true);

            // An instance's `end_date` is copied from the `submit_date` of its task that has
            // status 3 and `activity_type` 9. Instances without such a task keep NULL, which is
            // why `end_date` stays nullable. If several tasks match, MySQL takes the value from
            // one of them.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_instance \r\njoin tb_sys_workflow_task on tb_sys_workflow_instance.id = tb_sys_workflow_task.instance_id\r\nSET end_date = tb_sys_workflow_task.submit_date \r\nWHERE tb_sys_workflow_task.status = 3 AND tb_sys_workflow_task.activity_type = 9 AND tb_sys_workflow_task.submit_date is not null\r\n");

            // The bit flag is declared with `ulong` as its CLR type. Existing activities get 0
            // before the column is made NOT NULL.
            migrationBuilder.AddColumn<ulong>(
                name: "is_unpause",
                table: "tb_sys_workflow_activity",
                type: "bit",
                nullable: true);

            migrationBuilder.Sql("UPDATE tb_sys_workflow_activity SET is_unpause = 0");

            migrationBuilder.Sql("ALTER TABLE tb_sys_workflow_activity MODIFY is_unpause BIT NOT NULL");

            migrationBuilder.AddColumn<int>(
                name: "validate_option",
                table: "tb_sys_template_table",
                type: "int",
                nullable: true);

            migrationBuilder.Sql("UPDATE tb_sys_template_table SET validate_option = 0");

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_table MODIFY validate_option INT NOT NULL");

            migrationBuilder.AddColumn<int>(
                name: "fail_textid",
                table: "tb_sys_template_field_spec",
                type: "int",
                nullable: true);

            // `fail_textid` is backfilled with 0 but never altered to NOT NULL, so unlike its
            // neighbours it stays nullable.
            migrationBuilder.Sql("UPDATE tb_sys_template_field_spec SET fail_textid = 0");

            migrationBuilder.AddColumn<int>(
                name: "operation",
                table: "tb_sys_template_field_condition",
                type: "int",
                nullable: true);

            migrationBuilder.Sql("UPDATE tb_sys_template_field_condition SET operation = 0");

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_field_condition MODIFY operation INT NOT NULL");

            migrationBuilder.AddColumn<int>(
                name: "type",
                table: "tb_sys_template_connect_node",
                type: "int",
                nullable: true);

            migrationBuilder.Sql("UPDATE tb_sys_template_connect_node SET type = 0");

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_connect_node MODIFY type INT NOT NULL");

            migrationBuilder.AddColumn<int>(
                name: "connect_mode_flag",
                table: "tb_sys_template_connect",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "connect_mode_type",
                table: "tb_sys_template_connect",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<ulong>(
                name: "history_enable",
                table: "tb_sys_template_connect",
                type: "bit",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "open_type",
                table: "tb_sys_template_connect",
                type: "int",
                nullable: true);

            // `preview_field` and `unhandle_message` get no backfill or ALTER, so existing rows
            // keep NULL in both text columns.
            migrationBuilder.AddColumn<string>(
                name: "preview_field",
                table: "tb_sys_template_connect",
                type: "text",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "unhandle_message",
                table: "tb_sys_template_connect",
                type: "text",
                maxLength: 1000,
                nullable: true);

            // One UPDATE fills all four non-text connect columns with 0, so each of the four
            // ALTERs that follow finds no NULLs.
            migrationBuilder.Sql("UPDATE tb_sys_template_connect SET connect_mode_flag = 0, connect_mode_type = 0, history_enable = 0,open_type = 0");

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_connect MODIFY connect_mode_flag INT NOT NULL");

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_connect MODIFY connect_mode_type INT NOT NULL");

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_connect MODIFY history_enable BIT NOT NULL");

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_connect MODIFY open_type INT NOT NULL");

            migrationBuilder.AddColumn<int>(
                name: "mobile_entry_mode",
                table: "tb_sys_template",
                type: "int",
                nullable: true);

            migrationBuilder.Sql("UPDATE tb_sys_template SET mobile_entry_mode = 0");

            migrationBuilder.Sql("ALTER TABLE tb_sys_template MODIFY mobile_entry_mode INT NOT NULL");

            // `field_option` stays nullable and is not backfilled.
            migrationBuilder.AddColumn<string>(
                name: "field_option",
                table: "tb_sys_dataspec_tree_field",
                type: "longtext",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "version",
                table: "tb_sys_dataspec_serial_set",
                type: "int",
                nullable: true);

            // Every existing serial set gets `version` -2147483648, the lowest `int` value, before
            // the column becomes NOT NULL.
            migrationBuilder.Sql("UPDATE tb_sys_dataspec_serial_set SET version = -2147483648");

            migrationBuilder.Sql("ALTER TABLE tb_sys_dataspec_serial_set MODIFY version INT NOT NULL");

            // The `id` columns of the new tables carry no value-generation annotation, so the
            // definition itself does not generate keys. Rows must supply their own `id`.
            migrationBuilder.CreateTable(
                name: "tb_sys_cronjob",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false),
                    is_enable = table.Column<ulong>(type: "bit", nullable: false),
                    thread_id = table.Column<int>(type: "int", nullable: false),
                    sys_template_id = table.Column<int>(type: "int", nullable: false),
                    description = table.Column<string>(type: "longtext", nullable: true),
                    create_date = table.Column<DateTime>(type: "datetime", nullable: true),
                    user = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: true),
                    action = table.Column<int>(type: "int", nullable: false),
                    execute_type = table.Column<int>(type: "int", nullable: false),
                    source_type = table.Column<int>(type: "int", nullable: false),
                    last_executed_date = table.Column<DateTime>(type: "datetime", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_cronjob", x => x.id);
                });

            // `cron_job_id` links a log row to a job by value only. No foreign key is declared, so
            // removing a job does not touch its logs.
            migrationBuilder.CreateTable(
                name: "tb_sys_cronjob_log",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    cron_job_id = table.Column<int>(type: "int", nullable: false),
                    create_date = table.Column<DateTime>(type: "datetime", nullable: false),
                    message = table.Column<string>(type: "text", maxLength: 4000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_cronjob_log", x => x.id);
                });

            // Node rows also refer to their job through `cron_job_id` without a constraint. The
            // `step` and `parent_step` columns are plain ints.
            migrationBuilder.CreateTable(
                name: "tb_sys_cronjob_node",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    cron_job_id = table.Column<int>(type: "int", nullable: false),
                    name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false),
                    flow_id = table.Column<int>(type: "int", nullable: false),
                    codie = table.Column<ulong>(type: "bit", nullable: false),
                    step = table.Column<int>(type: "int", nullable: false),
                    parent_step = table.Column<int>(type: "int", nullable: false),
                    data = table.Column<byte[]>(type: "longblob", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_cronjob_node", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "tb_sys_cronjob_trigger",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    thread_id = table.Column<int>(type: "int", nullable: false),
                    trigger = table.Column<int>(type: "int", nullable: false),
                    add_time = table.Column<DateTime>(type: "datetime", nullable: false),
                    json = table.Column<string>(type: "longtext", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_cronjob_trigger", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "tb_sys_namevalue_zhcn",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    name = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_namevalue_zhcn", x => x.id);
                });

            // MySQL allows IF only inside stored programs, so the statement puts the SQL text to
            // run into `@sql` and executes it with PREPARE/EXECUTE. When the `name` column already
            // exists in the current schema, the text is a harmless `SELECT 1`, so the step works
            // whether or not the column is present.
            migrationBuilder.Sql("SELECT IF (\r\nEXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = (SELECT DATABASE()) AND TABLE_NAME = 'tb_sys_email' AND  COLUMN_NAME = 'name')\r\n    ,'SELECT 1'\r\n    ,'ALTER TABLE tb_sys_email ADD name NVARCHAR(64)') INTO @sql;\r\nPREPARE stmt1 FROM @sql;\r\nEXECUTE stmt1;\r\nDEALLOCATE PREPARE stmt1;");

            // This inserts the row with `id` 99 and `owner_id` 0 only when no row with `owner_id`
            // 0 exists yet, so running it twice adds nothing. It relies on the `name` column
            // ensured just above. Port 25 is the standard SMTP port, and every other value is an
            // empty string or zero.
            migrationBuilder.Sql("INSERT into tb_sys_email (id,owner_id,email_address,credential,smtp_host,smtp_port,name)\r\n            SELECT 99, 0, '', '', '', 25, ''\r\n            WHERE NOT EXISTS (SELECT id from tb_sys_email where owner_id = 0) ");
            // The view update runs last, after `flowend` has been added, filled and made NOT NULL.
            DataOperations.MySql_UpdateViewOfWorkflow_AddFlowEnd(migrationBuilder);
        }
    }
}
