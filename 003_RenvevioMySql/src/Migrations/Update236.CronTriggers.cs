/*
 * Creates the tb_sys_qrtz_cron_triggers table, which holds a cron expression and an optional time
 * zone id for each row keyed by scheduler, trigger name and trigger group.
 */
namespace Renvevio.MySql.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Migrations;

    public partial class Update236 : Migration
    {
        /// <summary>
        /// Applying this step needs tb_sys_qrtz_triggers to exist with the three referenced
        /// columns, because the foreign key below points at them.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                "tb_sys_qrtz_cron_triggers",
                t => new
                    {
                        SCHED_NAME = t.Column<string>(maxLength: 120, nullable: false),
                        TRIGGER_NAME = t.Column<string>(maxLength: 200, nullable: false),
                        TRIGGER_GROUP = t.Column<string>(maxLength: 200, nullable: false),
                        CRON_EXPRESSION = t.Column<string>(maxLength: 120, nullable: false),
                        TIME_ZONE_ID = t.Column<string>(maxLength: 80, nullable: true),
                    },
                constraints: t =>
                    {
                        // The three-column key allows at most one cron row for each scheduler,
                        // trigger name and group.
                        t.PrimaryKey(
                            "PK_QRTZ_CRON_TRIGGERS",
                            x => new {x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP});
                        // Cascade delete removes the cron row when its matching
                        // tb_sys_qrtz_triggers row is deleted.
                        t.ForeignKey(
                            "FK_QRTZ_CRON_TRIGGERS_QRTZ_TRIGGERS",
                            x => new {x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP},
                            "tb_sys_qrtz_triggers",
                            new[]
                            {
                                "SCHED_NAME",
                                "TRIGGER_NAME",
                                "TRIGGER_GROUP",
                            },
                            onDelete: ReferentialAction.Cascade);
                    });
        }
    }
}
