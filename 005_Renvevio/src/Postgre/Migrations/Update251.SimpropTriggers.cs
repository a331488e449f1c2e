/*
 * Adds a table that holds extra typed properties for rows of tb_sys_qrtz_triggers, keyed by the
 * same three columns as its parent row and removed along with it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Migrations
{
    public partial class Update251 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the three key columns are required; each property column is optional. A
            // decimal(13,4) column holds up to 9 digits before the point and 4 after, so
            // 123456789.1234 fits.
            migrationBuilder.CreateTable(
                name: "tb_sys_qrtz_simprop_triggers",
                columns: table => new
                {
                    sched_name = table.Column<string>(unicode: false, maxLength: 120, nullable: false),
                    trigger_name = table.Column<string>(unicode: false, maxLength: 200, nullable: false),
                    trigger_group = table.Column<string>(unicode: false, maxLength: 200, nullable: false),
                    str_prop_1 = table.Column<string>(unicode: false, maxLength: 512, nullable: true),
                    str_prop_2 = table.Column<string>(unicode: false, maxLength: 512, nullable: true),
                    str_prop_3 = table.Column<string>(unicode: false, maxLength: 512, nullable: true),
                    int_prop_1 = table.Column<int>(nullable: true),
                    int_prop_2 = table.Column<int>(nullable: true),
                    long_prop_1 = table.Column<long>(nullable: true),
                    long_prop_2 = table.Column<long>(nullable: true),
                    dec_prop_1 = table.Column<decimal>(type: "decimal(13,4)", nullable: true),
                    dec_prop_2 = table.Column<decimal>(type: "decimal(13,4)", nullable: true),
                    bool_prop_1 = table.Column<bool>(nullable: true),
                    bool_prop_2 = table.Column<bool>(nullable: true),
                    time_zone_id = table.Column<string>(unicode: false, maxLength: 80, nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows at most one property row per scheduler, trigger
                    // name and trigger group.
                    table.PrimaryKey("PK_QRTZ_SIMPROP_TRIGGERS", x => new { x.sched_name, x.trigger_name, x.trigger_group });
                    // Inserts need a matching tb_sys_qrtz_triggers row, so that table must already
                    // exist when this migration runs. Cascade means deleting a trigger row also
                    // deletes its property row here.
                    table.ForeignKey(
                        name: "FK_QRTZ_SIMPROP_TRIGGERS_QRTZ_TRIGGERS",
                        columns: x => new { x.sched_name, x.trigger_name, x.trigger_group },
                        principalTable: "tb_sys_qrtz_triggers",
                        principalColumns: new[] { "sched_name", "trigger_name", "trigger_group" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
