/*
 * Creates, through an EF Core migration, a table that stores one cron expression and an optional
 * time zone id per trigger. Rows are keyed by scheduler name, trigger name and trigger group, and
 * each row must match a row in tb_sys_qrtz_triggers with the same three values.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Migrations
{
    public partial class Update251 : Migration
    {
        /// <summary>
        /// Runs when the migration is applied, and creates the table, its key and its foreign key
        /// in a single CreateTable call.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "tb_sys_qrtz_cron_triggers",
                columns: table => new
                {
                    sched_name = table.Column<string>(type: "character varying(120)", nullable: false),
                    trigger_name = table.Column<string>(type: "character varying(200)", nullable: false),
                    trigger_group = table.Column<string>(type: "character varying(200)", nullable: false),
                    cron_expression = table.Column<string>(type: "character varying(120)", nullable: false),
                    time_zone_id = table.Column<string>(type: "character varying(80)", nullable: true)
                },
                constraints: table =>
                {
                    // With this composite key, one trigger name may repeat across groups or
                    // scheduler names, but each triple may appear only once.
                    table.PrimaryKey("PK_QRTZ_CRON_TRIGGERS", x => new { x.sched_name, x.trigger_name, x.trigger_group });
                    // Deleting the matching trigger row cascades to its cron row.
                    // tb_sys_qrtz_triggers must already exist with these three columns as its key
                    // for this constraint to be created.
                    table.ForeignKey(
                        name: "FK_QRTZ_CRON_TRIGGERS_QRTZ_TRIGGERS",
                        columns: x => new { x.sched_name, x.trigger_name, x.trigger_group },
                        principalTable: "tb_sys_qrtz_triggers",
                        principalColumns: new[] { "sched_name", "trigger_name", "trigger_group" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
