/*
 * Upgrades the SQL Server schema for the workflow, template, data-format and mail tables in one Up
 * step: it adds columns, creates three mobile-layout tables, and rewrites seed and derived data.
 * Each new column that must end up not null follows a fixed order: add it as nullable, backfill it
 * with an UPDATE, then ALTER it to not null, because SQL Server refuses that ALTER while any row
 * holds NULL. Data statements run only after the columns they write exist; for example, the
 * button-name update comes after both button columns are added.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;
using Renvevio.SqlServer.Migrations;

namespace Renvevio.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;

    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20200420020154_Update240")]
    public partial class Update240 : Migration
    {
        /// <summary>
        /// Runs every statement in order within one migration pass. Later SQL depends on earlier
        /// steps: the task-log rebuild reads the activity names, and the data-format renumbering
        /// writes the seq column added above.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 审批任务表增加“已经过期”字段
            migrationBuilder.AddColumn<bool>("is_expired", "tb_sys_workflow_task", "bit", schema: "dbo", nullable: true);
            // Sets every existing task to 0 so the ALTER on the next line can succeed. If this
            // line were dropped, the ALTER would fail on any table that already has rows.
            migrationBuilder.Sql("UPDATE [tb_sys_workflow_task] SET [is_expired] = 0;");
            // Runs only after the backfill. Rows inserted after this point must supply is_expired
            // or get an error, because no default is declared.
            migrationBuilder.Sql("ALTER TABLE [tb_sys_workflow_task] ALTER COLUMN [is_expired] bit not null;");
            // 审批任务表增加“提示时间”“催办时间”字段
            migrationBuilder.AddColumn<System.DateTime>("last_prompt", "tb_sys_workflow_task", "datetime", schema: "dbo", nullable: true);
            // last_prompt and last_urge get no backfill and stay nullable, so existing tasks read
            // as never prompted or urged.
            migrationBuilder.AddColumn<System.DateTime>("last_urge", "tb_sys_workflow_task", "datetime", schema: "dbo", nullable: true);

            // 审批活动步骤表增加“回退按钮名”和“前进按钮名”字段
            migrationBuilder.AddColumn<string>("back_button", "tb_sys_workflow_activity", "nvarchar(24)", maxLength: 24, schema: "dbo", nullable: true);
            // Both button columns start as NULL. The later UPDATE on tb_sys_workflow_activity
            // writes the default labels into every row.
            migrationBuilder.AddColumn<string>("forward_button", "tb_sys_workflow_activity", "nvarchar(24)", maxLength: 24, schema: "dbo", nullable: true);
            // 审批活动步骤表增加是否提示字段和催办字段
            migrationBuilder.AddColumn<bool>("is_prompt", "tb_sys_workflow_activity", "bit", schema: "dbo", nullable: true);
            // Added as nullable first for the same reason as is_expired: the columns must exist
            // before the backfill below can write them.
            migrationBuilder.AddColumn<bool>("is_urge", "tb_sys_workflow_activity", "bit", schema: "dbo", nullable: true);
            // Every row is set here. The two ALTERs below need every row in
            // the table to be non-null.
            migrationBuilder.Sql("UPDATE [tb_sys_workflow_activity] SET [is_prompt] = 0, [is_urge] = 0;");
            migrationBuilder.Sql("ALTER TABLE [tb_sys_workflow_activity] ALTER COLUMN [is_prompt] bit not null;");
            migrationBuilder.Sql("ALTER TABLE [tb_sys_workflow_activity] ALTER COLUMN [is_urge] bit not null;");
            // 审批活动步骤表增加“意见标题”字段
            migrationBuilder.AddColumn<string>("opinion_title", "tb_sys_workflow_activity", "nvarchar(128)", maxLength: 128, schema: "dbo", nullable: true);

            // 模板数据表增加标准化表名字段
            migrationBuilder.AddColumn<string>("normalized_name", "tb_sys_template_table", "nvarchar(64)", maxLength: 64, schema: "dbo", nullable: true);
            // Copies table_name into normalized_name only for rows with id > 0. Rows with id 0 or
            // below keep NULL, and the column stays nullable, so that is allowed.
            migrationBuilder.Sql("UPDATE [tb_sys_template_table] SET [normalized_name] = [table_name] WHERE id > 0;");

            // 模板数据列增加属性标准化字段
            migrationBuilder.AddColumn<int>("db_access", "tb_sys_template_field", "int", schema: "dbo", nullable: true);
            // db_access, db_option, db_type and normalized_id are backfilled together by the
            // single UPDATE below, then tightened one by one.
            migrationBuilder.AddColumn<int>("db_option", "tb_sys_template_field", "int", schema: "dbo", nullable: true);
            migrationBuilder.AddColumn<int>("db_type", "tb_sys_template_field", "int", schema: "dbo", nullable: true);
            migrationBuilder.AddColumn<int>("normalized_id", "tb_sys_template_field", "int", schema: "dbo", nullable: true);
            // normalized_name is copied from column_name but never altered to not null, so a NULL
            // column_name carries over as NULL.
            migrationBuilder.AddColumn<string>("normalized_name", "tb_sys_template_field", "nvarchar(64)", maxLength: 64, schema: "dbo", nullable: true);
            // Has no WHERE clause, so every field row is filled. All four ALTERs that follow
            // depend on this.
            migrationBuilder.Sql("UPDATE [tb_sys_template_field] SET [normalized_name] = [column_name], [db_access] = 0, [db_option] = 0, [db_type] = 0, [normalized_id] = 0");
            // Each column needs its own ALTER statement, since one ALTER COLUMN changes only one
            // column.
            migrationBuilder.Sql("ALTER TABLE [tb_sys_template_field] ALTER COLUMN [db_access] int not null;");
            migrationBuilder.Sql("ALTER TABLE [tb_sys_template_field] ALTER COLUMN [db_option] int not null;");
            migrationBuilder.Sql("ALTER TABLE [tb_sys_template_field] ALTER COLUMN [db_type] int not null;");
            migrationBuilder.Sql("ALTER TABLE [tb_sys_template_field] ALTER COLUMN [normalized_id] int not null;");

            // 更改模板表手机端属性
            migrationBuilder.AddColumn<int>("mobile_display_mode", "tb_sys_template", "int", schema: "dbo", nullable: true);
            // The two mode columns are set to 0 further down, but only where id > 0. Both stay
            // nullable, so rows at or below 0 keep NULL.
            migrationBuilder.AddColumn<int>("mobile_open_mode", "tb_sys_template", "int", schema: "dbo", nullable: true);
            // mobile_subtitle is left NULL for all existing templates.
            migrationBuilder.AddColumn<string>("mobile_subtitle", "tb_sys_template", "nvarchar(255)", maxLength: 255, schema: "dbo", nullable: true);

            // 模板汇总表增加序号字段
            migrationBuilder.AddColumn<int>("seq", "tb_sys_dataspec_summary", "int", schema: "dbo", nullable: true);
            // Fills seq with 0 so the AlterColumn further down can make it not null. The later
            // data-format batch then overwrites seq for specific entries.
            migrationBuilder.Sql("UPDATE [tb_sys_dataspec_summary] SET seq = 0;");

            // 邮件配置表增加名称字段
            migrationBuilder.AddColumn<string>("name", "tb_sys_email", "nvarchar(64)", maxLength: 64, schema: "dbo", nullable: true);

            // 数据格式表修改序号不可空
            migrationBuilder.AlterColumn<int>("seq", "tb_sys_dataspec_summary", "int", schema: "dbo", nullable: false, oldClrType: typeof(int), oldType: "int");

            // 审批任务记录台账表，修改处理日期可空
            migrationBuilder.AlterColumn<System.DateTime>("deal_date", "tb_sys_workflow_task_log", "datetime", schema: "dbo", nullable: true, oldClrType: typeof(System.DateTime), oldType: "datetime");
            // Runs after the mode columns exist. Its position after the log-date change does not
            // matter, because the two touch different tables.
            migrationBuilder.Sql("UPDATE [tb_sys_template] SET [mobile_display_mode] = 0, [mobile_open_mode] = 0 WHERE [id] > 0;");

            // 创建模板移动端显示字段集表
            migrationBuilder.CreateTable("tb_sys_template_mobile_field", table => new
            {
                id = table.Column<int>(type: "int", nullable: false),
                template_id = table.Column<int>(type: "int", nullable: false),
                seq = table.Column<int>(type: "int", nullable: false),
                column_title = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                column_name = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                mobile_access = table.Column<bool>(type: "bit", nullable: false),
                width_type = table.Column<int>(type: "int", nullable: false),
                width_value = table.Column<int>(type: "int", nullable: false),
                span_count = table.Column<int>(type: "int", nullable: false),
                display_mode = table.Column<int>(type: "int", nullable: false),
                css_class = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                style_value = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                show_label = table.Column<int>(type: "int", nullable: false),
                label_width = table.Column<int>(type: "int", nullable: false)
            }, constraints: table =>
            {
                // The key is on id only. The column has no identity annotation, so every insert
                // must supply the id itself.
                table.PrimaryKey("PK_tb_sys_template_mobile_field", x => x.id);
            });
            // 创建模板移动端布局表
            migrationBuilder.CreateTable("tb_sys_template_mobile_layout", table => new
            {
                id = table.Column<int>(type: "int", nullable: false),
                template_id = table.Column<int>(type: "int", nullable: false),
                list_id = table.Column<int>(type: "int", nullable: false),
                template_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                template_title = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                rule_id = table.Column<int>(type: "int", nullable: false),
                layout_id = table.Column<int>(type: "int", nullable: false),
                need_foundation = table.Column<bool>(type: "bit", nullable: false),
                designer = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                is_published = table.Column<bool>(type: "bit", nullable: false),
                approver = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                update_user = table.Column<int>(type: "int", nullable: true),
                create_user = table.Column<int>(type: "int", nullable: false),
                create_date = table.Column<int>(type: "int", nullable: false),
                update_date = table.Column<int>(type: "int", nullable: false)
            }, constraints: table =>
            {
                // Keyed on id alone, like the field table. Note that create_date and update_date
                // are declared as int, not datetime.
                table.PrimaryKey("PK_tb_sys_template_mobile_layout", x => x.id);
            });
            // 模板移动端显示字段样式表
            migrationBuilder.CreateTable("tb_sys_template_mobile_style", table => new
            {
                id = table.Column<int>(type: "int", nullable: false),
                seq = table.Column<int>(type: "int", nullable: false),
                column_count = table.Column<int>(type: "int", nullable: false),
                padding_horz = table.Column<int>(type: "int", nullable: false),
                padding_vert = table.Column<int>(type: "int", nullable: false),
                style_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                group_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true)
            }, constraints: table =>
            {
                // The style table has no template_id column, so styles are stored on their own
                // rather than per template.
                table.PrimaryKey("PK_tb_sys_template_mobile_style", x => x.id);
            });

            // 更新审批步骤中新增的按钮名称字段
            migrationBuilder.Sql("UPDATE tb_sys_workflow_activity SET is_send_message = 0,back_button = N'回退',forward_button=N'提交';");
            // 删除提交任务类型的处理任务记录
            migrationBuilder.Sql("DELETE FROM tb_sys_workflow_task_log WHERE deal_type = 0;");
            // 重新生成提交任务的任务记录
            migrationBuilder.Sql(@"INSERT INTO tb_sys_workflow_task_log(id,log_name,task_id,instance_id,activity_id,deal_type,deal_user)
SELECT LOWER(NEWID()) AS [id], a.activity_name AS [log_name], t.id AS [task_id], t.[instance_id], t.[activity_id], 0 AS [deal_type], 0 AS [deal_user]
FROM tb_sys_workflow_task t join tb_sys_workflow_activity a ON t.activity_id = a.id
WHERE t.[status] != 3;");

            // 新增系统数据分类数据
            migrationBuilder.Sql("INSERT INTO tb_sys_category(id, parent_id, category_type, category_name, seq, is_active,full_path,create_user, create_date)\r\nVALUES(-1003,-1,1,N'系统数据',0,1,'-1003', 2, GETDATE())");

            // 自动生成全部父级的部门名称
            migrationBuilder.Sql(@"with CTE as
(
     select id,dept_name,parent_id,GroupPath=CAST(dept_name as nvarchar(max)) from tb_sys_dept  WHERE id=-1
     union all
     select s.id,s.dept_name,s.parent_id,CAST(CTE.GroupPath+'/'+s.dept_name as nvarchar(max)) as GroupPath from CTE 
     inner join tb_sys_dept as s on CTE.id = s.parent_id
)
update tb_sys_dept set dept_full_name = t.GroupPath
from (select id,parent_id,dept_name,GroupPath from cte ) as t
where t.id = tb_sys_dept.id");

            // Runs after the department path rebuild. That rebuild starts at dept id -1 and joins
            // names with '/', so departments not reachable from -1 keep their old dept_full_name.
            // The task-log rebuild above deletes deal_type 0 rows and inserts one per task whose
            // status is not 3, with a lowercase NEWID string as the id. In the data-format batch
            // below, @mid is MAX(id)+3, so the two new rows get MAX+1 and MAX+2 (for example, with
            // a max of 40 they get 41 and 42). Sequence row 2000 is then set to the new maximum,
            // and seq is renumbered into bands: 00x for system, 10x for user and 20x for
            // department.
            AddReservedFields(migrationBuilder);

            // 初始化函数
            DataOperations.InitializeFunction_SqlServer(migrationBuilder);

            // 创建部门模板
            DataOperations.CreateTemplateofDept_SqlServer(migrationBuilder);

            // 调整数据格式汇总表
            migrationBuilder.Sql(@"DECLARE @mid INT;
SELECT @mid = MAX(id)+3 FROM tb_sys_dataspec_summary;
INSERT INTO tb_sys_dataspec_summary(id,base_type,spec_id,spec_name,seq)
VALUES (@mid-2, 0, 21, N'部门ID全称', 203),(@mid-1, 0, 22, N'部门全称', 204);
-- update sequence
UPDATE tb_sys_sequence SET seq = (SELECT MAX(id) FROM tb_sys_dataspec_summary) WHERE id = 2000;
-- system part
UPDATE tb_sys_dataspec_summary SET seq=001, spec_name=N'当前日期' 
WHERE base_type = 0 AND spec_id = 3;
UPDATE tb_sys_dataspec_summary SET seq=002, spec_name=N'当前日期时间' 
WHERE base_type = 0 AND spec_id = 4;
-- user part
UPDATE tb_sys_dataspec_summary SET seq=101, spec_name=N'用户ID' 
WHERE base_type = 0 AND spec_id = 16;
UPDATE tb_sys_dataspec_summary SET seq=102, spec_name=N'用户姓名' 
WHERE base_type = 0 AND spec_id = 1;
UPDATE tb_sys_dataspec_summary SET seq=103, spec_name=N'账户名称' 
WHERE base_type = 0 AND spec_id = 2;
UPDATE tb_sys_dataspec_summary SET seq=104, spec_name=N'用户角色' 
WHERE base_type = 0 AND spec_id = 15;
UPDATE tb_sys_dataspec_summary SET seq=105, spec_name=N'用户签名' 
WHERE base_type = 0 AND spec_id = 20;
-- department part
UPDATE tb_sys_dataspec_summary SET seq=201, spec_name=N'部门ID'
WHERE base_type = 0 AND spec_id = 6;
UPDATE tb_sys_dataspec_summary SET seq=202, spec_name=N'部门ID全称' 
WHERE base_type = 0 AND spec_id = 21;
UPDATE tb_sys_dataspec_summary SET seq=203, spec_name=N'部门名称'
WHERE base_type = 0 AND spec_id = 5;
UPDATE tb_sys_dataspec_summary SET seq=204, spec_name=N'部门全称' 
WHERE base_type = 0 AND spec_id = 22;");

            // 删除作为调度引擎的任务调度
            DataOperations.ClearQuartzRecords(migrationBuilder);
        }
    }
}
