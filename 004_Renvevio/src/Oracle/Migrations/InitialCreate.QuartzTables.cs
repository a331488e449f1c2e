/*
 * Creates three tables for persisted scheduler state when the migration is applied: job
 * definitions, named locks and paused trigger groups. Every table's key starts with SCHED_NAME, so
 * several schedulers can share the same tables without their rows colliding. The attributes tie
 * the migration to OracleDbContext.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]
    [Migration("20200820053348_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Flags such as IS_DURABLE and REQUESTS_RECOVERY are stored as non-null strings, not
            // booleans. JOB_DATA holds raw bytes and, like DESCRIPTION, may be null.
            migrationBuilder.CreateTable(
                name: "QRTZ_JOB_DETAILS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(nullable: false),
                    JOB_NAME = table.Column<string>(nullable: false),
                    JOB_GROUP = table.Column<string>(nullable: false),
                    DESCRIPTION = table.Column<string>(nullable: true),
                    JOB_CLASS_NAME = table.Column<string>(nullable: false),
                    IS_DURABLE = table.Column<string>(nullable: false),
                    IS_NONCONCURRENT = table.Column<string>(nullable: false),
                    IS_UPDATE_DATA = table.Column<string>(nullable: false),
                    REQUESTS_RECOVERY = table.Column<string>(nullable: false),
                    JOB_DATA = table.Column<byte[]>(nullable: true)
                },
                constraints: table =>
                {
                    // The three-column key lets one job name repeat across groups or schedulers,
                    // but rejects a second row matching all three values.
                    table.PrimaryKey("PK_QRTZ_JOB_DETAILS", x => new { x.SCHED_NAME, x.JOB_NAME, x.JOB_GROUP });
                });

            migrationBuilder.CreateTable(
                name: "QRTZ_LOCKS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(nullable: false),
                    LOCK_NAME = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    // There is at most one row per lock name for each scheduler.
                    table.PrimaryKey("PK_QRTZ_LOCKS", x => new { x.SCHED_NAME, x.LOCK_NAME });
                });

            migrationBuilder.CreateTable(
                name: "QRTZ_PAUSED_TRIGGER_GRPS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(nullable: false),
                    TRIGGER_GROUP = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    // A row's presence marks that trigger group as paused for that scheduler. The
                    // key stops the same group being recorded twice.
                    table.PrimaryKey("PK_QRTZ_PAUSED_TRIGGER_GRPS", x => new { x.SCHED_NAME, x.TRIGGER_GROUP });
                });
        }
    }
}
