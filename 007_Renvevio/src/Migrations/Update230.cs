/*
 * Schema migration for the SQL Server context that extends several dbo system tables and adds one
 * new table. Each new flag or number column is added as nullable and then filled by a plain
 * UPDATE. Rows that already exist therefore end up with a definite value rather than NULL, while
 * the column itself still accepts NULL. Every UPDATE must run after its AddColumn, because the
 * statement fails on a column that does not exist yet.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20191107090739_Update230")]
    public partial class Update230 : Migration
    {
        /// <summary>
        /// EF Core runs Up when this migration is applied, and the steps execute in the order
        /// written, so moving an UPDATE above its AddColumn breaks the migration.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Makes sure the dbo schema exists before any column or table is created in it.
            migrationBuilder.EnsureSchema(
                name: "dbo");

            migrationBuilder.AddColumn<bool>(
                name: "is_batch",
                schema: "dbo",
                table: "tb_sys_template_action",
                type: "bit",
                nullable: true);

            // Existing template actions become non-batch (bit 0), while rows inserted later
            // without a value still get NULL.
            migrationBuilder.Sql(@"UPDATE dbo.tb_sys_template_action SET is_batch = 0");

            migrationBuilder.AddColumn<int>(
                name: "opt_scrollbar",
                schema: "dbo",
                table: "tb_sys_template",
                type: "int",
                nullable: true);

            // Zero is written into every existing row, and what each number means is left to the
            // code that reads the column.
            migrationBuilder.Sql(@"UPDATE dbo.tb_sys_template SET opt_scrollbar = 0");



            migrationBuilder.AddColumn<bool>(
                name: "auto_scroll",
                schema: "dbo",
                table: "tb_sys_strategy_chart_source",
                type: "bit",
                nullable: true);

            // auto_scroll and border are backfilled separately, each right after its own column is
            // added.
            migrationBuilder.Sql(@"UPDATE dbo.tb_sys_strategy_chart_source SET auto_scroll= 0");


            migrationBuilder.AddColumn<bool>(
                name: "border",
                schema: "dbo",
                table: "tb_sys_strategy_chart_source",
                type: "bit",
                nullable: true);

            migrationBuilder.Sql(@"UPDATE dbo.tb_sys_strategy_chart_source SET border = 0");


            migrationBuilder.AddColumn<string>(
                name: "header_style",
                schema: "dbo",
                table: "tb_sys_strategy_chart_source",
                type: "nvarchar(4000)",
                nullable: true,
                maxLength: 4000);

            migrationBuilder.AddColumn<string>(
                name: "size",
                schema: "dbo",
                table: "tb_sys_strategy_chart_source",
                type: "nvarchar(64)",
                nullable: true,
                maxLength: 64);


            migrationBuilder.AddColumn<string>(
                name: "stripe_color",
                schema: "dbo",
                table: "tb_sys_strategy_chart_source",
                type: "nvarchar(4000)",
                nullable: true,
                maxLength: 4000);
            // stripe_color is the only text column that gets a value, so existing rows hold an
            // empty string rather than NULL. header_style, size, text_style and title_style stay
            // NULL.
            migrationBuilder.Sql(@"UPDATE tb_sys_strategy_chart_source SET stripe_color = ''");


            migrationBuilder.AddColumn<string>(
                name: "text_style",
                schema: "dbo",
                table: "tb_sys_strategy_chart_source",
                type: "nvarchar(4000)",
                nullable: true,
                maxLength: 4000);
            migrationBuilder.AddColumn<string>(
                name: "title_style",
                schema: "dbo",
                table: "tb_sys_strategy_chart_source",
                type: "nvarchar(4000)",
                nullable: true,
                maxLength: 4000);


            migrationBuilder.AddColumn<bool>(
                name: "is_title",
                schema: "dbo",
                table: "tb_sys_strategy_chart_source",
                type: "bit",
                nullable: true);
            // is_title starts as false for every chart source already stored.
            migrationBuilder.Sql(@"UPDATE dbo.tb_sys_strategy_chart_source SET is_title = 0");


            migrationBuilder.AddColumn<bool>(
                name: "is_classify",
                schema: "dbo",
                table: "tb_sys_query_formula",
                type: "bit",
                nullable: true);

            // Existing formulas are marked as not classified, and classifyset below is left NULL
            // for them.
            migrationBuilder.Sql(@"UPDATE dbo.tb_sys_query_formula SET is_classify = 0");
            migrationBuilder.AddColumn<string>(
                name: "classifyset",
                schema: "dbo",
                table: "tb_sys_query_formula",
                type: "nvarchar(4000)",
                nullable: true,
                maxLength: 4000);

            migrationBuilder.AddColumn<bool>(
                name: "is_active",
                schema: "dbo",
                table: "tb_sys_mutable_name",
                type: "bit",
                nullable: true);
            // Unlike the other flags, is_active is backfilled to 1, so every existing row counts
            // as active after the upgrade.
            migrationBuilder.Sql(@"UPDATE dbo.tb_sys_mutable_name SET is_active = 1");

            // The new label table refers to a module and a template through plain int columns,
            // with no foreign keys or indexes declared here. id carries no identity annotation, so
            // inserts must supply it.
            migrationBuilder.CreateTable(
                name: "tb_sys_template_label",
                schema: "dbo",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    module_id = table.Column<int>(type: "int", nullable: false),
                    template_id = table.Column<int>(type: "int", nullable: false),
                    active = table.Column<bool>(type: "bit", nullable: false),
                    code = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    name = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    sort = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is on id alone, so each label id must be unique across all
                    // templates.
                    table.PrimaryKey("PK_tb_sys_template_label", x => x.id);
                });
        }
    }
}
