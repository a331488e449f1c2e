#pragma warning disable 1591

namespace Renvevio.Migrations
{
    using System;
    using global::System.Reflection;
    using global::Microsoft.EntityFrameworkCore;
    using global::Microsoft.EntityFrameworkCore.Infrastructure;
    using global::Microsoft.EntityFrameworkCore.Metadata;
    using global::Microsoft.EntityFrameworkCore.Migrations;
    using global::Microsoft.EntityFrameworkCore.Storage;
    using global::Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using global::Renvevio.SqlServer;

    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20190507072121_Update120")]
    public partial class Update120 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_serial_item",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "row_version",
                schema: "dbo",
                table: "tb_sys_dataspec_serial_log");

            migrationBuilder.DropColumn(
                name: "is_batch",
                schema: "dbo",
                table: "tb_sys_dataspec_serial");

            migrationBuilder.EnsureSchema(
                name: "dbo");

            migrationBuilder.AddColumn<bool>(
                name: "is_active",
                schema: "dbo",
                table: "tb_sys_dataspec_serial_log",
                type: "bit",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "update_time",
                schema: "dbo",
                table: "tb_sys_dataspec_serial_log",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "update_version",
                schema: "dbo",
                table: "tb_sys_dataspec_serial_log",
                type: "int",
                nullable: true);

            migrationBuilder.Sql("UPDATE tb_sys_dataspec_serial_log SET is_active = 1,update_time = GETUTCDATE(),update_version = -2147483648");

            migrationBuilder.AddColumn<bool>(
                name: "is_reuse",
                schema: "dbo",
                table: "tb_sys_dataspec_serial",
                nullable: true);

            migrationBuilder.Sql("UPDATE tb_sys_dataspec_serial SET is_reuse = 0, reuse_type=0");
            
            migrationBuilder.CreateTable(
                name: "tb_sys_dataspec_serial_rule",
                schema: "dbo",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    serial_id = table.Column<int>(type: "int", nullable: false),
                    n1 = table.Column<int>(type: "int", nullable: false),
                    n2 = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    n3 = table.Column<int>(type: "int", nullable: false),
                    n4 = table.Column<int>(type: "int", nullable: false),
                    n5 = table.Column<int>(type: "int", nullable: false),
                    n6 = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_dataspec_serial_rule", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "tb_sys_dataspec_serial_set",
                schema: "dbo",
                columns: table => new
                {
                    guid = table.Column<string>(type: "varchar(36)", maxLength: 36, nullable: false),
                    id = table.Column<int>(type: "int", nullable: false),
                    dataspec_id = table.Column<int>(type: "int", nullable: false),
                    len = table.Column<int>(type: "int", nullable: true),
                    len_auto = table.Column<int>(type: "int", nullable: true),
                    status = table.Column<int>(type: "int", nullable: true),
                    create_by = table.Column<int>(type: "int", nullable: false),
                    n1 = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    n2 = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    t1 = table.Column<DateTime>(type: "datetime", nullable: true),
                    t2 = table.Column<DateTime>(type: "datetime", nullable: true),
                    status_by = table.Column<int>(type: "int", nullable: false),
                    is_disabled = table.Column<int>(type: "int", nullable: false),
                    create_time = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_dataspec_serial_set", x => x.id);
                });
        }
    }
}
#pragma warning restore 1591
