using Renvevio.SqlServer;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20200828090743_Update252")]
    public partial class Update252 : Migration
    {
        /// <summary>
        /// The SQL Server form of the 2.5.2 step of the PostgreSQL part: is_match on formula fields,
        /// and the parsed query and execution columns of hyperlinks and connections.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "is_match",
                table: "tb_sys_update_formula_field",
                type: "bit",
                nullable: true);

            // Existing rows get 0 before the column becomes NOT NULL.
            migrationBuilder.Sql(@"UPDATE [tb_sys_update_formula_field] SET [is_match] = 0;");
            migrationBuilder.Sql(@"ALTER TABLE [tb_sys_update_formula_field] ALTER COLUMN [is_match] BIT NOT NULL;");

            migrationBuilder.AddColumn<byte[]>(
                name: "ast_query",
                table: "tb_sys_template_hyperlink",
                type: "varbinary(8000)",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "ast_exec",
                table: "tb_sys_template_hyperlink",
                type: "varbinary(8000)",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_expression",
                table: "tb_sys_template_hyperlink",
                type: "nvarchar(4000)",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_filter",
                table: "tb_sys_template_hyperlink",
                type: "nvarchar(4000)",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_param",
                table: "tb_sys_template_hyperlink",
                type: "nvarchar(1000)",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_ref_field",
                table: "tb_sys_template_hyperlink",
                type: "nvarchar(1000)",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "ast_query",
                table: "tb_sys_template_connect",
                type: "varbinary(8000)",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "ast_exec",
                table: "tb_sys_template_connect",
                type: "varbinary(8000)",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_expression",
                table: "tb_sys_template_connect",
                type: "nvarchar(4000)",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_filter",
                table: "tb_sys_template_connect",
                type: "nvarchar(4000)",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_param",
                table: "tb_sys_template_connect",
                type: "nvarchar(1000)",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_ref_field",
                table: "tb_sys_template_connect",
                type: "nvarchar(1000)",
                maxLength: 1000,
                nullable: true);
        }

    }
}
