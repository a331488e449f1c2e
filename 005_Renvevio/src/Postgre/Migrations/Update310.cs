/*
 * Updates the PostgreSQL schema and data through Entity Framework Core. It drops columns from the
 * update-formula and message tables and adds columns to workflow activity, view, view field,
 * template style action, template field and query formula tables. Each new required int column is
 * added as nullable, filled with 0, and only then set NOT NULL, so rows that already exist never
 * break the constraint. Raw SQL then rewrites existing data: template field names and order,
 * permission flags, and task end markers.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    [Migration("20201209000000_Update310")]
    public partial class Update310 : Migration
    {
        /// <summary>
        /// The steps run in the order written. Each SET NOT NULL depends on the UPDATE just before
        /// it having filled every row.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn("activity_name", "tb_sys_update_formula");
            migrationBuilder.DropColumn("is_email", "tb_sys_update_formula");
            migrationBuilder.DropColumn("is_message", "tb_sys_update_formula");
            migrationBuilder.DropColumn("target_name", "tb_sys_update_formula");
            migrationBuilder.DropColumn("send_dingding", "tb_sys_message");
            migrationBuilder.DropColumn("send_wechat", "tb_sys_message");
            migrationBuilder.DropColumn("send_work_wechat", "tb_sys_message");
            migrationBuilder.AddColumn<int>(
                name: "auto_command_id",
                table: "tb_sys_workflow_activity",
                type: "int",
                nullable: true);
            // No default is given, so setting NOT NULL before this fill would fail on any table
            // that already has rows.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_activity SET auto_command_id = 0;");
            migrationBuilder.Sql("ALTER TABLE tb_sys_workflow_activity ALTER COLUMN auto_command_id SET NOT NULL;");
            migrationBuilder.AddColumn<int>(
                name: "field_id",
                table: "tb_sys_view_field",
                type: "int",
                nullable: true);
            migrationBuilder.Sql("UPDATE tb_sys_view_field SET field_id = 0;");
            migrationBuilder.Sql("ALTER TABLE tb_sys_view_field ALTER COLUMN field_id SET NOT NULL;");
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
            // One statement fills both new view columns before each gets its own NOT NULL.
            migrationBuilder.Sql("UPDATE tb_sys_view SET owner_id = 0, type = 0;");
            migrationBuilder.Sql("ALTER TABLE tb_sys_view ALTER COLUMN owner_id SET NOT NULL;");
            migrationBuilder.Sql("ALTER TABLE tb_sys_view ALTER COLUMN type SET NOT NULL;");
            migrationBuilder.AddColumn<string>(
                name: "mobile_field",
                table: "tb_sys_template_style_action",
                type: "varchar",
                maxLength: 4000,
                nullable: true);
            // is_query stays nullable, unlike the int columns above.
            migrationBuilder.AddColumn<bool>(
                name: "is_query",
                table: "tb_sys_template_field",
                type: "bool",
                nullable: true);
            // A row gets true only when normalized_id is 0 and is_hide is false or null. For
            // example, a row with normalized_id 3 gets false.
            migrationBuilder.Sql("UPDATE tb_sys_template_field SET is_query = CASE WHEN normalized_id = 0 AND (is_hide = false OR is_hide IS NULL) THEN true ELSE false END;");
            migrationBuilder.AddColumn<int>(
                name: "delimiter",
                table: "tb_sys_query_formula",
                type: "int",
                nullable: true);
            migrationBuilder.Sql("UPDATE tb_sys_query_formula SET delimiter = 0;");
            migrationBuilder.Sql("ALTER TABLE tb_sys_query_formula ALTER COLUMN delimiter SET NOT NULL;");

            // Only rows with normalized_id above 0 change. Since the CASE has no ELSE, a value
            // with no WHEN, such as 9 or 16, sets native_name to NULL.
            migrationBuilder.Sql(@"UPDATE tb_sys_template_field
SET native_name = 
CASE normalized_id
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
WHERE normalized_id > 0;");

            // Renumbers seq from 1 within each owner_id. Normalized fields sort by their id and
            // other fields by old seq plus 20. For example, ids 1 and 2 plus an ordinary field
            // with seq 3 give keys 1, 2, 23 and new seq 1, 2, 3.
            migrationBuilder.Sql(@"UPDATE tb_sys_template_field
SET seq = s.seq
FROM (SELECT id, ROW_NUMBER() OVER (PARTITION BY owner_id ORDER BY CASE normalized_id WHEN 0 THEN seq + 20 ELSE normalized_id END) AS seq FROM tb_sys_template_field) AS s
WHERE tb_sys_template_field.id = s.id");

            // Clears the three permission flags on every row.
            migrationBuilder.Sql("UPDATE tb_sys_template_permission SET is_check = false, is_uncheck = false, is_voided = false;");

            // Resets every task first, so only the next statement decides which tasks get 1.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_task SET flowend = 0;");
            // Sets 1 on a task with status 3 only when no other task names it in prev_id.
            migrationBuilder.Sql(@"UPDATE tb_sys_workflow_task 
SET flowend = 1
FROM (SELECT l.id FROM tb_sys_workflow_task l LEFT JOIN tb_sys_workflow_task r ON l.id = r.prev_id WHERE l.status = 3 AND r.id IS NULL) AS s
WHERE tb_sys_workflow_task.id = s.id;");
            // The LIKE limits this to names starting with the old text, but REPLACE changes every
            // occurrence within those names.
            migrationBuilder.Sql("UPDATE tb_sys_fun SET native_name = REPLACE(native_name, '查找字符(','查找字符串(') WHERE native_name LIKE N'查找字符(%';");
        }
    }
}
