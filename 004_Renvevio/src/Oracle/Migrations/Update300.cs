/*
 * An Entity Framework Core migration for Oracle that reshapes the schema. It removes columns and
 * email or message rows from the update-formula tables, adds columns to workflow, template and
 * dataspec tables, creates the cron job tables and a name/value table, ensures the email table has
 * a name column and a row for owner 0, and ends with a shared helper call. Most added columns
 * follow one pattern: add as nullable, fill with raw SQL, then use ALTER ... MODIFY to make them
 * NOT NULL. Each fill step depends on the AddColumn before it, so the statements must stay in this
 * order.
 */
using System;
using Oracle.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]
    [Migration("20201114023639_Update300")]
    public partial class Update300 : Migration
    {
        /// <summary>
        /// Applies every step in the order written. A backfill or NOT NULL change placed before its
        /// AddColumn would fail because the column would not exist yet.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Eight columns are dropped from tb_sys_update_formula. is_email and is_message are
            // kept because the deletes below filter on them.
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

            // Deletes child rows in tb_sys_update_formula_field whose owner formula is flagged as
            // email or message. This must run before the parent delete, because the EXISTS
            // subquery finds nothing once the parents are gone and the children would be left
            // behind.
            migrationBuilder.Sql("delete from \"tb_sys_update_formula_field\" \r\nwhere exists(select * from \"tb_sys_update_formula\"  where \"tb_sys_update_formula_field\".\"owner_id\" = \"tb_sys_update_formula\".\"id\" \r\nand (\"tb_sys_update_formula\".\"is_email\" = 1 or \"tb_sys_update_formula\".\"is_message\" = 1))");
            // Removes the flagged formula rows after their fields have already been deleted.
            migrationBuilder.Sql("DELETE FROM \"tb_sys_update_formula\" WHERE \"is_email\" = 1 OR \"is_message\" = 1");

            migrationBuilder.DropColumn(
                name: "hide_field",
                table: "tb_sys_template");

            // Added as nullable so existing rows accept the new column. The next three statements
            // fill it and then make it NOT NULL.
            migrationBuilder.AddColumn<int>(
                name: "flowend",
                table: "tb_sys_workflow_task",
                type: "int",
                nullable: true);

            // Sets flowend = 1 on a task with status 3 when no other task names it as prev_id,
            // meaning it is the last task in its chain. Example: task 10 and task 11 (prev_id 10),
            // both status 3. Task 10 has a successor and stays NULL, while task 11 gets 1.
            migrationBuilder.Sql("UPDATE \"tb_sys_workflow_task\" \"a\" SET \"a\".\"flowend\" = 1 WHERE \"a\".\"status\" = 3 AND NOT EXISTS(SELECT * FROM \"tb_sys_workflow_task\" \"b\" WHERE \"a\".\"id\" = \"b\".\"prev_id\")");
            // Every task not marked above gets 0. Oracle refuses MODIFY ... NOT NULL while any
            // NULL remains, so this step must come before the next one.
            migrationBuilder.Sql("UPDATE \"tb_sys_workflow_task\" SET \"flowend\" = 0 WHERE \"flowend\" IS NULL");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_workflow_task\" MODIFY \"flowend\" INT NOT NULL");

            // end_date stays nullable because running instances have no end.
            migrationBuilder.AddColumn<DateTime>(
                name: "end_date",
                table: "tb_sys_workflow_instance",
                type: "timestamp",
                nullable: true);

            // The UPDATE has no WHERE clause, so every instance is written. An instance gets the
            // submit_date of its task with status 3, activity_type 9 and a non-null submit_date,
            // and gets NULL if it has no such task. The update succeeds only if each instance has
            // at most one matching task.
            migrationBuilder.Sql("update \"tb_sys_workflow_instance\" \r\nset \"end_date\" = (select \"submit_date\" from \"tb_sys_workflow_task\" \r\nwhere \"tb_sys_workflow_task\".\"status\" = 3 and \"tb_sys_workflow_task\".\"activity_type\" = 9 and \"tb_sys_workflow_task\".\"submit_date\" is not null \r\nand \"tb_sys_workflow_instance\".\"id\" = \"tb_sys_workflow_task\".\"instance_id\")");

            // The bool is stored as NUMBER(1,0). It is filled with 0, meaning false, and then made
            // NOT NULL.
            migrationBuilder.AddColumn<bool>(
                name: "is_unpause",
                table: "tb_sys_workflow_activity",
                type: "NUMBER(1,0)",
                nullable: true);

            migrationBuilder.Sql("UPDATE \"tb_sys_workflow_activity\" SET \"is_unpause\" = 0");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_workflow_activity\" MODIFY \"is_unpause\" number(1) NOT NULL");

            migrationBuilder.AddColumn<int>(
                name: "validate_option",
                table: "tb_sys_template_table",
                type: "int",
                nullable: true);

            migrationBuilder.Sql("UPDATE \"tb_sys_template_table\" SET \"validate_option\" = 0");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_template_table\" MODIFY \"validate_option\" INT NOT NULL");

            // fail_textid is filled with 0 but no MODIFY follows, so the column stays nullable and
            // new rows may still hold NULL.
            migrationBuilder.AddColumn<int>(
                name: "fail_textid",
                table: "tb_sys_template_field_spec",
                type: "int",
                nullable: true);

            migrationBuilder.Sql("UPDATE \"tb_sys_template_field_spec\" SET \"fail_textid\" = 0");

            // Uses the same add, fill with 0, make NOT NULL sequence as validate_option above.
            migrationBuilder.AddColumn<int>(
                name: "operation",
                table: "tb_sys_template_field_condition",
                type: "int",
                nullable: true);

            migrationBuilder.Sql("UPDATE \"tb_sys_template_field_condition\" SET \"operation\" = 0");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_template_field_condition\" MODIFY \"operation\" INT NOT NULL");

            migrationBuilder.AddColumn<int>(
                name: "type",
                table: "tb_sys_template_connect_node",
                type: "int",
                nullable: true);

            migrationBuilder.Sql("UPDATE \"tb_sys_template_connect_node\" SET \"type\" = 0");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_template_connect_node\" MODIFY \"type\" INT NOT NULL");

            // Four columns are added here as nullable and filled together by the single UPDATE
            // further down.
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

            migrationBuilder.AddColumn<bool>(
                name: "history_enable",
                table: "tb_sys_template_connect",
                type: "NUMBER(1,0)",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "open_type",
                table: "tb_sys_template_connect",
                type: "int",
                nullable: true);

            // preview_field and unhandle_message are left out of the backfill and stay nullable,
            // so existing rows keep NULL.
            migrationBuilder.AddColumn<string>(
                name: "preview_field",
                table: "tb_sys_template_connect",
                type: "NCLOB",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "unhandle_message",
                table: "tb_sys_template_connect",
                type: "NCLOB",
                maxLength: 1000,
                nullable: true);

            // One UPDATE sets all four new columns to 0 for every row. The four ALTERs that follow
            // can then each tighten one column to NOT NULL.
            migrationBuilder.Sql("UPDATE \"tb_sys_template_connect\" SET \"connect_mode_flag\" = 0, \"connect_mode_type\" = 0, \"history_enable\" = 0,\"open_type\" = 0");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_template_connect\" MODIFY \"connect_mode_flag\" INT NOT NULL");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_template_connect\" MODIFY \"connect_mode_type\" INT NOT NULL");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_template_connect\" MODIFY \"history_enable\" number(1) NOT NULL");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_template_connect\" MODIFY \"open_type\" INT NOT NULL");

            // mobile_entry_mode follows the add, fill with 0, make NOT NULL pattern.
            migrationBuilder.AddColumn<int>(
                name: "mobile_entry_mode",
                table: "tb_sys_template",
                type: "int",
                nullable: true);

            migrationBuilder.Sql("UPDATE \"tb_sys_template\" SET \"mobile_entry_mode\" = 0");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_template\" MODIFY \"mobile_entry_mode\" INT NOT NULL");

            // field_option is added as nullable with no backfill, so existing tree fields get
            // NULL.
            migrationBuilder.AddColumn<string>(
                name: "field_option",
                table: "tb_sys_dataspec_tree_field",
                type: "NCLOB",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "version",
                table: "tb_sys_dataspec_serial_set",
                type: "int",
                nullable: true);

            // Existing serial sets get -2147483648, the smallest 32-bit int, before the column
            // becomes NOT NULL.
            migrationBuilder.Sql("UPDATE \"tb_sys_dataspec_serial_set\" SET \"version\" = -2147483648");
            migrationBuilder.Sql("ALTER TABLE \"tb_sys_dataspec_serial_set\" MODIFY \"version\" INT NOT NULL");

            // The id columns are declared as plain int primary keys with no identity annotation,
            // so each insert must supply its own id.
            migrationBuilder.CreateTable(
                name: "tb_sys_cronjob",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false),
                    enable = table.Column<bool>(type: "NUMBER(1,0)", nullable: false),
                    handler = table.Column<int>(type: "int", nullable: false),
                    watcher = table.Column<int>(type: "int", nullable: false),
                    parameter = table.Column<string>(type: "NCLOB", nullable: true),
                    last_fire_time = table.Column<DateTime>(type: "timestamp", nullable: true),
                    cron_expression = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: true),
                    cron_type = table.Column<int>(type: "int", nullable: false),
                    builtin = table.Column<int>(type: "int", nullable: false),
                    status = table.Column<int>(type: "int", nullable: false),
                    timestamp = table.Column<DateTime>(type: "timestamp", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_cronjob", x => x.id);
                });

            // cron_id is stored with no foreign key constraint. Only the primary key is declared,
            // so the database does not check that the referenced job exists.
            migrationBuilder.CreateTable(
                name: "tb_sys_cronjob_log",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    cron_id = table.Column<int>(type: "int", nullable: false),
                    start_date = table.Column<DateTime>(type: "timestamp", nullable: false),
                    description = table.Column<string>(type: "NCLOB", maxLength: 4000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_cronjob_log", x => x.id);
                });

            // Per-node rows keep pid and server_port as required ints, and the log is stored as a
            // nullable blob.
            migrationBuilder.CreateTable(
                name: "tb_sys_cronjob_node",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    type = table.Column<int>(type: "int", nullable: false),
                    name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false),
                    status = table.Column<int>(type: "int", nullable: false),
                    enable = table.Column<bool>(type: "NUMBER(1,0)", nullable: false),
                    pid = table.Column<int>(type: "int", nullable: false),
                    server_port = table.Column<int>(type: "int", nullable: false),
                    log = table.Column<byte[]>(type: "blob", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_cronjob_node", x => x.id);
                });

            // log_id and cron_id are plain int columns with no declared foreign keys, just like
            // the log table.
            migrationBuilder.CreateTable(
                name: "tb_sys_cronjob_trigger",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    log_id = table.Column<int>(type: "int", nullable: false),
                    cron_id = table.Column<int>(type: "int", nullable: false),
                    trigger_time = table.Column<DateTime>(type: "timestamp", nullable: false),
                    description = table.Column<string>(type: "NCLOB", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_cronjob_trigger", x => x.id);
                });

            // Holds an id and an optional value of up to 256 characters.
            migrationBuilder.CreateTable(
                name: "tb_sys_namevalue_zhcn",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    value = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_namevalue_zhcn", x => x.id);
                });

            // This PL/SQL block counts matching columns in all_tab_columns for the current user's
            // schema and adds "name" only when the count is 0, so the step succeeds whether or not
            // the column already exists. The lowercase names in the lookup match because the
            // tables use quoted lowercase identifiers.
            migrationBuilder.Sql("declare\r\nv_count integer;\r\nbegin\r\n    select count(*) into v_count from all_tab_columns where table_name ='tb_sys_email' and column_name = 'name' and owner = (select username from user_users);\r\n    if v_count= 0 then\r\n        EXECUTE IMMEDIATE 'ALTER TABLE '||'\"'||'tb_sys_email'||'\"'||' ADD '||'\"'||'name'||'\"'||' NVARCHAR2(64)';\r\n    end if;\r\nend;");
            // Selecting from dual yields one row, and NOT EXISTS limits the insert to the case
            // where no row has owner_id 0. When such a row already exists, nothing is inserted and
            // the existing row is unchanged.
            migrationBuilder.Sql("INSERT into \"tb_sys_email\" (\"id\",\"owner_id\",\"email_address\",\"credential\",\"smtp_host\",\"smtp_port\",\"name\")\r\n            SELECT 99, 0, '', '', '', 25, '' from dual\r\n            where not EXISTS (SELECT \"id\" from \"tb_sys_email\" where \"owner_id\" = 0) ");

            // Runs last, after flowend exists and is NOT NULL, and receives this migration's
            // builder.
            DataOperations.Oracle_UpdateViewOfWorkflow_AddFlowEnd(migrationBuilder);
        }
    }
}
