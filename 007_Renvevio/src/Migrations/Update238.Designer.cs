using Renvevio.SqlServer;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20200312060906_Update238")]
    public partial class Update238 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "tb_sys_strategy_category", schema: "dbo");
            migrationBuilder.DropTable(name: "tb_sys_template_category", schema: "dbo");
            migrationBuilder.DropTable(name: "tb_sys_workflow_category", schema: "dbo");

            migrationBuilder.DropPrimaryKey(name: "PK_tb_sys_template_field_spec", table: "tb_sys_template_field_spec", schema: "dbo");
            migrationBuilder.Sql("UPDATE tb_sys_template_field_spec SET spec_mapping_name = null WHERE id > 0");
            
            migrationBuilder.RenameColumn(name: "spec_mapping_name", table: "tb_sys_template_field_spec", newName: "exe_expression", schema: "dbo");
            migrationBuilder.AddColumn<byte[]>(name: "exe_ast", table: "tb_sys_template_field_spec", type: "varbinary(8000)", maxLength: 8000, nullable: true, schema: "dbo");
            migrationBuilder.AddColumn<string>(name: "exe_condition", table: "tb_sys_template_field_spec", type: "nvarchar(4000)", maxLength: 4000, nullable: true, schema: "dbo");
            migrationBuilder.AddColumn<string>(name: "exe_param", table: "tb_sys_template_field_spec", type: "nvarchar(1000)", maxLength: 1000, nullable: true, schema: "dbo");

            migrationBuilder.AlterColumn<string>(name: "spec_id", table: "tb_sys_template_field", type: "nvarchar(1024)", maxLength: 1024, nullable: false, schema: "dbo", oldClrType: typeof(int), oldType: "int");

            migrationBuilder.AddColumn<int>(name: "data_option", table: "tb_sys_template_field", type: "int", nullable: false, defaultValue: 0, schema: "dbo");

            migrationBuilder.AlterColumn<string>(name: "full_path", table: "tb_sys_dept", type: "varchar(500)", maxLength: 500, nullable: false, schema: "dbo", oldClrType: typeof(string), oldType: "nvarchar(2000)", oldMaxLength: 2000);

            migrationBuilder.AddPrimaryKey(name: "PK_tb_sys_template_field_spec", table: "tb_sys_template_field_spec", columns: new [] { "id", "spec_id", "spec_type" }, schema: "dbo");

            migrationBuilder.Sql(@"UPDATE tb_sys_dept SET full_path = CONCAT(RTRIM(full_path), '/') WHERE full_path LIKE '-1%' AND REVERSE(RTRIM(full_path)) NOT LIKE '/%';");
            
            migrationBuilder.CreateIndex(name: "IX_tb_sys_dept_full_path", table: "tb_sys_dept", column: "full_path", schema: "dbo");
        }
    }
}
