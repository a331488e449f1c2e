/*
 * Updates the PostgreSQL schema and existing data in a single forward-only Entity Framework Core
 * migration. Up runs its steps strictly in order: it drops columns on the update-formula and
 * template tables, deletes email and message formulas, and adds new workflow and template columns.
 * Most added columns follow the same three-step pattern: add the column as nullable, backfill
 * every existing row, then tighten it with SET NOT NULL. It then creates five cron-job and
 * name-value tables, ensures a default tb_sys_email row exists, and finally hands off to a shared
 * DataOperations helper.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    [Migration("20201114023655_Update300")]
    public partial class Update300 : Migration
    {
        /// <summary>
        /// Each Sql call passes false as its second argument, so it does not ask to be run outside
        /// the migration transaction. A failing statement therefore leaves the steps before it
        /// subject to that transaction.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Eight columns are removed from tb_sys_update_formula. The is_email and is_message
            // columns are kept, because the delete statements below still filter on them.
            migrationBuilder.DropColumn("is_allow_report", "tb_sys_update_formula");

            migrationBuilder.DropColumn("content", "tb_sys_update_formula");

            migrationBuilder.DropColumn("is_executor", "tb_sys_update_formula");

            migrationBuilder.DropColumn("raw_content", "tb_sys_update_formula");

            migrationBuilder.DropColumn("receiver", "tb_sys_update_formula");

            migrationBuilder.DropColumn("report_field", "tb_sys_update_formula");

            migrationBuilder.DropColumn("sql_spec", "tb_sys_update_formula");

            migrationBuilder.DropColumn("target_mode", "tb_sys_update_formula");

            // Child field rows are deleted first, through a USING join back to their owning
            // formula. The join needs the parent rows to still exist; running the parent delete
            // first would leave these children unmatched and undeleted. For example, a formula
            // with id 5 and is_email true loses every field row with owner_id 5.
            migrationBuilder.Sql("DELETE FROM tb_sys_update_formula_field AS field\r\nUSING tb_sys_update_formula AS s\r\nWHERE field.owner_id = s.id AND (s.is_email = true OR s.is_message = true)", false);

            // Parent rows are removed only after their field rows are gone.
            migrationBuilder.Sql("DELETE FROM tb_sys_update_formula WHERE is_email = true OR is_message = true;", false);

            migrationBuilder.DropColumn("hide_field", "tb_sys_template");

            // The trailing true makes the new column nullable, so existing rows get null instead
            // of failing for lack of a value. The column is tightened to NOT NULL two statements
            // later.
            migrationBuilder.AddColumn<int>("flowend", "tb_sys_workflow_task", "int", null, null, false, null, true);

            // A task gets flowend = 1 when its status is 3 and no other task names it in prev_id.
            // The LEFT JOIN with r.id IS NULL keeps exactly those unreferenced tasks. For example,
            // in a chain where task 1 precedes task 2, only task 2 qualifies, and only if its
            // status is 3.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_task \r\nSET flowend = 1\r\nFROM (SELECT l.id FROM tb_sys_workflow_task l LEFT JOIN tb_sys_workflow_task r ON l.id = r.prev_id WHERE l.status = 3 AND r.id IS NULL) AS s\r\nWHERE tb_sys_workflow_task.id = s.id;", false);

            // The IS NULL filter keeps the 1 values set just above and gives every other row 0.
            // This leaves no nulls when the constraint is added.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_task SET flowend = 0 WHERE flowend IS NULL;", false);

            // SET NOT NULL succeeds only because the two updates above left no null flowend
            // values.
            migrationBuilder.Sql("ALTER TABLE tb_sys_workflow_task ALTER COLUMN flowend SET NOT NULL;", false);

            migrationBuilder.AddColumn<DateTime>("end_date", "tb_sys_workflow_instance", "timestamp", null, null, false, null, true);

            // Copies submit_date from a task with status 3, activity_type 9 and a non-null
            // submit_date onto its instance. Instances with no such task keep a null end_date, and
            // this column is never made NOT NULL.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_instance\r\nSET end_date = t.submit_date\r\nFROM (SELECT * FROM tb_sys_workflow_task e WHERE e.status = 3 AND e.activity_type = 9 AND e.submit_date is not null) AS t\r\nWHERE tb_sys_workflow_instance.id = t.instance_id;", false);

            migrationBuilder.AddColumn<bool>("is_unpause", "tb_sys_workflow_activity", "bool", null, null, false, null, true);

            // Every existing activity gets false, and this must happen before the constraint on
            // the next statement can be added.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_activity SET is_unpause = false;", false);

            migrationBuilder.Sql("ALTER TABLE tb_sys_workflow_activity ALTER COLUMN is_unpause SET NOT NULL;", false);

            migrationBuilder.AddColumn<int>("validate_option", "tb_sys_template_table", "int", null, null, false, null, true);

            migrationBuilder.Sql("UPDATE tb_sys_template_table SET validate_option = 0;", false);

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_table ALTER COLUMN validate_option SET NOT NULL;", false);

            migrationBuilder.AddColumn<int>("fail_textid", "tb_sys_template_field_spec", "int", null, null, false, null, true);

            // Existing rows get 0, but unlike its neighbours this column is not altered to NOT
            // NULL.
            migrationBuilder.Sql("UPDATE tb_sys_template_field_spec SET fail_textid = 0;", false);

            migrationBuilder.AddColumn<int>("operation", "tb_sys_template_field_condition", "int", null, null, false, null, true);

            migrationBuilder.Sql("UPDATE tb_sys_template_field_condition SET operation = 0;", false);

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_field_condition ALTER COLUMN operation SET NOT NULL;", false);

            migrationBuilder.AddColumn<int>("type", "tb_sys_template_connect_node", "int", null, null, false, null, true);

            migrationBuilder.Sql("UPDATE tb_sys_template_connect_node SET type = 0;", false);

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_connect_node ALTER COLUMN type SET NOT NULL;", false);

            migrationBuilder.AddColumn<int>("connect_mode_flag", "tb_sys_template_connect", "int", null, null, false, null, true);

            migrationBuilder.AddColumn<int>("connect_mode_type", "tb_sys_template_connect", "int", null, null, false, null, true);

            migrationBuilder.AddColumn<bool>("history_enable", "tb_sys_template_connect", "bool", null, null, false, null, true);

            migrationBuilder.AddColumn<int>("open_type", "tb_sys_template_connect", "int", null, null, false, null, true);

            migrationBuilder.AddColumn<string>("preview_field", "tb_sys_template_connect", "varchar", null, 4000, false, null, true);

            migrationBuilder.AddColumn<string>("unhandle_message", "tb_sys_template_connect", "varchar", null, 1000, false, null, true);

            // A single update backfills the four columns that become NOT NULL. preview_field and
            // unhandle_message are left null and stay nullable.
            migrationBuilder.Sql("UPDATE tb_sys_template_connect SET connect_mode_flag = 0, connect_mode_type = 0, history_enable = false,open_type = 0;", false);

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_connect ALTER COLUMN connect_mode_flag SET NOT NULL;", false);

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_connect ALTER COLUMN connect_mode_type SET NOT NULL;", false);

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_connect ALTER COLUMN history_enable SET NOT NULL;", false);

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_connect ALTER COLUMN open_type SET NOT NULL;", false);

            migrationBuilder.AddColumn<int>("mobile_entry_mode", "tb_sys_template", "int", null, null, false, null, true);

            migrationBuilder.Sql("UPDATE tb_sys_template SET mobile_entry_mode = 0;", false);

            migrationBuilder.Sql("ALTER TABLE tb_sys_template ALTER COLUMN mobile_entry_mode SET NOT NULL;", false);

            // Added with no length or backfill, so existing rows hold null.
            migrationBuilder.AddColumn<string>("field_option", "tb_sys_dataspec_tree_field", "varchar", null, null, false, null, true);

            migrationBuilder.AddColumn<int>("version", "tb_sys_dataspec_serial_set", "int", null, null, false, null, true);

            // Every existing row gets -2147483648, the smallest 32-bit int, before the column is
            // made NOT NULL. The identifier is quoted in both statements.
            migrationBuilder.Sql("UPDATE tb_sys_dataspec_serial_set SET \"version\" = -2147483648;", false);

            migrationBuilder.Sql("ALTER TABLE tb_sys_dataspec_serial_set ALTER COLUMN \"version\" SET NOT NULL;", false);

            // In each CreateTable, the sixth Column argument is the nullable flag. For example,
            // label, last_execute and name_id accept null, while the schedule columns (start_time,
            // valid_start, valid_end, expiration_date, expiration_time) are non-null ints.
            migrationBuilder.CreateTable("tb_sys_cronjob", table => new
            {
                id = table.Column<int>("int", null, null, false, null, false, null),
                cron_expression = table.Column<string>("varchar(64)", null, 64, false, null, false, null),
                enable = table.Column<bool>("bool", null, null, false, null, false, null),
                expiration_date = table.Column<int>("int", null, null, false, null, false, null),
                expiration_time = table.Column<int>("int", null, null, false, null, false, null),
                label = table.Column<string>("varchar", null, null, false, null, true, null),
                last_execute = table.Column<DateTime>("timestamp", null, null, false, null, true, null),
                name_id = table.Column<string>("varchar(128)", null, 128, false, null, true, null),
                start_time = table.Column<int>("int", null, null, false, null, false, null),
                valid_end = table.Column<int>("int", null, null, false, null, false, null),
                valid_start = table.Column<int>("int", null, null, false, null, false, null),
                run_at = table.Column<DateTime>("timestamp", null, null, false, null, false, null)
            }, null, table =>
            {
                table.PrimaryKey("PK_tb_sys_cronjob", x => x.id);
            });

            // cron_job_id is a plain int column. No constraint here links it to tb_sys_cronjob,
            // and the same holds for the node and trigger tables below.
            migrationBuilder.CreateTable("tb_sys_cronjob_log", table => new
            {
                id = table.Column<int>("int", null, null, false, null, false, null),
                cron_job_id = table.Column<int>("int", null, null, false, null, false, null),
                execute_time = table.Column<DateTime>("timestamp", null, null, false, null, false, null),
                detail = table.Column<string>("varchar", null, 4000, false, null, true, null)
            }, null, table =>
            {
                table.PrimaryKey("PK_tb_sys_cronjob_log", x => x.id);
            });

            // value is a nullable bytea column, the only binary column among the new tables.
            migrationBuilder.CreateTable("tb_sys_cronjob_node", table => new
            {
                id = table.Column<int>("int", null, null, false, null, false, null),
                cron_job_id = table.Column<int>("int", null, null, false, null, false, null),
                description = table.Column<string>("varchar(64)", null, 64, false, null, false, null),
                nodeid = table.Column<int>("int", null, null, false, null, false, null),
                status = table.Column<bool>("bool", null, null, false, null, false, null),
                trigger_id = table.Column<int>("int", null, null, false, null, false, null),
                trigger_type = table.Column<int>("int", null, null, false, null, false, null),
                value = table.Column<byte[]>("bytea", null, null, false, null, true, null)
            }, null, table =>
            {
                table.PrimaryKey("PK_tb_sys_cronjob_node", x => x.id);
            });

            // parent_trigger_id is a non-null int, so every trigger row must supply a value.
            migrationBuilder.CreateTable("tb_sys_cronjob_trigger", table => new
            {
                id = table.Column<int>("int", null, null, false, null, false, null),
                cron_job_id = table.Column<int>("int", null, null, false, null, false, null),
                parent_trigger_id = table.Column<int>("int", null, null, false, null, false, null),
                trigger_time = table.Column<DateTime>("timestamp", null, null, false, null, false, null),
                type = table.Column<string>("varchar", null, null, false, null, true, null)
            }, null, table =>
            {
                table.PrimaryKey("PK_tb_sys_cronjob_trigger", x => x.id);
            });

            // A two-column id/value table whose value holds at most 256 characters.
            migrationBuilder.CreateTable("tb_sys_namevalue_zhcn", table => new
            {
                id = table.Column<int>("int", null, null, false, null, false, null),
                value = table.Column<string>("varchar(256)", null, 256, false, null, true, null)
            }, null, table =>
            {
                table.PrimaryKey("PK_tb_sys_namevalue_zhcn", x => x.id);
            });

            // The anonymous DO block checks information_schema.columns and adds tb_sys_email.name
            // only when it is absent. This lets the statement run whether or not the column
            // already exists.
            migrationBuilder.Sql("do $$\r\ndeclare\r\nv_count int;\r\nv_command character varying;\r\nbegin\r\n\tselect count(*) into v_count from information_schema.COLUMNS WHERE TABLE_NAME = 'tb_sys_email' AND COLUMN_NAME = 'name';\r\n\tif v_count = 0 then\r\n\t\tALTER TABLE tb_sys_email ADD name VARCHAR(64);\r\n\tend if;\r\nend $$;", false);

            // Must follow the block above, because the insert writes the name column. The WHERE
            // NOT EXISTS guard inserts the row with id 99 and owner_id 0 only when no owner_id 0
            // row exists, so repeating it adds nothing.
            migrationBuilder.Sql("INSERT into tb_sys_email (id,owner_id,email_address,credential,smtp_host,smtp_port,name)\r\n            SELECT 99, 0, '', '', '', 25, ''\r\n            where not EXISTS (SELECT id from tb_sys_email where owner_id = 0) ", false);

            // Runs last, after every column and data change above has been applied.
            DataOperations.Postgre_UpdateViewOfWorkflow_AddFlowEnd(migrationBuilder);
        }
    }
}
