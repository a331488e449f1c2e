/*
 * Adds a nullable edit_info column to template fields, then runs raw SQL in order: raising
 * sequence 1004 to the top role-org id, renumbering workflow and strategy seq per owner, removing
 * orphaned type-3 update formulas with their children, and renaming one function.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20210129000000_Update322")]
    public partial class Update322 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "edit_info",
                table: "tb_sys_template_field",
                type: "nvarchar(64)",
                maxLength: 64,
                nullable: true);

            // Seq only grows; if tb_sys_role_org is empty, MAX gives NULL, the comparison is
            // unknown and nothing updates.
            migrationBuilder.Sql(@"DECLARE @maxid INT = 100;
SELECT @maxid = MAX(id) FROM tb_sys_role_org;
UPDATE tb_sys_sequence SET seq = @maxid WHERE id = 1004 AND @maxid > seq;", suppressTransaction: false);

            // Renumbers each owner's rows from zero with ties broken by id, e.g. seqs 5, 5, 9
            // become 0, 1, 2.
            migrationBuilder.Sql(@"SELECT [id], 
ROW_NUMBER() OVER (PARTITION BY owner_id ORDER BY seq,id)-1 AS [seq] 
INTO #tmp_flow
FROM tb_sys_workflow;

UPDATE tb_sys_workflow SET seq = s.seq
FROM #tmp_flow s
WHERE tb_sys_workflow.id = s.id;

DROP TABLE #tmp_flow;", suppressTransaction: false);

            migrationBuilder.Sql(@"SELECT [id], 
ROW_NUMBER() OVER (PARTITION BY owner_id ORDER BY seq,id)-1 AS [seq] 
INTO #tmp_strategy
FROM tb_sys_strategy;

UPDATE tb_sys_strategy SET seq = s.seq
FROM #tmp_strategy s
WHERE tb_sys_strategy.id = s.id;

DROP TABLE #tmp_strategy;", suppressTransaction: false);

            // EXCEPT keeps formulas no type-0 cron node targets; the temp table still holds their
            // ids for the child deletes after the parents are gone.
            migrationBuilder.Sql(
    @"SELECT [id] INTO #tmp_id FROM tb_sys_update_formula WHERE formula_type = 3
EXCEPT
SELECT target_id AS [id] FROM tb_sys_cronjob_node WHERE [type] = 0;

DELETE FROM tb_sys_update_formula WHERE id IN (SELECT id FROM #tmp_id);
DELETE FROM tb_sys_update_formula_field WHERE owner_id IN (SELECT id FROM #tmp_id);
DELETE FROM tb_sys_update_formula_source WHERE owner_id IN (SELECT id FROM #tmp_id);
DELETE FROM tb_sys_update_formula_relation WHERE owner_id IN (SELECT id FROM #tmp_id);

DROP TABLE #tmp_id;
"
            , suppressTransaction: false);

            // The prefix LIKE rewrites every variant of this name.
            migrationBuilder.Sql(@"UPDATE tb_sys_fun SET native_name = N'字符转日期型(datetime,[字符串],[格式])' WHERE native_name LIKE N'字符转日期型(%';", suppressTransaction: false);
        }
    }
}
