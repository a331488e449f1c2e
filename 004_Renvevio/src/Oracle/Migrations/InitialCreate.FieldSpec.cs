/*
 * Creates the tb_sys_template_field_spec table in an Oracle database through an Entity Framework
 * Core migration. The DbContext and Migration attributes bind this step to OracleDbContext and to
 * its migration identifier, which EF Core uses to order migrations and to record which ones have
 * been applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Oracle.EntityFrameworkCore.Metadata;

namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]
    [Migration("20200820053348_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Runs when the migration is applied forward and issues one CREATE TABLE for the field
        /// specification rows.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every text column, including flag-like ones such as enabled and is_hidden, is
            // nullable; only id, spec_id, sort_Order and row_version must hold a value, and id is
            // filled by an Oracle identity column.
            migrationBuilder.CreateTable(
                name: "tb_sys_template_field_spec",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false)
                        .Annotation("Oracle:ValueGenerationStrategy", OracleValueGenerationStrategy.IdentityColumn),
                    spec_id = table.Column<int>(nullable: false),
                    spec_type = table.Column<string>(nullable: true),
                    enabled = table.Column<string>(nullable: true),
                    sort_Order = table.Column<int>(nullable: false),
                    field_length = table.Column<int>(nullable: true),
                    field_name = table.Column<string>(nullable: true),
                    field_type = table.Column<string>(nullable: true),
                    field_align = table.Column<string>(nullable: true),
                    field_default_value = table.Column<string>(nullable: true),
                    is_hidden = table.Column<string>(nullable: true),
                    mapped_record = table.Column<string>(nullable: true),
                    mapped_Field = table.Column<string>(nullable: true),
                    read_only = table.Column<string>(nullable: true),
                    canEdit = table.Column<string>(nullable: true),
                    mapped_lookup = table.Column<string>(nullable: true),
                    display_field = table.Column<string>(nullable: true),
                    lookup_modal = table.Column<string>(nullable: true),
                    is_default_sort = table.Column<string>(nullable: true),
                    sorting_type = table.Column<string>(nullable: true),
                    is_filter = table.Column<string>(nullable: true),
                    sys_enabled = table.Column<string>(nullable: true),
                    row_version = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // The key is the combination of id, spec_id and spec_type, so uniqueness is
                    // enforced on that triple rather than on id alone.
                    table.PrimaryKey("PK_tb_sys_template_field_spec", x => new { x.id, x.spec_id, x.spec_type });
                });
        }
    }
}
