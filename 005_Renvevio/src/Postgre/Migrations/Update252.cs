/*
 * Extends the schema of the PostgreSQL database behind PostgreDbContext through an Entity
 * Framework Core migration that only defines Up. It first adds a required boolean flag to
 * tb_sys_update_formula_field in three ordered steps, because existing rows need a value before
 * the constraint can be applied. It then adds the same six nullable columns, two bytea and four
 * varchar, to both tb_sys_template_hyperlink and tb_sys_template_connect. Existing rows in those
 * two tables get NULL in every new column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;

    [DbContext(typeof(PostgreDbContext))]
    [Migration("20200828091046_Update252")]
    public partial class Update252 : Migration
    {
        /// <summary>
        /// Steps run in the order written, and the backfill and NOT NULL statements depend on the
        /// column added just before them.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Created as nullable so that tables which already hold rows can accept the column
            // without a default value.
            migrationBuilder.AddColumn<bool>(
                name: "is_match",
                table: "tb_sys_update_formula_field",
                type: "bool",
                nullable: true);

            // Existing rows hold NULL after the add, so they must be set to false first, or the
            // following SET NOT NULL would fail.
            migrationBuilder.Sql("UPDATE tb_sys_update_formula_field SET is_match = false;");
            migrationBuilder.Sql("ALTER TABLE tb_sys_update_formula_field ALTER COLUMN is_match SET not null;");

            // Starts the hyperlink group of nullable columns, so existing hyperlink rows need no
            // backfill.
            migrationBuilder.AddColumn<byte[]>(
                name: "ast_query",
                table: "tb_sys_template_hyperlink",
                type: "bytea",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "ast_exec",
                table: "tb_sys_template_hyperlink",
                type: "bytea",
                maxLength: 8000,
                nullable: true);

            // The expression and filter text columns allow 4000 characters, while the param and
            // ref-field columns below allow 1000.
            migrationBuilder.AddColumn<string>(
                name: "exec_expression",
                table: "tb_sys_template_hyperlink",
                type: "varchar",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_filter",
                table: "tb_sys_template_hyperlink",
                type: "varchar",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_param",
                table: "tb_sys_template_hyperlink",
                type: "varchar",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_ref_field",
                table: "tb_sys_template_hyperlink",
                type: "varchar",
                maxLength: 1000,
                nullable: true);

            // Repeats the hyperlink set on the connect table with identical names, types and
            // lengths.
            migrationBuilder.AddColumn<byte[]>(
                name: "ast_query",
                table: "tb_sys_template_connect",
                type: "bytea",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "ast_exec",
                table: "tb_sys_template_connect",
                type: "bytea",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_expression",
                table: "tb_sys_template_connect",
                type: "varchar",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_filter",
                table: "tb_sys_template_connect",
                type: "varchar",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_param",
                table: "tb_sys_template_connect",
                type: "varchar",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "exec_ref_field",
                table: "tb_sys_template_connect",
                type: "varchar",
                maxLength: 1000,
                nullable: true);
        }
    }
}
