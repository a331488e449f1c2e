/*
 * Creates the tb_sys_qrtz_triggers table, where each row ties a trigger, keyed by scheduler name,
 * trigger name and group, to one row of tb_sys_qrtz_job_details.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    public partial class Update211 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "tb_sys_qrtz_triggers",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(nullable: false),
                    TRIGGER_NAME = table.Column<string>(nullable: false),
                    TRIGGER_GROUP = table.Column<string>(nullable: false),
                    JOB_NAME = table.Column<string>(nullable: false),
                    JOB_GROUP = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    // The key spans three columns, so a trigger name may repeat across groups or
                    // scheduler names but not within one pair.
                    table.PrimaryKey("PK_QRTZ_TRIGGERS", x => new { x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP });
                    // With Restrict, deleting a job details row fails while any trigger still
                    // references it, and the principal table must exist before this runs.
                    table.ForeignKey(
                        name: "FK_QRTZ_TRIGGERS_QRTZ_JOB_DETAILS",
                        columns: x => new { x.SCHED_NAME, x.JOB_NAME, x.JOB_GROUP },
                        principalTable: "tb_sys_qrtz_job_details",
                        principalColumns: new[] { "SCHED_NAME", "JOB_NAME", "JOB_GROUP" },
                        principalSchema: "dbo",
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
