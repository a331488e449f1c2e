/*
 * Changes the SQL Server schema and backfills data for this context. Up drops old columns from the
 * update-formula and message tables, adds new int, text and bit columns, then rewrites existing
 * rows with raw SQL. Each new non-null int column is first added as nullable, set to 0, then
 * altered to NOT NULL so that existing rows meet the constraint. The later statements rewrite
 * template field names and ordering, reset permission flags and mark finished workflow tasks.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    [DbContext(typeof(Renvevio.SqlServer.SqlServerDbContext))]
    [Migration("20201209000000_Update310")]
    public partial class Update310 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The data in the dropped columns is discarded, and no step here copies it elsewhere.
            migrationBuilder.DropColumn("activity_name", "tb_sys_update_formula", null);

            migrationBuilder.DropColumn("is_email", "tb_sys_update_formula", null);

            migrationBuilder.DropColumn("is_message", "tb_sys_update_formula", null);

            migrationBuilder.DropColumn("target_name", "tb_sys_update_formula", null);

            migrationBuilder.DropColumn("send_dingding", "tb_sys_message", null);

            migrationBuilder.DropColumn("send_wechat", "tb_sys_message", null);

            migrationBuilder.DropColumn("send_work_wechat", "tb_sys_message", null);

            migrationBuilder.AddColumn<int>("auto_command_id", "tb_sys_workflow_activity", "int", null, null, nullable: true);

            // This fill must run before the ALTER, because SQL Server refuses NOT NULL while any
            // row still holds NULL.
            migrationBuilder.Sql("UPDATE [tb_sys_workflow_activity] SET [auto_command_id] = 0;");

            migrationBuilder.Sql("ALTER TABLE [tb_sys_workflow_activity] ALTER COLUMN [auto_command_id] INT NOT NULL;");

            migrationBuilder.AddColumn<int>("field_id", "tb_sys_view_field", "int", null, null, nullable: true);

            migrationBuilder.Sql("UPDATE [tb_sys_view_field] SET [field_id] = 0;");

            migrationBuilder.Sql("ALTER TABLE [tb_sys_view_field] ALTER COLUMN [field_id] INT NOT NULL;");

            migrationBuilder.AddColumn<int>("owner_id", "tb_sys_view", "int", null, null, nullable: true);

            migrationBuilder.AddColumn<int>("type", "tb_sys_view", "int", null, null, nullable: true);

            migrationBuilder.Sql("UPDATE [tb_sys_view] SET [owner_id] = 0, [type] = 0;");

            migrationBuilder.Sql("ALTER TABLE [tb_sys_view] ALTER COLUMN [owner_id] INT NOT NULL;");

            migrationBuilder.Sql("ALTER TABLE [tb_sys_view] ALTER COLUMN [type] INT NOT NULL;");

            // This column stays nullable with no backfill, so existing rows keep NULL.
            migrationBuilder.AddColumn<string>("mobile_field", "tb_sys_template_style_action", "nvarchar(4000)", null, 4000, nullable: true);

            migrationBuilder.AddColumn<bool>("is_query", "tb_sys_template_field", "bit", null, null, nullable: true);

            // A field is marked queryable only if it is non-system and not hidden. For example,
            // normalized_id 0 with is_hide NULL gives 1, and normalized_id 0 with is_hide 1 gives
            // 0. A NULL normalized_id also gives 0.
            migrationBuilder.Sql("UPDATE [tb_sys_template_field] SET [is_query] = CASE WHEN [normalized_id] = 0 AND ([is_hide] = 0 OR [is_hide] IS NULL) THEN 1 ELSE 0 END;");

            migrationBuilder.AddColumn<int>("delimiter", "tb_sys_query_formula", "int", null, null, nullable: true);

            migrationBuilder.Sql("UPDATE [tb_sys_query_formula] SET [delimiter] = 0;");
            migrationBuilder.Sql("ALTER TABLE [tb_sys_query_formula] ALTER COLUMN [delimiter] INT NOT NULL;");

            migrationBuilder.Sql(@"UPDATE [tb_sys_template_field]
SET [native_name] = 
CASE [normalized_id]
WHEN 1  THEN N'@RID'
WHEN 2  THEN N'@index'
WHEN 3  THEN N'@row'
WHEN 4  THEN N'@column'
WHEN 5  THEN N'@填报人ID'
WHEN 6  THEN N'@填报人部门ID'
WHEN 7  THEN N'@填报日期'
WHEN 8  THEN N'@最后修改人ID'
WHEN 10 THEN N'@最后修改时间'
WHEN 11 THEN N'@流程标识'
WHEN 12 THEN N'@锁定标识'
WHEN 13 THEN N'@表单状态'
WHEN 14 THEN N'@错误标识'
WHEN 15 THEN N'@流程描述'
END
WHERE [normalized_id] > 0;");

            // Renumbers seq from 1 within each owner. System fields sort by their normalized_id,
            // and user fields sort by seq+20 so they usually come after. For example, keys 1, 3
            // and (seq 2 → 22) become seq 1, 2 and 3.
            migrationBuilder.Sql(@"UPDATE [tb_sys_template_field]
SET [seq] = s.[seq]
FROM (SELECT [id],[owner_id],[native_name],[normalized_id], ROW_NUMBER() OVER (PARTITION BY [owner_id] ORDER BY CASE [normalized_id] WHEN 0 THEN [seq] + 20 ELSE [normalized_id] END) AS [seq] FROM [tb_sys_template_field]) AS s
WHERE [tb_sys_template_field].[id] = [s].[id];");

            migrationBuilder.Sql(@"UPDATE [tb_sys_template_permission] SET [is_check] = 0, [is_uncheck] = 0, [is_voided] = 0;");

            // Resetting every row first means the next statement only needs to set the true cases.
            migrationBuilder.Sql(@"UPDATE [tb_sys_workflow_task] SET [flowend] = 0;");

            // A task gets flowend 1 only when its status is 3 and no other task names it as
            // prev_id, which makes it the last task in its chain.
            migrationBuilder.Sql(@"UPDATE [tb_sys_workflow_task]
SET [flowend] = 1
FROM (SELECT l.id FROM [tb_sys_workflow_task] l LEFT JOIN [tb_sys_workflow_task] r ON l.id = r.prev_id WHERE l.[status] = 3 AND r.id IS NULL) s
WHERE [tb_sys_workflow_task].[id] = s.id;");

            // The LIKE limits the change to names that start with the old text. REPLACE rewrites
            // every occurrence within those names.
            migrationBuilder.Sql(@"UPDATE [tb_sys_fun] SET [native_name] = REPLACE([native_name], N'查找字符(',N'查找字符串(') WHERE [native_name] LIKE N'查找字符(%';");
        }
    }
}
