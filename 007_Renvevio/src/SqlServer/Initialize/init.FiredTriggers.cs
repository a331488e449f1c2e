/*
 * Creates the QRTZ_FIRED_TRIGGERS table, with a scheduler name and an entry ID as its columns,
 * when this migration is applied.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.SqlServer.Initialize
{
    public partial class init : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 表：QRTZ_FIRED_TRIGGERS
            migrationBuilder.CreateTable(
                name: "QRTZ_FIRED_TRIGGERS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(maxLength: 120),
                    ENTRY_ID = table.Column<string>(maxLength: 95),
                },
                constraints: table =>
                {
                    // The composite key lets the same ENTRY_ID appear under different SCHED_NAME
                    // values, but not twice under one scheduler name.
                    table.PrimaryKey("PK_QRTZ_FIRED_TRIGGERS", x => new { x.SCHED_NAME, x.ENTRY_ID });
                });
        }
    }
}
