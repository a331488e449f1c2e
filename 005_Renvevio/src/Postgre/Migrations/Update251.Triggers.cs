/*
 * Creates the trigger table, keyed by scheduler name, trigger name and trigger group, with each
 * row tied to its job row in tb_sys_qrtz_job_details.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Renvevio.Postgre;

namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    [Migration("20200820062622_Update251")]
    public partial class Update251 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All five columns are non-nullable strings that identify a trigger and its job.
            migrationBuilder.CreateTable(
                name: "tb_sys_qrtz_triggers",
                columns: table => new
                {
                    sched_name = table.Column<string>(nullable: false),
                    trigger_name = table.Column<string>(nullable: false),
                    trigger_group = table.Column<string>(nullable: false),
                    job_name = table.Column<string>(nullable: false),
                    job_group = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    // A trigger name can repeat across groups or schedulers, but each triple must
                    // be unique.
                    table.PrimaryKey("PK_QRTZ_TRIGGERS", x => new { x.sched_name, x.trigger_name, x.trigger_group });
                    // Restrict blocks deleting a job detail row while any trigger references it,
                    // and an inserted trigger's job triple must already exist.
                    table.ForeignKey(
                        name: "FK_QRTZ_TRIGGERS_QRTZ_JOB_DETAILS",
                        columns: x => new { x.sched_name, x.job_name, x.job_group },
                        principalTable: "tb_sys_qrtz_job_details",
                        principalColumns: new[] { "sched_name", "job_name", "job_group" },
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
