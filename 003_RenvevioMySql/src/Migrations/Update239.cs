/*
 * Adds two nullable text columns and one nullable int column across two tables, and removes them
 * again on rollback. The migrations runner calls Up to apply the change and Down to revert it, and
 * Down drops exactly the columns that Up creates.
 */
#region using

using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

#endregion

namespace Renvevio.MySql.Migrations
{
    [DbContext(typeof(MySqlDbContext))]
    [Migration("20200327020719_Update239")]
    public partial class Update239 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, rows that already exist get null here and need no
            // default value.
            migrationBuilder.AddColumn<string>(
                name: "unique_field",
                table: "tb_sys_template_field_spec",
                type: "text",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "operate_field",
                table: "tb_sys_control",
                type: "text",
                maxLength: 1000,
                nullable: true);

            // A nullable int lets existing controls carry no operation value.
            migrationBuilder.AddColumn<int>(
                name: "operation",
                table: "tb_sys_control",
                type: "int",
                nullable: true);
        }

        /// <summary>
        /// Dropping these columns discards any data stored in them since Up ran.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "unique_field",
                table: "tb_sys_template_field_spec");

            migrationBuilder.DropColumn(
                name: "operate_field",
                table: "tb_sys_control");

            migrationBuilder.DropColumn(
                name: "operation",
                table: "tb_sys_control");
        }
    }
}
