/*
 * Reshapes the SQL Server schema in one Entity Framework Core migration. It copies the sequence
 * table's rows to a backup table, then empties that table and rebuilds it around a new integer id
 * key. It also drops and repurposes columns on the template tables, moves every listed table into
 * the dbo schema, and adds columns and six new tables. Finally it seeds a category row and
 * restores one sequence value from the backup. The order matters: the backup must precede the
 * truncate and column drops, the tables must be moved before the dbo-qualified changes, and the
 * restore reads table_name, which by then exists only in the backup.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext)), MigrationAttribute("20190404010534_Update111")]
    public partial class Update111 : Migration
    {
        /// <summary>
        /// Queues the whole upgrade as one ordered list of operations. Raw Sql statements and
        /// schema changes run in the order written, so each statement sees the schema exactly as
        /// the operations above it left it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SELECT INTO creates its target table and fails if that table already exists, so any
            // leftover backup is dropped first. The 'U' argument limits the existence check to
            // user tables.
            migrationBuilder.Sql("IF OBJECT_ID('tb_sys_sequence_backup', 'U') is not null DROP table tb_sys_sequence_backup");
            // Copies every row and column, including table_name and column_name, which are dropped
            // from the live table below. The backup is not removed in this method, and the final
            // statement reads from it.
            migrationBuilder.Sql("SELECT * INTO tb_sys_sequence_backup FROM tb_sys_sequence");
            // Empties the table so that the new non-nullable id, update_time and update_version
            // columns, and the primary key on id, are added to a table with no rows. No existing
            // row then needs values for them, and no duplicate id can block the key.
            migrationBuilder.Sql("TRUNCATE TABLE tb_sys_sequence");

            // Dropped before the table's columns are reshaped. It is re-added under the same name
            // on the new id column further down, and dropping it here frees that name.
            migrationBuilder.DropPrimaryKey(name: "PK_tb_sys_sequence", table: "tb_sys_sequence");

            // Dropping a column discards its data. Nothing here copies is_auto_merge, table_title,
            // open_engine or template_title anywhere else.
            migrationBuilder.DropColumn(
                name: "is_auto_merge",
                table: "tb_sys_template_table");

            migrationBuilder.DropColumn(
                name: "table_title",
                table: "tb_sys_template_table");

            migrationBuilder.DropColumn(
                name: "open_engine",
                table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "template_title",
                table: "tb_sys_template");

            // After this drop and the next one, table_name and column_name survive only in
            // tb_sys_sequence_backup, which is where the closing restore looks them up.
            migrationBuilder.DropColumn(
                name: "table_name",
                table: "tb_sys_sequence");

            migrationBuilder.DropColumn(
                name: "column_name",
                table: "tb_sys_sequence");

            //rename table
            migrationBuilder.EnsureSchema(name: "dbo");
            // A RenameTable call with newSchema and no newName keeps the table's name and
            // transfers it into dbo; the EnsureSchema call above makes sure dbo exists. Every
            // later operation on these tables passes schema "dbo" to match.
            migrationBuilder.RenameTable(name: "tb_sys_workflow_transmission", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_workflow_task_log", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_workflow_task", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_workflow_instance", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_workflow_direction", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_workflow_category", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_workflow_activity", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_workflow", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_view_source_relation", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_view_source", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_view_field", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_view", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_user_role", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_user_org", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_user", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_update_formula_source", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_update_formula_relation", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_update_formula_field", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_update_formula", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_token", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_template_table", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_template_permission", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_template_file", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_template_field_condition", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_template_field", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_template_connect_node", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_template_connect", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_template_category", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_template", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_stored_procedure_param", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_stored_procedure", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_smallfile", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_sequence", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_role_org", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_role", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_query_formula_source", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_query_formula_relation", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_query_formula_field", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_query_formula", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_message", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_log", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_link_server_registration", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_link_server", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_link_object_column", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_link_object_collection", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_largefile", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_fun_type", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_fun_param", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_fun", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_error_log", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dept", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_datatype", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dataspec_summary", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dataspec_serial_log", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dataspec_serial_item", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dataspec_serial", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dataspec_list_source", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dataspec_list_relation", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dataspec_list_field", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dataspec_list", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dataspec_combo_node", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_dataspec_combo", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_control_source", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_control_relation", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_control", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_combine_view_source", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_combine_view_output", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_combine_view_field", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_combine_view", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_classification", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_chart_source_table", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_chart_source_sort_order", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_chart_source_relation", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_chart_source_field", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_chart_source", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_chart_permission", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_chart_category", newSchema: "dbo");
            migrationBuilder.RenameTable(name: "tb_sys_chart", newSchema: "dbo");

            // Renaming keeps the old column's type and stored values. The UPDATE right after then
            // overwrites them with 0 in every row, so former is_excel_formula values are not
            // carried into the new column.
            migrationBuilder.RenameColumn(
                name: "is_excel_formula",
                table: "tb_sys_template_table",
                newName: "is_interval_active",
                schema: "dbo");
            migrationBuilder.Sql("UPDATE dbo.tb_sys_template_table SET is_interval_active = 0");

            migrationBuilder.RenameColumn(
                name: "template_id",
                table: "tb_sys_template",
                newName: "work_mode",
                schema: "dbo");
            // Same pattern as above: work_mode keeps template_id's type, but every existing row is
            // cleared to NULL, so all current templates start with no mode.
            migrationBuilder.Sql("UPDATE dbo.tb_sys_template SET work_mode = NULL");

            // Added as nullable so existing rows can take the column without a default.
            migrationBuilder.AddColumn<bool>(
                name: "is_reserve",
                table: "tb_sys_view",
                type: "bit",
                nullable: true,
                schema: "dbo");
            // Gives every current row 0. Rows inserted later get NULL unless the insert supplies a
            // value, because no default is declared.
            migrationBuilder.Sql("UPDATE dbo.tb_sys_view SET is_reserve = 0");

            migrationBuilder.AddColumn<string>(
                name: "interval_color",
                table: "tb_sys_template_table",
                type: "varchar(64)",
                nullable: true,
                schema: "dbo");

            migrationBuilder.AddColumn<int>(
                name: "edit_mode",
                table: "tb_sys_template",
                type: "int",
                nullable: true,
                schema: "dbo");

            migrationBuilder.AddColumn<int>(
                name: "view_mode",
                table: "tb_sys_template",
                type: "int",
                nullable: true,
                schema: "dbo");

            // This column, like update_time and update_version below, is non-nullable with no
            // default. It relies on the truncate above having left the table empty.
            migrationBuilder.AddColumn<int>(
                name: "id",
                table: "tb_sys_sequence",
                type: "int",
                nullable: false,
                schema: "dbo");

            migrationBuilder.AddColumn<DateTime>(
                name: "update_time",
                table: "tb_sys_sequence",
                type: "datetime2",
                nullable: false,
                schema: "dbo");

            migrationBuilder.AddColumn<int>(
                name: "update_version",
                table: "tb_sys_sequence",
                type: "int",
                nullable: false,
                schema: "dbo");

            // Added as nullable and then backfilled by the UPDATE below, rather than created
            // non-nullable.
            migrationBuilder.AddColumn<int>(
                name: "sheet_id",
                table: "tb_sys_link_server_registration",
                type: "int",
                nullable: true,
                schema: "dbo");
            // Right after the column is added every existing row holds NULL, so the WHERE clause
            // matches all rows and each one gets 0.
            migrationBuilder.Sql("UPDATE tb_sys_link_server_registration SET sheet_id = 0 WHERE sheet_id IS NULL");

            // Changes the column from bit to nullable int, and SQL Server converts the stored
            // values. For example, a row holding true reads 1 afterward and a row holding false
            // reads 0.
            migrationBuilder.AlterColumn<int>(
                name: "source_type",
                table: "tb_sys_dataspec_combo",
                type: "int",
                nullable: true,
                schema: "dbo",
                oldClrType: typeof(bool),
                oldType: "bit");

            // The maxLength of 64 matches the nvarchar(64) store type, so the model and the column
            // agree on the limit.
            migrationBuilder.AddColumn<string>(
                name: "source_name",
                table: "tb_sys_chart_source",
                type: "nvarchar(64)",
                maxLength: 64,
                nullable: true,
                schema: "dbo");

            // Unlike the other new sequence columns, this one has a server default. Any insert
            // that omits it, such as the restore at the end, stores the current UTC time from
            // SYSUTCDATETIME().
            migrationBuilder.AddColumn<DateTime>(
                name: "utc_timestamp",
                table: "tb_sys_sequence",
                type: "datetime2",
                nullable: false,
                defaultValueSql: "SYSUTCDATETIME()",
                schema: "dbo");

            // Recreates the key under its previous name, now on id alone, so each sequence row
            // must carry a distinct id.
            migrationBuilder.AddPrimaryKey(
                name: "PK_tb_sys_sequence",
                table: "tb_sys_sequence",
                column: "id",
                schema: "dbo");

            // The new tables declare their id columns without an identity annotation. The database
            // therefore does not generate ids, and every insert must supply one.
            migrationBuilder.CreateTable(
                name: "tb_sys_template_chart",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    chart_id = table.Column<int>(type: "int", nullable: false),
                    is_active = table.Column<bool>(type: "bit", nullable: false),
                    update_time = table.Column<int>(type: "int", nullable: false),
                    update_version = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here. chart_id is an ordinary int with no
                    // foreign key, so the database does not check that it matches an existing
                    // chart.
                    table.PrimaryKey("PK_tb_sys_template_chart", x => x.id);
                },
                schema: "dbo");

            // table_id and source_id are plain ints with no foreign key constraint. Links to other
            // tables are kept by value only, not enforced by the database.
            migrationBuilder.CreateTable(
                name: "tb_sys_template_chart_source",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    table_id = table.Column<int>(type: "int", nullable: false),
                    source_id = table.Column<int>(type: "int", nullable: false),
                    chart_cell_range = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    source_cell_range = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_template_chart_source", x => x.id);
                },
                schema: "dbo");

            // Holds warning definitions. time_transfer_record uses the older datetime type, while
            // the sequence table's new timestamps use datetime2.
            migrationBuilder.CreateTable(
                name: "tb_sys_warning",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    cell_range = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    therole = table.Column<bool>(type: "bit", nullable: false),
                    warning_mode = table.Column<int>(type: "int", nullable: false),
                    is_active = table.Column<bool>(type: "bit", nullable: false),
                    warning_remind = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: true),
                    excel_formula = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    master_cell = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    view_formula = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    exec_sheet_name = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    exec_cell_range = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    data_transfer = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    time_transfer_count = table.Column<int>(type: "int", nullable: false),
                    time_transfer_record = table.Column<DateTime>(type: "datetime", nullable: true)
                },
                constraints: table =>
                {
                    // The three tables below each carry a warning_id pointing at this key by value
                    // only; no foreign key or cascade ties them to it.
                    table.PrimaryKey("PK_tb_sys_warning", x => x.id);
                },
                schema: "dbo");

            // Each row links one warning to one field through warning_id and field_id. cell_id is
            // the only nullable int here, so a condition can exist without a cell.
            migrationBuilder.CreateTable(
                name: "tb_sys_warning_field",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    warning_id = table.Column<int>(type: "int", nullable: false),
                    field_id = table.Column<int>(type: "int", nullable: false),
                    excel_formula_cell = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    param1type = table.Column<int>(type: "int", nullable: false),
                    param1value = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    param2value = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    cell_id = table.Column<int>(type: "int", nullable: true),
                    is_or = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_warning_field", x => x.id);
                },
                schema: "dbo");

            // operator is a C# keyword, so the anonymous-type member is named _operator, and the
            // name argument makes the real column name operator.
            migrationBuilder.CreateTable(
                name: "tb_sys_warning_relation",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    warning_id = table.Column<int>(type: "int", nullable: false),
                    relation_id = table.Column<int>(type: "int", nullable: false),
                    excel_formula_cell = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    view_formula_cell = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    _operator = table.Column<string>(name: "operator", type: "varchar(2)", maxLength: 2, nullable: true),
                    param1type = table.Column<int>(type: "int", nullable: false),
                    param1value = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    param1type1 = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    param1value1 = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    param2value1 = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true)
                },
                constraints: table =>
                {
                    // Like the other warning tables, only id is constrained. Several relation rows
                    // can share a warning_id and relation_id pair.
                    table.PrimaryKey("PK_tb_sys_warning_relation", x => x.id);
                },
                schema: "dbo");

            // Associates a warning with a source table through warning_id and table_id, with
            // optional formula cell references for each.
            migrationBuilder.CreateTable(
                name: "tb_sys_warning_source",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    warning_id = table.Column<int>(type: "int", nullable: false),
                    table_id = table.Column<int>(type: "int", nullable: false),
                    excel_formula_cell = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    view_formula_cell = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_warning_source", x => x.id);
                },
                schema: "dbo");

            // Inserts a fixed category row with a negative id and seq, parent_id -1, and a
            // full_path equal to its own id. The same text goes into category_name and full_name.
            // The table name is unqualified, although the table now sits in dbo. create_date comes
            // from the server's local GETDATE().
            migrationBuilder.Sql(@"
INSERT INTO tb_sys_template_category(id, seq, category_name, full_name, parent_id, is_active, create_user,create_date, category_type, full_path)
VALUES(-1002, -2, '外部数据', '外部数据', -1, 1, 2, GETDATE(), 1, -1002)");
            // Restores one sequence value. If the backup holds a row whose table_name is
            // TB_SYS_REPORT_LIST, its seq is copied into a new row with id 10000. For example, a
            // backup seq of 532 yields (10000, 532, now, -2147483648), with utc_timestamp filled
            // by its default. update_version starts at the lowest int value. The subquery must
            // return a single row. If no backup row matches, nothing is inserted and the sequence
            // table stays empty.
            migrationBuilder.Sql(@"
IF EXISTS (SELECT * FROM tb_sys_sequence_backup WHERE table_name = 'TB_SYS_REPORT_LIST')
INSERT INTO tb_sys_sequence(id, seq, update_time, update_version) 
VALUES(10000, (SELECT seq FROM tb_sys_sequence_backup WHERE table_name = 'TB_SYS_REPORT_LIST'),sysutcdatetime(),-2147483648)");
        }
    }
}
