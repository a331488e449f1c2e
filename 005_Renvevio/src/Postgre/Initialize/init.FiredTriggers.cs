/*
 * Defines an Entity Framework Core migration that, when applied, creates the qrtz_fired_triggers
 * table with two required string columns that together form its key.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.Postgre.Initialize;

namespace Renvevio.Postgre.Initialize
{
    [DbContext(typeof(PostgreInitializeContext))]
    [Migration("20210313023705_init")]
    public partial class init : Migration
    {
        /// <summary>
        /// Runs when the migration is applied forward.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "qrtz_fired_triggers",
                columns: table => new
                {
                    sched_name = table.Column<string>(nullable: false),
                    entry_id = table.Column<string>(nullable: false),
                },
                constraints: table =>
                {
                    // With this composite key, an entry_id must be unique only within its
                    // sched_name, so the same entry_id can repeat under different sched_name
                    // values.
                    table.PrimaryKey("PK_QRTZ_FIRED_TRIGGERS", x => new { x.sched_name, x.entry_id });
                });
        }
    }
}
