/*
 * An Entity Framework Core migration whose Up step reshapes tables in the dbo schema. It drops
 * eight flag columns from tb_sys_template_field and adds nullable columns to tb_sys_user and
 * tb_sys_template, which raw SQL then fills with zero. It also inserts a data-spec summary row and
 * sets field_length to 500 for some template fields.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20200109023025_Update235")]
    public partial class Update235 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each DropColumn removes the column together with any values stored in it.
            migrationBuilder.DropColumn(
                name: "is_allow_manual",
                table: "tb_sys_template_field",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "is_clean",
                table: "tb_sys_template_field",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "is_hide_date_selector",
                table: "tb_sys_template_field",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "is_manual_validation",
                table: "tb_sys_template_field",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "is_rich_text",
                table: "tb_sys_template_field",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "is_rounding",
                table: "tb_sys_template_field",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "is_save_datetime",
                table: "tb_sys_template_field",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "is_normal_format",
                table: "tb_sys_template_field",
                schema: "dbo");

            migrationBuilder.EnsureSchema(
                name: "sys");

            migrationBuilder.AddColumn<int>(
                name: "signature",
                table: "tb_sys_user",
                type: "int",
                nullable: true,
                schema: "dbo");

            // The new column is nullable, so existing rows start as NULL. This sets them to 0, but
            // only for rows with a positive id; any row with id 0 or below keeps NULL.
            migrationBuilder.Sql("UPDATE tb_sys_user SET signature = 0 WHERE id > 0;");

            migrationBuilder.AddColumn<bool>(
                name: "compressable",
                table: "tb_sys_template",
                type: "bit",
                nullable: true,
                schema: "dbo");

            migrationBuilder.AddColumn<int>(
                name: "upload_mode",
                table: "tb_sys_template",
                type: "int",
                nullable: true,
                schema: "dbo");

            // Both template columns are filled in one statement, with the same id > 0 filter as
            // the user back-fill.
            migrationBuilder.Sql("UPDATE tb_sys_template SET upload_mode = 0, compressable = 0 WHERE id > 0;");

            // The new id is one more than the current maximum, so if the largest id is 41, the row
            // gets 42. The same batch adds one to seq in the tb_sys_sequence row with id 2000.
            migrationBuilder.Sql("INSERT tb_sys_dataspec_summary(id, base_type, spec_id, spec_name)\r\nVALUES((SELECT MAX(id) FROM tb_sys_dataspec_summary) + 1, 0, 20, N'当前用户签名');\r\nUPDATE tb_sys_sequence SET seq += 1 WHERE id = 2000;");

            // The range is inclusive, so only base_type 5 and 6 are changed. All other fields keep
            // their length.
            migrationBuilder.Sql("UPDATE tb_sys_template_field SET field_length = 500 WHERE base_type >= 5 AND base_type <=6;");
        }
    }
}
