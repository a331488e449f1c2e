/*
 * Moves history filters out of tb_sys_template_permission into tb_sys_command rows. Each distinct
 * owner, filter and raw filter with view_type 5 and a non-empty filter becomes a base_type 3
 * command. Each permission then gets that command's id in view_filter_id, and the old filter
 * columns are dropped. The steps must run in this order, because the linking step reads
 * history_filter before it is removed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    [DbContext(typeof(Renvevio.SqlServer.SqlServerDbContext))]
    [Migration("20210108000000_Update321")]
    public partial class Update321 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "view_filter_id",
                table: "tb_sys_template_permission",
                type: "int",
                nullable: true);

            // Rows that already exist get 0 here so that the NOT NULL change on the next line does
            // not fail on nulls.
            migrationBuilder.Sql(@"UPDATE [tb_sys_template_permission] SET [view_filter_id] = 0;");
            migrationBuilder.Sql(@"ALTER TABLE [tb_sys_template_permission] ALTER COLUMN [view_filter_id] INT NOT NULL;");

            migrationBuilder.AddColumn<int>(
                name: "template_id",
                table: "tb_sys_command",
                type: "int",
                nullable: true);

            migrationBuilder.Sql(@"UPDATE [tb_sys_command] SET [template_id] = 0;");
            migrationBuilder.Sql(@"ALTER TABLE [tb_sys_command] ALTER COLUMN [template_id] INT NOT NULL;");

            // New ids follow sequence 10, or follow 100 when that sequence row is missing. For
            // example, a seq of 250 and three distinct filters give ids 251 to 253. The sequence
            // is then set to the largest command id, with a floor of 100.
            migrationBuilder.Sql(@"DECLARE @created DATETIME = getdate();
DECLARE @num INT = 100;
DECLARE @sid INT = 10;

SELECT @num = seq FROM tb_sys_sequence WHERE id = @sid;
-- transfer fitler expression to command
INSERT INTO tb_sys_command([id],[owner_id],[base_type],[filter],[raw_filter],[ast_filter],[ast_command],[create_user],[create_date],[ref_field],[template_id])
SELECT 
@num + ROW_NUMBER() OVER(ORDER BY s.owner_id) AS [id],
s.[owner_id],
3 AS [base_type],
s.history_filter AS [filter],
s.raw_history_filter AS [raw_filter],
null AS [ast_filter],
null AS [ast_command],
2 AS [create_user],
@created AS [create_date],
'0,0' AS [ref_field],
0 AS [template_id]
FROM (SELECT DISTINCT owner_id, history_filter, raw_history_filter FROM tb_sys_template_permission WHERE view_type = 5 AND history_filter != '') s;
-- update sequence
SELECT @num = max(id) FROM tb_sys_command;
UPDATE tb_sys_sequence SET seq = CASE WHEN @num > 100 THEN @num ELSE 100 END WHERE id = @sid;");

            // Matches only on owner and filter text. Permissions with an empty filter keep
            // view_filter_id 0.
            migrationBuilder.Sql(@"UPDATE tb_sys_template_permission 
SET view_filter_id = s.id
FROM tb_sys_command s
WHERE tb_sys_template_permission.owner_id = s.owner_id 
AND tb_sys_template_permission.view_type = 5 
AND s.base_type = 3 
AND tb_sys_template_permission.history_filter = s.[filter];");

            migrationBuilder.CreateIndex(
                name: "IDX_tb_sys_template_permission_owner_id",
                table: "tb_sys_template_permission",
                column: "owner_id");

            migrationBuilder.DropColumn(
                name: "history_filter",
                table: "tb_sys_template_permission");

            migrationBuilder.DropColumn(
                name: "raw_history_filter",
                table: "tb_sys_template_permission");
        }
    }
}
