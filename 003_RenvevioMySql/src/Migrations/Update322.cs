/*
 * Migrates the MySQL schema and data: it adds a nullable edit_info column and seeds sequence row
 * 1004 from the role-org ids. It then renumbers seq within each owner for workflows and
 * strategies. Last, it deletes type-3 update formulas that no type-0 cronjob node targets,
 * together with their child rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.MySql.Migrations
{
    [DbContext(typeof(MySqlDbContext))]
    [Migration("20210129000000_Update322")]
    public partial class Update322 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "edit_info",
                table: "tb_sys_template_field",
                type: "varchar(64)",
                maxLength: 64,
                nullable: true);
            
            // The insert only happens when row 1004 is absent, so running the migration again adds
            // no duplicate row.
            migrationBuilder.Sql(@"INSERT tb_sys_sequence(id, seq, update_time, update_version) 
SELECT 1004 AS id, 100 AS seq, now() AS update_time, -2147483638 AS update_version
WHERE NOT EXISTS(SELECT * FROM tb_sys_sequence WHERE id = 1004);", false);
            
            // When tb_sys_role_org is empty the update is skipped, so seq stays at the seeded 100.
            migrationBuilder.Sql(@"UPDATE tb_sys_sequence 
SET seq = (select MAX(id) FROM tb_sys_role_org)
WHERE id = 1004 AND EXISTS(SELECT * FROM tb_sys_role_org);", false);

            // The variables are reset first so leftover session values cannot skew the count. Rows
            // are walked by owner_id, seq, id, and seq restarts at 0 when the owner changes, so an
            // owner's three rows get 0, 1, 2.
            migrationBuilder.Sql(@"set @poid = 0;
set @pseq = 0;

UPDATE tb_sys_workflow d JOIN (SELECT `id`, @pseq:= (CASE WHEN @poid = owner_id THEN @pseq + 1 ELSE 0 END) AS `seq`, @poid:=owner_id
FROM tb_sys_workflow ORDER BY owner_id,seq,id) s ON d.id = s.id
SET d.seq = s.seq;", false);

            migrationBuilder.Sql(@"set @poid = 0;
set @pseq = 0;

UPDATE tb_sys_strategy d JOIN (SELECT `id`, @pseq:= (CASE WHEN @poid = owner_id THEN @pseq + 1 ELSE 0 END) AS `seq`, @poid:=owner_id
FROM tb_sys_strategy ORDER BY owner_id,seq,id) s ON d.id = s.id
SET d.seq = s.seq;", false);
            
            // The ids are saved in a temporary table first so the child-table deletes can still
            // match them after the parent rows are gone.
            migrationBuilder.Sql(@"CREATE TEMPORARY TABLE tmp_id(`id` INT);
INSERT INTO tmp_id(`id`)
SELECT `id` FROM tb_sys_update_formula WHERE formula_type = 3
AND id NOT IN (SELECT target_id AS `id` FROM tb_sys_cronjob_node WHERE `type` = 0);

DELETE FROM tb_sys_update_formula WHERE id IN (SELECT `id` FROM tmp_id);
DELETE FROM tb_sys_update_formula_field WHERE owner_id IN (SELECT `id` FROM tmp_id);
DELETE FROM tb_sys_update_formula_source WHERE owner_id IN (SELECT `id` FROM tmp_id);
DELETE FROM tb_sys_update_formula_relation WHERE owner_id IN (SELECT `id` FROM tmp_id);

DROP TABLE tmp_id;", false);
        }
    }
}
