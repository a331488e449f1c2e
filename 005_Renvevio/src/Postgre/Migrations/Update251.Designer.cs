using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Renvevio.Postgre;

namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    [Migration("20200820062622_Update251")]
    public partial class Update251 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DeleteData(
                table: "tb_mth_payment_method",
                keyColumn: "id",
                keyValue: 8L);
            migrationBuilder.CreateTable(
                name: "tb_sys_qrtz_simple_triggers",
                columns: table => new
                {
                    sched_name = table.Column<string>(maxLength: 120, nullable: false),
                    trigger_name = table.Column<string>(maxLength: 250, nullable: false),
                    trigger_group = table.Column<string>(maxLength: 250, nullable: false),
                    repeat_count = table.Column<long>(type: "bigint", nullable: false),
                    repeat_interval = table.Column<long>(type: "bigint", nullable: false),
                    times_triggered = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QRTZ_SIMPLE_TRIGGERS",
                        x => new { x.sched_name, x.trigger_name, x.trigger_group, }
                    );
                    table.ForeignKey("FK_QRTZ_SIMPLE_TRIGGERS_QRTZ_TRIGGERS",
                        x => new { x.sched_name, x.trigger_name, x.trigger_group, },
                        "tb_sys_qrtz_triggers",
                        new[] { "sched_name", "trigger_name", "trigger_group", },
                        onDelete: ReferentialAction.Cascade);
                }
            );
        }
    }
}
