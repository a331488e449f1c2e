/*
 * Applies a schema migration that creates the qrtz_scheduler_state table, which holds one row per
 * scheduler name and instance, with a last check-in time and a check-in interval stored as 64-bit
 * integers.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    [Migration("20200820062622_Update251")]
    public partial class Update251 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            //PK_QRTZ_SCHEDULER_STATE
            {

                // Both name columns are non-nullable, as primary key columns must be, and their
                // 120 and 200 length caps bound the key's size.
                migrationBuilder.CreateTable(
                    name: "qrtz_scheduler_state",
                    columns: table => new
                    {
                        sched_name = table.Column<string>(maxLength: 120, nullable: false),
                        instance_name = table.Column<string>(maxLength: 200, nullable: false),
                        last_checkin_time = table.Column<long>(nullable: false),
                        checkin_interval = table.Column<long>(nullable: false)
                    },
                    constraints: table =>
                    {
                        // The composite key lets several instances share one scheduler name while
                        // each name and instance pair stays unique, so inserting a duplicate pair
                        // fails.
                        table.PrimaryKey("PK_QRTZ_SCHEDULER_STATE", x => new { x.sched_name, x.instance_name });
                    });
            }
        }
    }
}
