namespace Renvevio.Postgre.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(PostgreDbContext))]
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
            
            migrationBuilder.Sql(@"UPDATE tb_sys_sequence 
SET seq = (SELECT MAX(id) FROM tb_sys_role_org)
WHERE id = 1004 AND EXISTS(SELECT * FROM tb_sys_role_org);");

            migrationBuilder.Sql(@"CREATE TEMPORARY TABLE tmp_flow(""id"" int, ""seq"" int);
INSERT INTO tmp_flow(""id"", ""seq"")
SELECT ""id"",
ROW_NUMBER() OVER(PARTITION BY owner_id ORDER BY seq, id) - 1 AS ""seq""
FROM tb_sys_workflow;

UPDATE tb_sys_workflow SET seq = s.seq
FROM tmp_flow s
WHERE tb_sys_workflow.id = s.id;

DROP TABLE tmp_flow;");
            
            migrationBuilder.Sql(@"CREATE TEMPORARY TABLE tmp_strategy(""id"" int, ""seq"" int);
INSERT INTO tmp_strategy(""id"", ""seq"")
SELECT ""id"",
ROW_NUMBER() OVER(PARTITION BY owner_id ORDER BY seq, id) - 1 AS ""seq""
FROM tb_sys_strategy;

UPDATE tb_sys_strategy SET seq = s.seq
FROM tmp_strategy s
WHERE tb_sys_strategy.id = s.id;

DROP TABLE tmp_strategy;");

            migrationBuilder.Sql(@"CREATE TEMPORARY TABLE tmp_id(""id"" int);
INSERT INTO tmp_id(""id"")
SELECT ""id"" FROM tb_sys_update_formula WHERE formula_type = 3
EXCEPT
SELECT target_id AS ""id"" FROM tb_sys_cronjob_node WHERE ""type"" = 0;

DELETE FROM tb_sys_update_formula WHERE id IN (SELECT ""id"" FROM tmp_id);
DELETE FROM tb_sys_update_formula_field WHERE owner_id IN (SELECT ""id"" FROM tmp_id);
DELETE FROM tb_sys_update_formula_source WHERE owner_id IN (SELECT ""id"" FROM tmp_id);
DELETE FROM tb_sys_update_formula_relation WHERE owner_id IN (SELECT ""id"" FROM tmp_id);

DROP TABLE tmp_id;");
        }
    }
}
