/*
 * Adds a table of scheduler and instance name pairs to the database behind OracleDbContext when
 * the InitialCreate migration is applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.Oracle;

namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]
    [Migration("20200820053348_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "QRTZ_SCHEDULER_STATE",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(nullable: false),
                    INSTANCE_NAME = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    // The key spans both required columns, so a scheduler name can appear with
                    // many instance names, but each pair only once.
                    table.PrimaryKey("PK_QRTZ_SCHEDULER_STATE", x => new { x.SCHED_NAME, x.INSTANCE_NAME });
                });
        }
    }
}
