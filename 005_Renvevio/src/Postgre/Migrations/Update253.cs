/*
 * Adds a required boolean is_cache column to tb_sys_template_field_spec and sets it to false on
 * every existing row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    [Migration("20200909060856_Update253")]
    public partial class Update253 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "is_cache",
                table: "tb_sys_template_field_spec",
                type: "bool",
                nullable: true
            );
            // The column is added as nullable, so existing rows hold NULL until this backfill sets
            // them to false.
            migrationBuilder.Sql("UPDATE tb_sys_template_field_spec SET is_cache = false;");
            // This must run after the backfill, because setting NOT NULL fails while any row still
            // holds NULL.
            migrationBuilder.Sql("ALTER TABLE tb_sys_template_field_spec ALTER COLUMN is_cache SET not null;");
        }
    }
}
