/*
 * Moves the MySQL schema between two states with EF Core migrations. Up reshapes
 * tb_sys_template_field_spec by replacing spec_mapping_name with four exe_* columns and widening
 * its key to three columns. It also turns tb_sys_template_field.spec_id into text and shrinks
 * tb_sys_dept.full_path so that column can be indexed. Down reverses these schema steps in roughly
 * the opposite order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.MySql.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;

    [DbContext(typeof(MySqlDbContext))]
    [Migration("20200314024138_Update238")]
    public partial class Update238 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The key is dropped first because it is rebuilt on three columns at the end of Up.
            migrationBuilder.DropPrimaryKey(
                name: "PK_tb_sys_template_field_spec",
                table: "tb_sys_template_field_spec");

            migrationBuilder.DropColumn(
                name: "spec_mapping_name",
                table: "tb_sys_template_field_spec");

            migrationBuilder.AddColumn<string>(
                name: "exe_expression",
                table: "tb_sys_template_field_spec",
                type: "text",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "exe_ast",
                table: "tb_sys_template_field_spec",
                type: "blob",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exe_condition",
                table: "tb_sys_template_field_spec",
                type: "text",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exe_param",
                table: "tb_sys_template_field_spec",
                type: "text",
                maxLength: 1000,
                nullable: true);

            // Existing integer values are carried over by MySQL as their text form, so 42 becomes
            // "42".
            migrationBuilder.AlterColumn<string>(
                name: "spec_id",
                table: "tb_sys_template_field",
                type: "text",
                maxLength: 1024,
                nullable: true,
                oldClrType: typeof(int),
                oldType: "int",
                oldNullable: true);

            migrationBuilder.AddColumn<int>(
                name: "data_option",
                table: "tb_sys_template_field",
                type: "int",
                nullable: true);

            // MySQL cannot index a TEXT column without a prefix length, so the index created below
            // needs varchar. Depending on SQL mode, any path longer than 500 characters is either
            // truncated or makes this step fail.
            migrationBuilder.AlterColumn<string>(
                name: "full_path",
                table: "tb_sys_dept",
                type: "varchar(500)",
                maxLength: 500,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text",
                oldMaxLength: 2000,
                oldNullable: true);

            // id alone was the old key, so existing rows cannot collide on this wider key.
            migrationBuilder.AddPrimaryKey(
                name: "PK_tb_sys_template_field_spec",
                table: "tb_sys_template_field_spec",
                columns: new[] { "id", "spec_id", "spec_type" });

            // Trailing spaces are trimmed and one '/' is appended to paths starting with -1. For
            // example, "-1/3/7" becomes "-1/3/7/". "-1/3/" is left alone because its reversed
            // trimmed form starts with '/'.
            migrationBuilder.Sql(@"UPDATE tb_sys_dept SET full_path = CONCAT(RTRIM(full_path), '/') WHERE full_path LIKE '-1%' AND REVERSE(RTRIM(full_path)) NOT LIKE '/%';");

            migrationBuilder.CreateIndex(
                name: "IX_tb_sys_dept_full_path",
                table: "tb_sys_dept",
                column: "full_path");

            // Runs after all schema changes, so it sees the new columns and key.
            DataOperations.InitializeFunctionType(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The composite key has to go before the key can be set back to id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_tb_sys_template_field_spec",
                table: "tb_sys_template_field_spec");

            // The index is removed before full_path returns to TEXT, since MySQL would not accept
            // a plain index on it.
            migrationBuilder.DropIndex(
                name: "IX_tb_sys_dept_full_path",
                table: "tb_sys_dept");

            migrationBuilder.DropColumn(
                name: "exe_ast",
                table: "tb_sys_template_field_spec");

            migrationBuilder.DropColumn(
                name: "exe_condition",
                table: "tb_sys_template_field_spec");

            migrationBuilder.DropColumn(
                name: "exe_param",
                table: "tb_sys_template_field_spec");

            migrationBuilder.DropColumn(
                name: "data_option",
                table: "tb_sys_template_field");

            // The column is renamed rather than dropped, so its values are kept under the old
            // name.
            migrationBuilder.RenameColumn(
                name: "exe_expression",
                table: "tb_sys_template_field_spec",
                newName: "spec_mapping_name");

            // Only text that MySQL can read as an integer converts back cleanly.
            migrationBuilder.AlterColumn<int>(
                name: "spec_id",
                table: "tb_sys_template_field",
                type: "int",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text",
                oldMaxLength: 1024,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "full_path",
                table: "tb_sys_dept",
                type: "text",
                maxLength: 2000,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "varchar(500)",
                oldMaxLength: 500,
                oldNullable: true);

            // The slashes appended in Up are not removed when the key is restored.
            migrationBuilder.AddPrimaryKey(
                name: "PK_tb_sys_template_field_spec",
                table: "tb_sys_template_field_spec",
                column: "id");
        }
    }
}
