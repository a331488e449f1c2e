/*
 * Schema and data update run only in the Up direction: it adds columns to the workflow task,
 * workflow activity, template, data-spec summary and email tables, creates three mobile template
 * tables, and then rewrites existing rows with raw SQL. Each new required column is handled in
 * three steps: it is added as nullable, every existing row is set to 0, and then it is changed to
 * NOT NULL. Those three steps must stay in that order. The raw SQL uses MySQL-only features
 * (MODIFY COLUMN, session variables, UUID(), SYSDATE()), so this migration runs only against
 * MySQL. The data-spec script near the end sets @mid to MAX(id)+3 and inserts rows with ids MAX+1
 * and MAX+2. For example, with a max of 40 they get ids 41 and 42, and sequence row 2000 is then
 * set to 42.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Renvevio.MySql;
using Renvevio.MySql.Repository;
using Renvevio.Util;
using Renvevio.Repository;

namespace Renvevio.MySql.Migrations
{
    [DbContext(typeof(MySqlDbContext))]
    [Migration("20200428060907_Update240")]
    public partial class Update240 : Migration
    {
        /// <summary>
        /// Operations run in the order they are added to migrationBuilder, and later SQL reads
        /// columns added earlier in this method. Examples are back_button, set near the end, and
        /// dept_full_name. MySQL commits DDL immediately, so if a statement fails partway through,
        /// the earlier column changes remain in the database.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            //包含的更新：
            // 因为要更新所有数据，所以没办法只写一条 SQL 语句，必须分开写
            // 从241之后的变更，要写进241的类似文件中

            //修改tb_sys_workflow_task
            // 新增IsExpired字段
            migrationBuilder.AddColumn<bool>(name: "is_expired", table: "tb_sys_workflow_task", type: "bit", nullable: true);
            // 修改当前的数据到IsExpired
            migrationBuilder.Sql("UPDATE tb_sys_workflow_task SET is_expired = 0;");
            // 修改字段为必填
            migrationBuilder.Sql("ALTER TABLE tb_sys_workflow_task MODIFY COLUMN is_expired BIT NOT NULL;");
            // 新增last_prompt和last_urge
            migrationBuilder.AddColumn<DateTime>(name: "last_prompt", table: "tb_sys_workflow_task", type: "datetime", nullable: true);
            // last_prompt and last_urge stay nullable and get no backfill, so existing tasks keep
            // NULL in both.
            migrationBuilder.AddColumn<DateTime>(name: "last_urge", table: "tb_sys_workflow_task", type: "datetime", nullable: true);

            //修改tb_sys_workflow_activity
            // 新增BackButton和ForwardButton
            migrationBuilder.AddColumn<string>(name: "back_button", table: "tb_sys_workflow_activity", type: "varchar(24)", maxLength: 24, nullable: true);
            // These two labels are added as nullable and receive no value here; the UPDATE after
            // the mobile tables are created fills them on every activity row.
            migrationBuilder.AddColumn<string>(name: "forward_button", table: "tb_sys_workflow_activity", type: "varchar(24)", maxLength: 24, nullable: true);
            // 新增IsPrompt和IsUrge
            migrationBuilder.AddColumn<bool>(name: "is_prompt", table: "tb_sys_workflow_activity", type: "bit", nullable: true);
            // is_prompt and is_urge are added as nullable so the ADD succeeds on a table that
            // already has rows. The UPDATE below gives them 0 before the ALTERs make them NOT
            // NULL.
            migrationBuilder.AddColumn<bool>(name: "is_urge", table: "tb_sys_workflow_activity", type: "bit", nullable: true);
            // 新增OpinionTitle
            migrationBuilder.AddColumn<string>(name: "opinion_title", table: "tb_sys_workflow_activity", type: "varchar(128)", maxLength: 128, nullable: true);
            // 修改当前的数据到IsPrompt与IsUrge
            migrationBuilder.Sql("UPDATE tb_sys_workflow_activity SET is_prompt = 0, is_urge = 0 WHERE id > 0;");
            // 修改字段为必填
            migrationBuilder.Sql("ALTER TABLE tb_sys_workflow_activity MODIFY COLUMN is_prompt BIT NOT NULL;");
            // The NOT NULL change expects the UPDATE above to have run first; if it has not, the
            // change meets rows that still hold NULL.
            migrationBuilder.Sql("ALTER TABLE tb_sys_workflow_activity MODIFY COLUMN is_urge BIT NOT NULL;");

            //修改tb_sys_template
            // 新增手机相关字段
            migrationBuilder.AddColumn<int>(name: "mobile_display_mode", table: "tb_sys_template", type: "int", nullable: true);
            // The two mode columns follow the same pattern: add as nullable, set to 0, then make
            // NOT NULL below.
            migrationBuilder.AddColumn<int>(name: "mobile_open_mode", table: "tb_sys_template", type: "int", nullable: true);
            // mobile_subtitle is left nullable with no backfill, unlike the two int mode columns
            // above it.
            migrationBuilder.AddColumn<string>(name: "mobile_subtitle", table: "tb_sys_template", type: "varchar(255)", maxLength: 255, nullable: true);
            // 修改字段为必填
            migrationBuilder.Sql("UPDATE tb_sys_template SET mobile_display_mode = 0, mobile_open_mode = 0 WHERE id > 0;");
            // This relies on the UPDATE just above having set both mode columns to 0 on existing
            // rows.
            migrationBuilder.Sql("ALTER TABLE tb_sys_template MODIFY COLUMN mobile_display_mode INT NOT NULL;");
            migrationBuilder.Sql("ALTER TABLE tb_sys_template MODIFY COLUMN mobile_open_mode INT NOT NULL;");

            //修改tb_sys_dataspec_summary(因为是变更顺序，所以要写全部)
            // 新增Seq
            migrationBuilder.AddColumn<int>(name: "seq", table: "tb_sys_dataspec_summary", type: "int", nullable: true);
            // 修改当前的数据到Seq
            migrationBuilder.Sql("UPDATE tb_sys_dataspec_summary SET seq = 0;");
            // 修改字段为必填
            migrationBuilder.Sql("ALTER TABLE tb_sys_dataspec_summary MODIFY COLUMN seq INT NOT NULL;");

            //修改tb_sys_email
            migrationBuilder.AddColumn<string>(name: "name", table: "tb_sys_email", type: "varchar(64)", maxLength: 64, nullable: true);

            //修改tb_sys_workflow_task_log
            // 修改字段为可空
            migrationBuilder.AlterColumn<DateTime>(name: "deal_date", table: "tb_sys_workflow_task_log", type: "datetime", nullable: true, oldClrType: typeof(DateTime), oldType: "datetime", oldNullable: false);

            //新增tb_sys_template_mobile_field
            migrationBuilder.CreateTable(
                name: "tb_sys_template_mobile_field",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    draft_version = table.Column<int>(type: "int", nullable: false),
                    template_id = table.Column<int>(type: "int", nullable: false),
                    field_id = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
                    control_type = table.Column<string>(type: "text", maxLength: 1000, nullable: true),
                    is_required = table.Column<bool>(type: "bit", nullable: false),
                    sort_no = table.Column<int>(type: "int", nullable: false),
                    control_length = table.Column<int>(type: "int", nullable: false),
                    text_align = table.Column<int>(type: "int", nullable: false),
                    font_size = table.Column<int>(type: "int", nullable: false),
                    font_family = table.Column<string>(type: "text", maxLength: 1000, nullable: true),
                    data_source = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true),
                    data_type = table.Column<int>(type: "int", nullable: false),
                    max_length = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // id has no value-generation annotation, so any insert into this table must
                    // supply the id itself. template_id and draft_version get no foreign key or
                    // index in this migration.
                    table.PrimaryKey("PK_tb_sys_template_mobile_field", x => x.id);
                });

            //新增tb_sys_template_mobile_layout
            migrationBuilder.CreateTable(
                name: "tb_sys_template_mobile_layout",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    draft_version = table.Column<int>(type: "int", nullable: false),
                    template_id = table.Column<int>(type: "int", nullable: false),
                    node_id = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
                    node_desc = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
                    x = table.Column<int>(type: "int", nullable: false),
                    y = table.Column<int>(type: "int", nullable: false),
                    is_hide = table.Column<bool>(type: "bit", nullable: false),
                    type = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true),
                    is_numbered = table.Column<bool>(type: "bit", nullable: false),
                    fields_order = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true),
                    w = table.Column<int>(type: "int", nullable: true),
                    h = table.Column<int>(type: "int", nullable: false),
                    label_width = table.Column<int>(type: "int", nullable: false),
                    locked = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // In this table w is nullable while h, x, y and label_width are required.
                    // Inserts must also supply id, because the key is not generated.
                    table.PrimaryKey("PK_tb_sys_template_mobile_layout", x => x.id);
                });

            //新增tb_sys_template_mobile_style
            migrationBuilder.CreateTable(
                name: "tb_sys_template_mobile_style",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    draft_version = table.Column<int>(type: "int", nullable: false),
                    template_id = table.Column<int>(type: "int", nullable: false),
                    section = table.Column<int>(type: "int", nullable: false),
                    stroke_width = table.Column<int>(type: "int", nullable: false),
                    stroke_color = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
                    fill_color = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    // The UPDATE that follows has no WHERE clause, so it overwrites back_button
                    // and forward_button on every activity row with the two fixed labels. It also
                    // writes is_send_message, which this migration does not add, so that column
                    // must already exist.
                    table.PrimaryKey("PK_tb_sys_template_mobile_style", x => x.id);
                });

            // 设置任务实例Activity相关专属字段的默认值
            migrationBuilder.Sql("UPDATE tb_sys_workflow_activity SET is_send_message = 0,back_button ='回退',forward_button='提交';");
            
            // 为老数据补充一级任务数据
            migrationBuilder.Sql(
@"DELETE FROM tb_sys_workflow_task_log WHERE deal_type = 0;");
            // The DELETE above removes every log with deal_type 0, so this INSERT rebuilds that
            // set from scratch and running the pair twice gives the same rows. It creates one log
            // for each task whose status is not 3, inner-joined to its activity: tasks with no
            // matching activity get no log. Each log takes a new lowercase UUID as its id, the
            // activity name as log_name, and deal_user 0. For example, task 7 at activity 12 gets
            // a row with task_id 7, activity_id 12 and deal_type 0.
            migrationBuilder.Sql(
@"INSERT INTO tb_sys_workflow_task_log(id,log_name,task_id,instance_id,activity_id,deal_type,deal_user)
SELECT LOWER(UUID()) AS id, a.activity_name AS log_name, t.id AS task_id, t.instance_id, t.activity_id, 0 AS deal_type, 0 AS deal_user
FROM tb_sys_workflow_task t join tb_sys_workflow_activity a ON t.activity_id = a.id
WHERE t.status != 3;");

            // 初始化tb_sys_category >> 系统数据
            migrationBuilder.Sql(
@"INSERT INTO tb_sys_category(id, parent_id, category_type, category_name, seq, is_active,full_path,create_user, create_date)
VALUES(-1003,-1,1,'系统数据',0,1,'-1003', 2, SYSDATE())");
            // 初始化部门全名
            migrationBuilder.Sql(
@"UPDATE tb_sys_dept
INNER JOIN (
SELECT id,parent_id,dept_name, paths,pathall FROM (
    SELECT id,parent_id,dept_name,
	@pathnodes:= IF(id =-1,dept_name,CONCAT_WS('/',IF(LOCATE(CONCAT('|',parent_id,':'),@pathall) > 0, SUBSTRING_INDEX( SUBSTRING_INDEX(@pathall,CONCAT('|',parent_id,':'),-1),'|',1),@pathnodes),dept_name))paths,
    @pathall:=CONCAT(@pathall,'|',id,':', @pathnodes ,'|') pathall 
    FROM  tb_sys_dept, (SELECT @pathnodes:='',@pathall:='') vv
    ORDER BY parent_id,id
    ) src
ORDER BY id) as t on t.id = tb_sys_dept.id
set dept_full_name =t.paths "
            );

            // This helper runs only after the UPDATE above has filled dept_full_name. That UPDATE
            // scans departments ordered by parent_id and then id, and appends "|id:path|" to
            // @pathall for each row. A row's path is the path stored for '|parent_id:' plus '/'
            // and its own name; id -1 uses only its name. For example, Root(-1) and a child Sales
            // give 'Root/Sales'. If the parent's entry has not been appended yet, the previous
            // row's path (@pathnodes) is used in its place.
            DataOperations.CreateTemplateofDept_MySQL(migrationBuilder);

            // 重新组织数据规格的分组与序号，增加部门全名
            migrationBuilder.Sql(
@"SET @mid :=0;
SELECT @mid := MAX(id)+3 FROM tb_sys_dataspec_summary;
INSERT INTO tb_sys_dataspec_summary(id,base_type,spec_id,spec_name,seq)
VALUES (@mid-2, 0, 21, '部门ID全称', 203),(@mid-1, 0, 22, '部门全称', 204);
-- update sequence
UPDATE tb_sys_sequence SET seq = (SELECT MAX(id) FROM tb_sys_dataspec_summary) WHERE id = 2000;
-- system part
UPDATE tb_sys_dataspec_summary SET seq=001, spec_name='当前日期' 
WHERE base_type = 0 AND spec_id = 3;
UPDATE tb_sys_dataspec_summary SET seq=002, spec_name='当前日期时间' 
WHERE base_type = 0 AND spec_id = 4;
-- user part
UPDATE tb_sys_dataspec_summary SET seq=101, spec_name='用户ID' 
WHERE base_type = 0 AND spec_id = 16;
UPDATE tb_sys_dataspec_summary SET seq=102, spec_name='用户姓名' 
WHERE base_type = 0 AND spec_id = 1;
UPDATE tb_sys_dataspec_summary SET seq=103, spec_name='账户名称' 
WHERE base_type = 0 AND spec_id = 2;
UPDATE tb_sys_dataspec_summary SET seq=104, spec_name='用户角色' 
WHERE base_type = 0 AND spec_id = 15;
UPDATE tb_sys_dataspec_summary SET seq=105, spec_name='用户签名' 
WHERE base_type = 0 AND spec_id = 20;
-- department part
UPDATE tb_sys_dataspec_summary SET seq=201, spec_name='部门ID'
WHERE base_type = 0 AND spec_id = 6;
UPDATE tb_sys_dataspec_summary SET seq=202, spec_name='部门ID全称' 
WHERE base_type = 0 AND spec_id = 21;
UPDATE tb_sys_dataspec_summary SET seq=203, spec_name='部门名称'
WHERE base_type = 0 AND spec_id = 5;
UPDATE tb_sys_dataspec_summary SET seq=204, spec_name='部门全称' 
WHERE base_type = 0 AND spec_id = 22;");

            //清理定时任务
            DataOperations.ClearQuartzRecords(migrationBuilder);
        }
    }
}
