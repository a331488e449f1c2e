/*
 * EF Core migration for an Oracle schema that adds columns to three tables. Up first adds a
 * required flag column to tb_sys_update_formula_field in three ordered steps: add it as nullable,
 * fill existing rows, then make it NOT NULL. It then adds the same six nullable columns to both
 * tb_sys_template_hyperlink and tb_sys_template_connect: two blob columns and four NCLOB text
 * columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Oracle.Migrations {
    [DbContext(typeof(OracleDbContext))]
    [Migration("20200828091131_Update252")]
    public partial class Update252 : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // The column starts nullable because Oracle cannot add a NOT NULL column without a
            // default to a table that already has rows.
            migrationBuilder.AddColumn<bool>(
                name: "is_match",
                table: "tb_sys_update_formula_field",
                type: "NUMBER(1,0)",
                nullable: true);

            // Raw SQL gives every existing row 0, which EF reads as false for a NUMBER(1,0)
            // boolean, so no NULLs are left for the next step.
            migrationBuilder.Sql("UPDATE tb_sys_update_formula_field SET is_match = 0;");
            // This must run after the UPDATE above; if any row still held NULL, Oracle would
            // reject the constraint and the migration would fail.
            migrationBuilder.Sql("ALTER TABLE tb_sys_update_formula_field MODIFY is_match not null;");
            
            // The explicit type argument makes the column a blob; these new columns stay nullable,
            // so existing rows simply hold NULL.
            migrationBuilder.AddColumn<byte[]>(
                name: "ast_query",
                table: "tb_sys_template_hyperlink",
                type: "blob",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "ast_exec",
                table: "tb_sys_template_hyperlink",
                type: "blob",
                maxLength: 8000,
                nullable: true);
            
            migrationBuilder.AddColumn<string>(
                name: "exec_expression",
                table: "tb_sys_template_hyperlink",
                type: "NCLOB",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_filter",
                table: "tb_sys_template_hyperlink",
                type: "NCLOB",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_param",
                table: "tb_sys_template_hyperlink",
                type: "NCLOB",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_ref_field",
                table: "tb_sys_template_hyperlink",
                type: "NCLOB",
                maxLength: 1000,
                nullable: true);

            // The columns from here on match the hyperlink columns above in name, type, length and
            // nullability.
            migrationBuilder.AddColumn<byte[]>(
                name: "ast_query",
                table: "tb_sys_template_connect",
                type: "blob",
                maxLength: 8000,
                nullable: true);
            
            migrationBuilder.AddColumn<byte[]>(
                name: "ast_exec",
                table: "tb_sys_template_connect",
                type: "blob",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_expression",
                table: "tb_sys_template_connect",
                type: "NCLOB",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_filter",
                table: "tb_sys_template_connect",
                type: "NCLOB",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_param",
                table: "tb_sys_template_connect",
                type: "NCLOB",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_ref_field",
                table: "tb_sys_template_connect",
                type: "NCLOB",
                maxLength: 1000,
                nullable: true);
        }
    }
}
