/*
 * Reshapes a SQL Server schema for templates and formulas in one EF Core migration whose Up method
 * runs its steps in a fixed order. It drops many tb_sys_template and tb_sys_template_field
 * columns, adds columns to the formula, connect, stored procedure and message tables, and
 * backfills several of them from data already present. It creates five action, hyperlink and link
 * tables, seeds one action per live template, and rewrites the XML held in sql_spec as JSON
 * input_param text through scratch tables that it removes afterwards. The order matters because
 * each update needs its column added first and each delete must follow the copy that reads its
 * rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;
using Renvevio.SqlServer.Migrations;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20190419075700_Update112")]
    public partial class Update112 : Migration
    {
        /// <summary>
        /// Steps run top to bottom: column drops, formula column adds and the message content move,
        /// alias backfills, the apply_timing bitmask, new tables and seeded actions, the
        /// XML-to-JSON parse, '{}' defaults, sequence seeding, then the two DataOperations calls.
        /// Moving a step earlier than the column or table it reads makes that SQL fail.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
           
            // Dropping a column discards its data, and no step in Up reads these columns before
            // they go.
            migrationBuilder.DropColumn(
                name: "aggregation", schema: "dbo", table: "tb_sys_template_field");

            migrationBuilder.DropColumn(
                name: "excel_formula", schema: "dbo", table: "tb_sys_template_field");

            migrationBuilder.DropColumn(
                name: "raw_excel_formula", schema: "dbo", table: "tb_sys_template_field");

            migrationBuilder.DropColumn(
                name: "field_title", schema: "dbo", table: "tb_sys_template_field");

            migrationBuilder.DropColumn(
                name: "width", schema: "dbo", table: "tb_sys_template_field");

            // From here to workbook_password, every drop targets tb_sys_template.
            migrationBuilder.DropColumn(
                name: "is_allow_drawing_object", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_allow_file_ref", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_allow_pop3", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_allow_smtp", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_apply_formula", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_auto_close", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_auto_page", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_auto_save", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_auto_width", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "read_black_list", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "write_black_list", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_change_user", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_conditional_format", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_cooperate", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_copy_paste", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_only_copy_paste", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_copy_report", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_excel_editbar", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_excel_statusbar", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_double_click", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_drag_drop", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "edit_lock_user", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_vba", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "enter_direction", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "excel_window_height", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "excel_window_width", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_export", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_formula_change", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_grid_line", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_horizontal_scroll", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_hide_excel_menu", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_hide_excel_toolbar", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_hierarchical", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_image_shrink", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_import_report", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_keep_formula", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_label", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_line_number", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "log_field", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "memo", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "mobile_owner_id", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_backward_after_enter", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_must_file_ref", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_print", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_protect_workbook", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_quiet_save", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_range_change", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_recovery_excel", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_report_paging", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_reset_excel_alias", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_rollback", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_save", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_save_and_close", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_view_schedule", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_developer_tool", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_show_next", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_show_next_confirm", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_submit", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_add_attachment", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_add_picture", schema: "dbo", table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "is_vertical_scroll", schema: "dbo", table: "tb_sys_template");

            // This is the last drop; every step after it adds columns, moves data or creates
            // tables.
            migrationBuilder.DropColumn(
                name: "workbook_password", schema: "dbo", table: "tb_sys_template");    

            // The dbo schema is created only when it is missing, so this is a no-op on a normal
            // database; the columns added below all name this schema.
            migrationBuilder.EnsureSchema(name: "dbo");

            // The column is added as nullable so existing rows can take it without a default; the
            // next line then gives each of those rows 0.
            migrationBuilder.AddColumn<bool>(name: "is_allow_report", schema: "dbo", table: "tb_sys_update_formula", type: "bit", nullable: true);

            // Only rows that exist at this point get 0, because the column stays nullable and rows
            // inserted later have no default.
            migrationBuilder.Sql("update dbo.tb_sys_update_formula SET is_allow_report = 0");

            // content and raw_content are filled for message formulas at the next data step, while
            // receiver and target_mode stay null for existing rows.
            migrationBuilder.AddColumn<string>(name: "content", schema: "dbo", table: "tb_sys_update_formula", type: "nvarchar(4000)", maxLength: 4000, nullable: true);

            migrationBuilder.AddColumn<string>(name: "input_param", schema: "dbo", table: "tb_sys_update_formula", type: "nvarchar(4000)", maxLength: 4000, nullable: true);

            migrationBuilder.AddColumn<string>(name: "raw_content", schema: "dbo", table: "tb_sys_update_formula", type: "nvarchar(4000)", maxLength: 4000, nullable: true);

            migrationBuilder.AddColumn<string>(name: "receiver", schema: "dbo", table: "tb_sys_update_formula", type: "nvarchar(1000)", maxLength: 1000, nullable: true);

            // No step in Up writes target_mode, so every existing row keeps null here.
            migrationBuilder.AddColumn<int>(name: "target_mode", schema: "dbo", table: "tb_sys_update_formula", type: "int", nullable: true);

            // For each formula with is_message = 1, the expression and raw_expression of its child
            // field row named 'content' are copied into the new columns. A formula without such a
            // row keeps null content. If one owner has several matching rows, SQL Server applies
            // only one of them, with no defined choice.
            migrationBuilder.Sql(
@"
UPDATE a SET a.content=o.expression,a.raw_content=o.raw_expression
FROM tb_sys_update_formula AS a JOIN tb_sys_update_formula_field AS o ON a.id = o.owner_id
WHERE a.is_message = 1 AND o.field_name = 'content'");

            // The T-SQL second FROM lets the delete join to the parent, and it removes all field
            // rows of message formulas, not only the 'content' ones. It must run after the copy
            // above, since it deletes that copy's source rows.
            migrationBuilder.Sql(
@"
DELETE FROM tb_sys_update_formula_field 
FROM tb_sys_update_formula_field AS o JOIN tb_sys_update_formula AS a ON o.owner_id = a.id
WHERE a.is_message = 1");

            // These five connect columns are nullable so existing rows can take them; only
            // alias_name is backfilled below.
            migrationBuilder.AddColumn<string>(name: "alias_name", schema: "dbo", table: "tb_sys_template_connect", type: "nvarchar(64)", maxLength: 64, nullable: true);

            // from_field is typed nvarchar(2000) with no maxLength, unlike its neighbours, so the
            // model-level length is not set here.
            migrationBuilder.AddColumn<string>(name: "from_field", schema: "dbo", table: "tb_sys_template_connect", type: "nvarchar(2000)", nullable: true);

            migrationBuilder.AddColumn<int>(name: "from_sheet", schema: "dbo", table: "tb_sys_template_connect", type: "int", nullable: true);

            migrationBuilder.AddColumn<int>(name: "target_mode", schema: "dbo", table: "tb_sys_template_connect", type: "int", nullable: true);

            migrationBuilder.AddColumn<int>(name: "timing_type", schema: "dbo", table: "tb_sys_template_connect", type: "int", nullable: true);

            // Every connect row, whatever its previous value, gets connect_type 1, and alias_name
            // starts as a copy of native_name. from_field, from_sheet, target_mode and timing_type
            // stay null.
            migrationBuilder.Sql("update dbo.tb_sys_template_connect set connect_type = 1,alias_name = native_name");

            // alias_name is filled from procedure_name two steps later; input_param is not written
            // until the '{}' default near the end of Up.
            migrationBuilder.AddColumn<string>(name: "alias_name", schema: "dbo", table: "tb_sys_stored_procedure", type: "nvarchar(64)", maxLength: 64, nullable: true);

            migrationBuilder.AddColumn<string>(name: "input_param", schema: "dbo", table: "tb_sys_stored_procedure", type: "nvarchar(4000)", maxLength: 4000, nullable: true);

            // Each stored procedure row starts with its alias equal to its procedure name.
            migrationBuilder.Sql("update dbo.tb_sys_stored_procedure set alias_name = procedure_name");

            // apply_timing becomes a bit set that stands for the five boolean flag columns read
            // below.
            migrationBuilder.AddColumn<int>(name: "apply_timing", schema: "dbo", table: "tb_sys_query_formula", type: "int", nullable: true);

            // Starting from 0 is needed because a NULL OR'd with a bit stays NULL. The
            // OR-assignments below then add one bit per true flag. For example, a row with
            // is_after_created = 1 and is_before_saving = 1 gets 0 | 1 | 4 = 5, and one with
            // is_auto = 1 and is_manual = 1 gets 128 | 256 = 384.
            migrationBuilder.Sql("update dbo.tb_sys_query_formula set apply_timing = 0");
            migrationBuilder.Sql("update dbo.tb_sys_query_formula set apply_timing |= 1 where is_after_created = 1");
            migrationBuilder.Sql("update dbo.tb_sys_query_formula set apply_timing |= 2 where is_before_modify = 1");
            migrationBuilder.Sql("update dbo.tb_sys_query_formula set apply_timing |= 4 where is_before_saving = 1");
            // These steps set no bit from 8 through 64, so those values stay clear on every row.
            migrationBuilder.Sql("update dbo.tb_sys_query_formula set apply_timing |= 128 where is_auto = 1");
            migrationBuilder.Sql("update dbo.tb_sys_query_formula set apply_timing |= 256 where is_manual = 1");

            // The XML batch below fills this column, and the '{}' default near the end of Up
            // covers rows it leaves null.
            migrationBuilder.AddColumn<string>(name: "input_param", schema: "dbo", table: "tb_sys_query_formula", type: "nvarchar(4000)", maxLength: 4000, nullable: true);

            // Both tb_sys_message columns stay null for existing rows, since no step in Up writes
            // them.
            migrationBuilder.AddColumn<int>(name: "information_id", schema: "dbo", table: "tb_sys_message", type: "int", nullable: true);
            
            migrationBuilder.AddColumn<int>(name: "target_mode", schema: "dbo", table: "tb_sys_message", type: "int", nullable: true);

            
            // 动作表
            migrationBuilder.CreateTable(
                name: "tb_sys_template_action",
                schema: "dbo",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    owner_id = table.Column<int>(type: "int", nullable: false),
                    is_active = table.Column<bool>(type: "bit", nullable: false),
                    is_reserve = table.Column<bool>(type: "bit", nullable: false),
                    native_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    alias_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    apply_timing = table.Column<int>(type: "int", nullable: false),
                    seq = table.Column<int>(type: "int", nullable: false),
                },
                constraints: table => { table.PrimaryKey("PK_tb_sys_template_action", x => x.id); });

            // 超链动作表
            migrationBuilder.CreateTable(
                name: "tb_sys_template_hyperlink",
                schema: "dbo",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    owner_id = table.Column<int>(type: "int", nullable: false),
                    is_active = table.Column<bool>(type: "bit", nullable: false),
                    native_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    alias_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    from_sheet = table.Column<int>(type: "int", nullable: true),
                    to_sheet = table.Column<int>(type: "int", nullable: true),
                    from_cell = table.Column<string>(type: "nvarchar(2000)", nullable: true),
                    timing_type = table.Column<int>(type: "int", nullable: true),
                    to_template = table.Column<int>(type: "int", nullable: false),
                    target_mode = table.Column<int>(type: "int", nullable: false),
                },
                constraints: table => { table.PrimaryKey("PK_tb_sys_template_hyperlink", x => x.id); });

            // 超链动作之间的执行级联关系
            migrationBuilder.CreateTable(
                name: "tb_sys_template_hyperlink_node",
                schema: "dbo",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    from_activity = table.Column<int>(type: "int", nullable: false),
                    is_success = table.Column<int>(type: "int", nullable: false),
                    to_activity = table.Column<int>(type: "int", nullable: false),
                    to_alias = table.Column<int>(type: "int", nullable: false),
                },
                constraints: table => { table.PrimaryKey("PK_tb_sys_template_hyperlink_node", x => x.id); });

            // As with the other new tables, id is a plain int primary key with no identity
            // setting, so inserts must supply it. No foreign keys or indexes are declared.
            migrationBuilder.CreateTable(
                name: "tb_sys_template_link_relation",
                schema: "dbo",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    owner_id = table.Column<int>(type: "int", nullable: false),
                    from_template = table.Column<int>(type: "int", nullable: false),
                    to_template = table.Column<int>(type: "int", nullable: false),
                },
                constraints: table => { table.PrimaryKey("PK_tb_sys_template_link_relation", x => x.id); });

            // pre_action_id is the only nullable link here, so a node can have no predecessor. The
            // table declares no foreign key to tb_sys_template_action.
            migrationBuilder.CreateTable(
                name: "tb_sys_template_action_node",
                schema: "dbo",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    owner_id = table.Column<int>(type: "int", nullable: false),
                    action_id = table.Column<int>(type: "int", nullable: false),
                    pre_action_id = table.Column<int>(type: "int", nullable: true),
                    native_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    expression = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    raw_expression = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    alias_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    seq = table.Column<int>(type: "int", nullable: false),
                },
                constraints: table => { table.PrimaryKey("PK_tb_sys_template_action_node", x => x.id); });

            // Each template row whose is_deleted is not 1 gets one active, reserved action whose
            // id and owner_id both equal the template id, so no supplied id is repeated. The same
            // fixed label fills native_name and alias_name, with apply_timing 5 and seq 0. Rows
            // with a null is_deleted are skipped too, because NULL != 1 is not true.
            migrationBuilder.Sql(
@"
INSERT INTO tb_sys_template_action(id, owner_id, is_active, is_reserve, native_name, alias_name, apply_timing, seq)
SELECT id, id AS [owner_id], 1 AS [is_active], 1 AS [is_reserve], '查询' AS [native_name], '查询' AS [alias_name], 5 AS [apply_timing], 0 as [seq]
FROM tb_sys_template where is_deleted != 1
");

            // 导数据使用一个临时表
            migrationBuilder.Sql(
@"
IF OBJECT_ID('tb_sys_query_formula_xml', 'U') is not null drop table tb_sys_query_formula_xml;
SELECT id, CAST(SUBSTRING(sql_spec, CHARINDEX('<SqlSpec>', sql_spec), 2147483647) as xml) as sql_xml into tb_sys_query_formula_xml from tb_sys_query_formula where sql_spec is not null;

IF OBJECT_ID('tb_sys_query_formula_xml_table', 'U') is not null DROP TABLE tb_sys_query_formula_xml_table;
SELECT id, sql_xml.query('/SqlSpec/Params[1]') AS table_xml INTO tb_sys_query_formula_xml_table FROM tb_sys_query_formula_xml;

INSERT INTO tb_sys_query_formula_xml_table(id,table_xml)
SELECT id,T.Tab.query('.') AS table_xml FROM tb_sys_query_formula_xml CROSS APPLY sql_xml.nodes('/SqlSpec/Tabs/t') AS T(Tab);

IF OBJECT_ID('tb_sys_query_formula_xml_field', 'U') is not null DROP TABLE tb_sys_query_formula_xml_field;
SELECT id, table_xml.value('/Params[1]/@tid', 'integer') AS tid, CAST(table_xml.query('for $f in /Params/p return data($f/@fid)') AS VARCHAR(4000)) AS fid 
INTO tb_sys_query_formula_xml_field FROM tb_sys_query_formula_xml_table where table_xml.exist('/Params') = 1;

INSERT INTO tb_sys_query_formula_xml_field(id, tid,fid)
SELECT id, table_xml.value('/t[1]/@tid', 'integer') AS tid, CAST(table_xml.query('for $f in /t/f return data($f/@fid)') AS VARCHAR(4000)) AS fid 
FROM tb_sys_query_formula_xml_table where table_xml.exist('/t') = 1;

IF OBJECT_ID('tb_sys_query_formula_json_field', 'U') is not null DROP TABLE tb_sys_query_formula_json_field;
SELECT id, CONCAT('""',tid,'""',':[',REPLACE(fid,' ', ','),']') AS pair 
INTO tb_sys_query_formula_json_field FROM tb_sys_query_formula_xml_field WHERE tid is not null and  fid is not null ORDER BY id;

IF OBJECT_ID('tb_sys_query_formula_json_group', 'U') is not null DROP TABLE tb_sys_query_formula_json_group;
SELECT id, [para]=STUFF((SELECT ',' + [pair] FROM tb_sys_query_formula_json_field t WHERE id = tb.id FOR XML PATH('')), 1, 1, '')
INTO tb_sys_query_formula_json_group FROM tb_sys_query_formula_json_field tb GROUP BY id;

update d set d.input_param = CONCAT('{', s.para , '}')
from tb_sys_query_formula AS d join tb_sys_query_formula_json_group as s
on d.id = s.id
where s.para is not null;
"
);
            // Same pipeline as the query formula batch above, but it reads only /SqlSpec/Tabs/t
            // elements, with no Params step. The text of sql_spec from '<SqlSpec>' to its end,
            // with the maximum int as the SUBSTRING length, is cast to xml, and a row that is not
            // well-formed XML makes the cast fail and stops the batch. Each t element yields its
            // tid and a space-separated fid list, which becomes a pair. For example, tid 7 with
            // fids 1 and 3 gives "7":[1,3]. FOR XML PATH('') joins one id's pairs with commas and
            // STUFF drops the leading comma, so input_param becomes {"7":[1,3],"9":[2]}. An
            // element without a tid or fid list is filtered out.
            migrationBuilder.Sql(
@"
IF OBJECT_ID('tb_sys_update_formula_xml', 'U') is not null drop table tb_sys_update_formula_xml;
SELECT id, CAST(SUBSTRING(sql_spec, CHARINDEX('<SqlSpec>', sql_spec), 2147483647) as xml) as sql_xml into tb_sys_update_formula_xml from tb_sys_update_formula where sql_spec is not null;

IF OBJECT_ID('tb_sys_update_formula_xml_table', 'U') IS NOT NULL DROP TABLE tb_sys_update_formula_xml_table;
SELECT id,T.Tab.query('.') AS table_xml INTO tb_sys_update_formula_xml_table FROM tb_sys_update_formula_xml CROSS APPLY sql_xml.nodes('/SqlSpec/Tabs/t') as T(Tab);

IF OBJECT_ID('tb_sys_update_formula_xml_field', 'U') is not null DROP TABLE tb_sys_update_formula_xml_field;
SELECT id, table_xml.value('/t[1]/@tid', 'integer') AS tid, CAST(table_xml.query('for $f in /t/f return data($f/@fid)') AS VARCHAR(4000)) AS fid 
INTO tb_sys_update_formula_xml_field FROM tb_sys_update_formula_xml_table where table_xml.exist('/t') = 1;

IF OBJECT_ID('tb_sys_update_formula_json_field', 'U') is not null DROP TABLE tb_sys_update_formula_json_field;
SELECT id, CONCAT('""',tid,'""',':[',REPLACE(fid,' ', ','),']') AS pair 
INTO tb_sys_update_formula_json_field FROM tb_sys_update_formula_xml_field WHERE tid is not null and fid is not null ORDER BY id;

IF OBJECT_ID('tb_sys_update_formula_json_group', 'U') is not null DROP TABLE tb_sys_update_formula_json_group;
SELECT id, [para]=STUFF((SELECT ',' + [pair] FROM tb_sys_update_formula_json_field t WHERE id = tb.id FOR XML PATH('')), 1, 1, '')
INTO tb_sys_update_formula_json_group FROM tb_sys_update_formula_json_field tb GROUP BY id;

update d set d.input_param = CONCAT('{', s.para , '}')
from tb_sys_update_formula AS d join tb_sys_update_formula_json_group as s
on d.id = s.id
where s.para is not null;
"
);

            // Removes every scratch table that both parse batches created, now that input_param
            // holds their result. Each drop is guarded by OBJECT_ID, so the batch succeeds even if
            // a table was never made.
            migrationBuilder.Sql(
@"
IF OBJECT_ID('tb_sys_query_formula_xml', 'U') is not null DROP table tb_sys_query_formula_xml;
if OBJECT_ID('tb_sys_query_formula_xml_table', 'U') is not null DROP TABLE tb_sys_query_formula_xml_table;
IF OBJECT_ID('tb_sys_query_formula_xml_field', 'U') is not null DROP TABLE tb_sys_query_formula_xml_field;
IF OBJECT_ID('tb_sys_query_formula_json_field', 'U') is not null DROP TABLE tb_sys_query_formula_json_field;
IF OBJECT_ID('tb_sys_query_formula_json_group', 'U') is not null DROP TABLE tb_sys_query_formula_json_group;

IF OBJECT_ID('tb_sys_update_formula_xml', 'U') is not null DROP table tb_sys_update_formula_xml;
IF OBJECT_ID('tb_sys_update_formula_xml_table', 'U') is not null DROP TABLE tb_sys_update_formula_xml_table;
IF OBJECT_ID('tb_sys_update_formula_xml_field', 'U') is not null DROP TABLE tb_sys_update_formula_xml_field;
IF OBJECT_ID('tb_sys_update_formula_json_field', 'U') is not null DROP TABLE tb_sys_update_formula_json_field;
IF OBJECT_ID('tb_sys_update_formula_json_group', 'U') is not null DROP TABLE tb_sys_update_formula_json_group;
");

            // A query formula with no sql_spec, or with no usable tid and fid pairs, still has
            // null here and gets an empty JSON object. After this step, no row in this table has a
            // null input_param.
            migrationBuilder.Sql("update dbo.tb_sys_query_formula set input_param='{}' where input_param is null");

            // The same default applies to update formulas the parse did not reach.
            migrationBuilder.Sql("update dbo.tb_sys_update_formula set input_param='{}' where input_param is null");

            // No step in Up gives stored procedures an input_param, so every existing row gets
            // '{}' here.
            migrationBuilder.Sql("update dbo.tb_sys_stored_procedure set input_param='{}' where input_param is null");

            // This table is dropped only when it exists, so the step is a no-op on databases
            // without it.
            migrationBuilder.Sql("IF OBJECT_ID('tb_sys_sequence_backup', 'U') is not null DROP table tb_sys_sequence_backup");

            // Seeds three id sequences at the current highest id of their source tables, or at 100
            // when a table is empty. The IF NOT EXISTS checks keep any row that already exists, so
            // a rerun never resets a counter. update_version starts at the smallest int value. This
            // batch runs inside the migration transaction with the other steps.
            migrationBuilder.Sql(
@"
DECLARE @vid INT = 100;
DECLARE @tid INT = 100;
DECLARE @fid INT = 100;

IF EXISTS(SELECT * FROM tb_sys_template)
SELECT @vid = MAX(id) FROM tb_sys_template;

IF EXISTS(SELECT * FROM tb_sys_template_table)
SELECT @tid = MAX(id) FROM tb_sys_template_table;

IF EXISTS(SELECT * FROM tb_sys_template_field)
SELECT @fid = MAX(id) FROM tb_sys_template_field;

IF NOT EXISTS(SELECT * FROM tb_sys_sequence WHERE id = 3000)
INSERT INTO tb_sys_sequence(id,seq,update_time, update_version)
VALUES(3000, @vid, GETUTCDATE(),-2147483648);

IF NOT EXISTS(SELECT * FROM tb_sys_sequence WHERE id = 3003)
INSERT INTO tb_sys_sequence(id,seq,update_time, update_version)
VALUES(3003, @tid, GETUTCDATE(),-2147483648);

IF NOT EXISTS(SELECT * FROM tb_sys_sequence WHERE id = 3004)
INSERT INTO tb_sys_sequence(id,seq,update_time, update_version)
VALUES(3004, @fid, GETUTCDATE(),-2147483648);
"
            );

            // Both helper calls receive the same migrationBuilder, so the operations they add run
            // after the sequence seeding, as the last steps of Up.
            DataOperations.CreateViewOfUser_SqlServer(migrationBuilder);

            DataOperations.CreateViewOfDepartment_SqlServer(migrationBuilder);
        }
    }
}
