/*
 * EF Core migration for PostgreSQL that moves history filter expressions out of
 * tb_sys_template_permission into tb_sys_command rows and links each permission to its command
 * through a new view_filter_id column. Both new int columns are added as nullable, backfilled with
 * 0 and only then made NOT NULL. Commands are inserted before linking, and the old filter columns
 * are dropped last.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Migrations
{
    [DbContextAttribute(typeof(PostgreDbContext))]
    [MigrationAttribute("20210108000000_Update321")]
    public partial class Update321 : Migration
    {
        /// <summary>
        /// The inserted commands take ids counting up from the current seq of tb_sys_sequence row
        /// 10. For example, with seq 100 and three distinct (owner, filter, raw filter) rows, the
        /// ids are 101, 102 and 103. The sequence then becomes the table's max id, or 100 if that
        /// is lower.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // update tb_sys_template_permission add view_filter_id
            migrationBuilder.AddColumn<int>(
                name: "view_filter_id",
                table: "tb_sys_template_permission",
                type: "int",
                nullable: true);
            // Existing rows get 0 first, because SET NOT NULL fails while any row holds null.
            migrationBuilder.Sql("UPDATE tb_sys_template_permission SET view_filter_id = 0;");
            migrationBuilder.Sql("ALTER TABLE tb_sys_template_permission ALTER COLUMN view_filter_id SET NOT NULL;");

            // update tb_sys_command add template_id
            migrationBuilder.AddColumn<int>(
                name: "template_id",
                table: "tb_sys_command",
                type: "int",
                nullable: true);
            // Same backfill as above, so tb_sys_command accepts NOT NULL.
            migrationBuilder.Sql("UPDATE tb_sys_command SET template_id = 0;");
            migrationBuilder.Sql("ALTER TABLE tb_sys_command ALTER COLUMN template_id SET NOT NULL;");

            // move command to commmad table
            migrationBuilder.Sql(@"do $$
declare
v_created timestamp without time zone = now();
v_num int = 100;
v_sid int = 10;
BEGIN
    SELECT seq INTO v_num FROM tb_sys_sequence WHERE id = v_sid;
    -- transfer fitler expression to command
    INSERT INTO tb_sys_command(id,owner_id,base_type,filter,raw_filter,ast_filter,ast_command,create_user,create_date,ref_field,template_id)
    SELECT 
    v_num + ROW_NUMBER() OVER(ORDER BY s.owner_id) AS id,
    s.owner_id,
    3 AS base_type,
    s.history_filter AS filter,
    s.raw_history_filter AS raw_filter,
    null AS ast_filter,
    null AS ast_command,
    2 AS create_user,
    v_created AS create_date,
    '0,0' AS ref_field,
    0 AS template_id
    FROM (SELECT DISTINCT owner_id, history_filter, raw_history_filter FROM tb_sys_template_permission WHERE view_type = 5 AND history_filter != '') s;
    -- update sequence
    SELECT max(id) INTO v_num FROM tb_sys_command;
    UPDATE tb_sys_sequence SET seq = CASE WHEN v_num > 100 THEN v_num ELSE 100 END WHERE id = v_sid;
END $$;");

            // This matches a view_type 5 permission to a base_type 3 command by owner and filter
            // text. Permissions with an empty history_filter get no command and keep 0.
            migrationBuilder.Sql(@"UPDATE tb_sys_template_permission d
SET view_filter_id = s.id
FROM tb_sys_command s
WHERE d.owner_id = s.owner_id AND d.view_type = 5 AND s.base_type = 3 AND d.history_filter = s.filter;");

            // update tb_sys_template_permission add indexes
            migrationBuilder.CreateIndex(
                name: "IDX_tb_sys_template_permission_owner_id",
                table: "tb_sys_template_permission",
                column: "owner_id");

            // drop columns
            migrationBuilder.DropColumn(
                name: "history_filter",
                table: "tb_sys_template_permission");

            // Both drops must run after the link update above, which reads history_filter.
            migrationBuilder.DropColumn(
                name: "raw_history_filter",
                table: "tb_sys_template_permission");
        }
    }
}
