/*
 * Moves a SQL Server database managed by Entity Framework Core one schema step forward. It drops
 * two tables, adds nullable ordering and audit columns to several tables, lets two classification
 * columns accept nulls, and creates a table of per-field conditions. Raw SQL then seeds a category
 * row, empties the log table and backfills the new columns. The SQL comes last because its UPDATE
 * statements use columns that exist only after the AddColumn calls.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20190322083007_Update110")]
    public partial class Update110 : Migration
    {
        /// <summary>
        /// Operations run in the order they are added to the builder, so each later step may rely
        /// on the schema produced by the earlier ones.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            //删除权限相关的数据表
            migrationBuilder.DropTable("tb_sys_template_fill_permission", null);
            // A null schema argument targets the default schema; any data in both dropped tables
            // is lost.
            migrationBuilder.DropTable("tb_sys_template_view_permission", null);

            // Creates the dbo schema only if it does not already exist, so rerunning it is
            // harmless.
            migrationBuilder.EnsureSchema("dbo");

            // The positional arguments make the column nullable with no default value, so existing
            // rows start with NULL here.
            migrationBuilder.AddColumn<int>("sort_order", "tb_sys_view_field", "int", default(bool?), default(int?), false, null, true, null, null, null, default(bool?), null);

            // create_date and create_user start out NULL for existing views and are filled in by
            // the UPDATE statements at the end of Up.
            migrationBuilder.AddColumn<DateTime>("create_date", "tb_sys_view", "datetime", default(bool?), default(int?), false, null, true, null, null, null, default(bool?), null);
            migrationBuilder.AddColumn<int>("create_user", "tb_sys_view", "int", default(bool?), default(int?), false, null, true, null, null, null, default(bool?), null);

            // Existing formulas get NULL here; a later UPDATE changes those NULLs to 0.
            migrationBuilder.AddColumn<int>("clean_timing", "tb_sys_query_formula", "int", default(bool?), default(int?), false, null, true, null, null, null, default(bool?), null);


            // The combine-view tables get the same sort_order, create_date and create_user columns
            // as the view tables above, and are backfilled the same way.
            migrationBuilder.AddColumn<int>("sort_order", "tb_sys_combine_view_field", "int", default(bool?), default(int?), false, null, true, null, null, null, default(bool?), null);
            migrationBuilder.AddColumn<DateTime>("create_date", "tb_sys_combine_view", "datetime", default(bool?), default(int?), false, null, true, null, null, null, default(bool?), null);
            migrationBuilder.AddColumn<int>("create_user", "tb_sys_combine_view", "int", default(bool?), default(int?), false, null, true, null, null, null, default(bool?), null);

            // Both classification columns change from non-nullable int to nullable int; the old
            // type, int, is passed so the change can be described as a change of nullability only.
            migrationBuilder.AlterColumn<int>("value_field_id", "tb_sys_classification", "int", default(bool?), default(int?), false, null, true,
                null, null, null, typeof(int), "int", default(bool?), default(int?), false, false, null, null, null, default(bool?), default(bool?), null, null);
            migrationBuilder.AlterColumn<int>("order_field_id", "tb_sys_classification", "int", default(bool?), default(int?), false, null, true,
                null, null, null, typeof(int), "int", default(bool?), default(int?), false, false, null, null, null, default(bool?), default(bool?), null, null);

            // The id column has no identity annotation, so inserts into this table must supply
            // their own id values.
            migrationBuilder.CreateTable("tb_sys_template_field_condition", table => new
            {
                id = table.Column<int>("int", default, default, false, null, false, null, null, null, null, null),
                template_id = table.Column<int>("int", default, default, false, null, false, null, null, null, null, null),
                field_id = table.Column<int>("int", default, default, false, null, false, null, null, null, null, null),
                seq = table.Column<int>("int", default, default, false, null, false, null, null, null, null, null),
                condition_name = table.Column<string>("nvarchar(64)", default, new int?(64), false, null, true, null, null, null, null, null),
                is_active = table.Column<bool>("bit", default, default, false, null, false, null, null, null, null, null),
                condition_value = table.Column<string>("nvarchar(4000)", default, new int?(4000), false, null, true, null, null, null, null, null),
                condition_text = table.Column<string>("nvarchar(4000)", default, new int?(4000), false, null, true, null, null, null, null, null),
                source_template_id = table.Column<int>("int", default, default, false, null, true, null, null, null, null, null),
                source_field_id = table.Column<int>("int", default, default, false, null, true, null, null, null, null, null),
                compare_type = table.Column<int>("int", default, default, false, null, true, null, null, null, null, null),
                data_type = table.Column<string>("varchar(64)", default, new int?(64), false, null, true, null, null, null, null, null),
                operator_name = table.Column<string>("varchar(64)", default, new int?(64), false, null, true, null, null, null, null, null),
                create_user = table.Column<int>("int", default, default, false, null, false, null, null, null, null, null),
                remark = table.Column<string>("nvarchar(1000)", default, new int?(1000), false, null, true, null, null, null, null, null),
                create_date = table.Column<DateTime>("datetime", default, default, false, null, true, null, null, null, null, null)
            }, null, table =>
            {
                // The key covers id alone, so duplicate template_id and field_id pairs are
                // allowed.
                table.PrimaryKey("PK_tb_sys_template_field_condition", x => x.id);
            }, null);

            // Inserts a fixed category row with id -1001 and parent_id -1; if a row with that id
            // already exists, this insert fails.
            migrationBuilder.Sql(@"
insert into tb_sys_template_category(id, seq, category_name, full_name, parent_id, is_active, create_user,create_date, category_type, full_path)
values(-1001, -3, '数据视图', '数据视图', -1, 1, 2, GETDATE(), 1, -1001)");
            // Removes every row from the log table; it keeps no copy of them.
            migrationBuilder.Sql("TRUNCATE TABLE tb_sys_log");
            // Turns the NULLs left by the new clean_timing column into 0, which covers every row
            // that existed before this migration.
            migrationBuilder.Sql("UPDATE tb_sys_query_formula SET clean_timing=0 WHERE clean_timing IS NULL");

            //选择字段设置"合并时优先应用"
            migrationBuilder.Sql("UPDATE tb_sys_template_field SET merge_priority=0 WHERE merge_priority IS NULL");

            // Rows with no create_user are given user 2 and the current server time as their
            // creation values; the same backfill is applied to combine views on the next line.
            migrationBuilder.Sql("UPDATE tb_sys_view SET create_user=2,create_date=GETDATE() where create_user IS NULL");
            migrationBuilder.Sql("UPDATE tb_sys_combine_view SET create_user=2,create_date=GETDATE() where create_user IS NULL");
        }
    }
}
