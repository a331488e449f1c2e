using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Oracle.EntityFrameworkCore.Metadata;

namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]
    [Migration("20201209000000_Update310")]
    public partial class Update310 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "activity_name",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "is_email",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "is_message",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "target_name",
                table: "tb_sys_update_formula");

            migrationBuilder.DropColumn(
                name: "send_dingding",
                table: "tb_sys_message");

            migrationBuilder.DropColumn(
                name: "send_wechat",
                table: "tb_sys_message");

            migrationBuilder.DropColumn(
                name: "send_work_wechat",
                table: "tb_sys_message");

            migrationBuilder.AddColumn<int>(
                name: "auto_command_id",
                table: "tb_sys_workflow_activity",
                type: "int",
                nullable: true);

            migrationBuilder.Sql(
@"UPDATE ""tb_sys_workflow_activity"" SET ""auto_command_id"" = 0;");
            migrationBuilder.Sql(
@"ALTER TABLE ""tb_sys_workflow_activity"" MODIFY ""auto_command_id"" INT NOT NULL;");

            migrationBuilder.AddColumn<int>(
                name: "field_id",
                table: "tb_sys_view_field",
                type: "int",
                nullable: true);

            migrationBuilder.Sql(
@"UPDATE ""tb_sys_view_field"" SET ""field_id"" = 0;");
            migrationBuilder.Sql(
@"ALTER TABLE ""tb_sys_view_field"" MODIFY ""field_id"" INT NOT NULL;");

            migrationBuilder.AddColumn<int>(
                name: "owner_id",
                table: "tb_sys_view",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "type",
                table: "tb_sys_view",
                type: "int",
                nullable: true);

            migrationBuilder.Sql(
@"UPDATE ""tb_sys_view"" SET ""owner_id"" = 0, ""type"" = 0;");
            migrationBuilder.Sql(
@"ALTER TABLE ""tb_sys_view"" MODIFY ""owner_id"" INT NOT NULL;");
            migrationBuilder.Sql(
@"ALTER TABLE ""tb_sys_view"" MODIFY ""type"" INT NOT NULL;");

            migrationBuilder.AddColumn<string>(
                name: "mobile_field",
                table: "tb_sys_template_style_action",
                type: "NCLOB",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "is_query",
                table: "tb_sys_template_field",
                type: "NUMBER(1,0)",
                nullable: true);

            migrationBuilder.Sql(
@"UPDATE ""tb_sys_template_field"" SET ""is_query"" = CASE WHEN ""normalized_id"" = 0 AND (""is_hide"" = 0 OR ""is_hide"" IS NULL) THEN 1 ELSE 0 END;");

            migrationBuilder.AddColumn<int>(
                name: "delimiter",
                table: "tb_sys_query_formula",
                type: "int",
                nullable: true);

            migrationBuilder.Sql(
@"UPDATE ""tb_sys_query_formula"" SET ""delimiter"" = 0;");
            migrationBuilder.Sql(
@"ALTER TABLE ""tb_sys_query_formula"" MODIFY ""delimiter"" INT NOT NULL;");

            migrationBuilder.Sql(
@"UPDATE ""tb_sys_template_field""
SET ""native_name"" = 
CASE ""normalized_id""
WHEN 1  THEN '@RID'
WHEN 2  THEN '@index'
WHEN 3  THEN '@row'
WHEN 4  THEN '@column'
WHEN 5  THEN '@填报人ID'
WHEN 6  THEN '@填报人部门ID'
WHEN 7  THEN '@填报日期'
WHEN 8  THEN '@最后修改人ID'
WHEN 10 THEN '@最后修改时间'
WHEN 11 THEN '@流程标识'
WHEN 12 THEN '@锁定标识'
WHEN 13 THEN '@表单状态'
WHEN 14 THEN '@错误标识'
WHEN 15 THEN '@流程描述'
END
WHERE ""normalized_id"" > 0;");

            migrationBuilder.Sql(
@"update ""tb_sys_template_field""
            set ""seq"" = (select ""s"".""seq""
            from(select ""id"", ""owner_id"", ""native_name"", ""normalized_id"", ROW_NUMBER() over(PARTITION BY ""owner_id"" order by case ""normalized_id"" when 0 then ""seq"" + 20 else ""normalized_id"" end) as ""seq"" from ""tb_sys_template_field"") ""s""
            where ""tb_sys_template_field"".""id"" = ""s"".""id"");");

            migrationBuilder.Sql(
@"UPDATE ""tb_sys_template_permission"" SET ""is_check"" = 0, ""is_uncheck"" = 0, ""is_voided"" = 0;");
            migrationBuilder.Sql(
@"UPDATE ""tb_sys_workflow_task"" SET ""flowend"" = 0;");
            migrationBuilder.Sql(
@"UPDATE ""tb_sys_workflow_task"" ""a"" SET ""a"".""flowend"" = 1 WHERE ""a"".""status"" = 3 AND NOT EXISTS(SELECT * FROM ""tb_sys_workflow_task"" ""b"" WHERE ""a"".""id"" = ""b"".""prev_id"")");
            migrationBuilder.Sql(
@"UPDATE ""tb_sys_fun"" SET ""native_name"" = REPLACE(""native_name"", '查找字符(','查找字符串(') WHERE ""native_name"" LIKE '查找字符(%';");
        }
    }
}
