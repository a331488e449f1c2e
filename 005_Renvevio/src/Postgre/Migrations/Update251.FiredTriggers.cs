/*
 * An Entity Framework Core migration that, when applied to the database behind PostgreDbContext,
 * creates the QRTZ_FIRED_TRIGGERS table with two required string columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;


namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    [Migration("20200820062622_Update251")]
    public partial class Update251 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "QRTZ_FIRED_TRIGGERS",
                columns: table => new
                {
                    sched_name = table.Column<string>(nullable: false),
                    entry_id = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    // The composite key makes the pair unique rather than either column alone, so
                    // one entry_id may appear under several sched_name values.
                    table.PrimaryKey("PK_QRTZ_FIRED_TRIGGERS", x => new { x.sched_name, x.entry_id });
                });
        }
    }
}
