/*
 * Applies one schema step to a SQL Server database under the dbo schema. It removes four flag
 * columns from the update-formula table, adds binary and text columns to the warning, template,
 * chart-source and department tables, turns the template export flag into an integer, creates two
 * tables, and then backfills data. Entity Framework Core runs Up when this migration is applied,
 * executing the builder operations in the order they are called. The raw SQL updates come last
 * because each one touches a column that an earlier operation adds or retypes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20190912053239_Update210")]
    public partial class Update210 : Migration
    {
        /// <summary>
        /// Drops run first, then column additions and the type change, then table creation, then
        /// the data updates. The updates would fail if moved before the AlterColumn and AddColumn
        /// calls they depend on.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values for every row, and nothing here copies
            // them elsewhere first.
            migrationBuilder.DropColumn(
                name: "is_async",
                schema: "dbo",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "is_cascade",
                schema: "dbo",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "is_simulation",
                schema: "dbo",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "is_manual_sql",
                schema: "dbo",
                table: "tb_sys_update_formula");
            // Creates the dbo schema only if it does not already exist, so the operations below
            // that name it can proceed.
            migrationBuilder.EnsureSchema(
                name: "dbo");

            // The ast columns are nullable varbinary(8000), 8000 bytes being the largest fixed
            // varbinary length SQL Server allows, and existing rows get NULL.
            migrationBuilder.AddColumn<byte[]>(
                name: "ast_condition",
                schema: "dbo",
                table: "tb_sys_warning_relation",
                type: "varbinary(8000)",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "ast_expression",
                schema: "dbo",
                table: "tb_sys_warning_field",
                type: "varbinary(8000)",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "ast_filter",
                schema: "dbo",
                table: "tb_sys_warning",
                type: "varbinary(8000)",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "ast_query",
                schema: "dbo",
                table: "tb_sys_warning",
                type: "varbinary(8000)",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ref_field",
                schema: "dbo",
                table: "tb_sys_warning",
                type: "nvarchar(1000)",
                maxLength: 1000,
                nullable: true);

            // Changes is_export from a nullable bit to a nullable int so it can hold values beyond
            // 0 and 1. Converting bit to int maps true to 1 and false to 0 and keeps NULL, which
            // the update at the end relies on.
            migrationBuilder.AlterColumn<int>(
                name: "is_export",
                schema: "dbo",
                table: "tb_sys_template_permission",
                type: "int",
                nullable: true,
                oldClrType: typeof(bool),
                oldType: "bit",
                oldNullable: true);

            migrationBuilder.AddColumn<string>(
                name: "dynamic_style",
                schema: "dbo",
                table: "tb_sys_template_permission",
                type: "varchar(8000)",
                maxLength: 8000,
                nullable: true);

            // is_import is added nullable and never backfilled, so every existing permission row
            // reads NULL for it.
            migrationBuilder.AddColumn<bool>(
                name: "is_import",
                schema: "dbo",
                table: "tb_sys_template_permission",
                type: "bit",
                nullable: true);

            // Because action_type is non-nullable, existing rows need a value, so each existing
            // hyperlink row gets the default 0.
            migrationBuilder.AddColumn<int>(
                name: "action_type",
                schema: "dbo",
                table: "tb_sys_template_hyperlink",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // hyperlink_type starts as NULL for existing rows and is set to 0 by the later update,
            // while trigger_type is left NULL.
            migrationBuilder.AddColumn<int>(
                name: "hyperlink_type",
                schema: "dbo",
                table: "tb_sys_template_hyperlink",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "preview_field",
                schema: "dbo",
                table: "tb_sys_template_hyperlink",
                type: "nvarchar(2000)",
                maxLength: 2000,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "trigger_type",
                schema: "dbo",
                table: "tb_sys_template_hyperlink",
                type: "int",
                nullable: true);

            // is_hidden here and is_unit on the department table are added nullable and then set
            // to 0 for every row by the updates at the end, so old rows read as false rather than
            // NULL.
            migrationBuilder.AddColumn<bool>(
                name: "is_hidden",
                schema: "dbo",
                table: "tb_sys_strategy_chart_source_field",
                type: "bit",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "index_id",
                schema: "dbo",
                table: "tb_sys_strategy_chart_source",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "is_unit",
                schema: "dbo",
                table: "tb_sys_dept",
                type: "bit",
                nullable: true);

            // The id key column carries no identity annotation, so inserts into this table must
            // supply id themselves. sid and type are required integers, while both name columns
            // may be NULL.
            migrationBuilder.CreateTable(
                name: "tb_sys_mutable_name",
                schema: "dbo",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    sid = table.Column<int>(type: "int", nullable: false),
                    type = table.Column<int>(type: "int", nullable: false),
                    pre_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    new_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_mutable_name", x => x.id);
                });

            // Same pattern as the table above: a plain int primary key with no identity, required
            // integer and flag columns, and nullable text and binary columns whose declared
            // lengths cap what callers can store, such as 64 characters in name.
            migrationBuilder.CreateTable(
                name: "tb_sys_template_style_action",
                schema: "dbo",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    fid = table.Column<int>(type: "int", nullable: false),
                    name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    type = table.Column<int>(type: "int", nullable: false),
                    is_enabled = table.Column<bool>(type: "bit", nullable: false),
                    sort = table.Column<int>(type: "int", nullable: false),
                    address = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    location = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    ast_condition = table.Column<byte[]>(type: "varbinary(8000)", maxLength: 8000, nullable: true),
                    number_col = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    ref_col = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    is_empty = table.Column<bool>(type: "bit", nullable: false),
                    parent_id = table.Column<int>(type: "int", nullable: true),
                    default_col = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    first_uid = table.Column<int>(type: "int", nullable: false),
                    tab_uid = table.Column<int>(type: "int", nullable: false),
                    tab_index = table.Column<int>(type: "int", nullable: false),
                    left = table.Column<int>(type: "int", nullable: false),
                    top = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_template_style_action", x => x.id);
                });

            // Runs after the AlterColumn above: a former true flag, now stored as 1, becomes 3,
            // while 0 and NULL are left as they are. For a row that held true, is_export goes from
            // 1 to 3.
            migrationBuilder.Sql(
                @"UPDATE dbo.tb_sys_template_permission SET is_export = 3 WHERE is_export = 1");

            // Sets hyperlink_type to 0 on every row, since there is no WHERE clause.
            migrationBuilder.Sql(
                @"UPDATE dbo.tb_sys_template_hyperlink SET hyperlink_type = 0");

            migrationBuilder.Sql(
                @"UPDATE dbo.tb_sys_strategy_chart_source_field SET is_hidden = 0");

            // Like the previous update, applies to all rows, turning the NULL left by AddColumn
            // into 0.
            migrationBuilder.Sql(
                @"UPDATE dbo.tb_sys_dept SET is_unit = 0");
        }
    }
}
