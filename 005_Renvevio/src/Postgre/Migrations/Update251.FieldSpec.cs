/*
 * Creates the PostgreSQL table that links an id to a spec id and spec type, as an Entity Framework
 * Core migration applied through the PostgreSQL context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Renvevio.Postgre;

namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    [Migration("20200820062622_Update251")]
    public partial class Update251 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three columns reject nulls, and both string columns hold at most 128 characters.
            migrationBuilder.CreateTable(
                name: "tb_sys_template_field_spec",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 128, nullable: false),
                    spec_id = table.Column<string>(maxLength: 128, nullable: false),
                    spec_type = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // The key spans every column, so ("a","s1",0) and ("a","s1",1) can both exist,
                    // but a repeated triple is rejected.
                    table.PrimaryKey("PK_tb_sys_template_field_spec", x => new { x.id, x.spec_id, x.spec_type });
                });
        }
    }
}
