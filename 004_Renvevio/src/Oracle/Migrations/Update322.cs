/*
 * Upgrades the Oracle schema and data in one Up step: it adds a nullable text column, resyncs one
 * sequence row, renumbers ordering columns and prunes formula records with their child rows. The
 * steps run in the order they are added, and the formula cleanup uses a temporary id table created
 * before its deletes and dropped after them.
 */
using System.Linq;
using Zennemex.Renvevio;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.Oracle.Migrations;

namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]
    [Migration("20210129000000_Update322")]
    public partial class Update322 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                "edit_info",
                "tb_sys_template_field",
                "varchar(64)",
                nullable: true,
                maxLength: 64);

            // Sets the counter in sequence row 1004 to the current highest tb_sys_role_org id.
            migrationBuilder.Sql(@"UPDATE ""tb_sys_sequence"" SET ""seq"" = (SELECT MAX(""id"") FROM ""tb_sys_role_org"") WHERE ""id"" = 1004");
        
            // Renumbers seq within each owner_id to zero-based positions in old seq order, id
            // breaking ties; ids 7, 3, 2 with seq 5, 5, 9 become 3→0, 7→1, 2→2.
            migrationBuilder.Sql(@"UPDATE ""tb_sys_workflow"" SET ""seq"" = 
(SELECT ""s"".""seq"" FROM (SELECT ""id"", ROW_NUMBER() OVER(PARTITION BY ""owner_id"" ORDER BY ""seq"",""id"")-1 AS ""seq"" FROM ""tb_sys_workflow"") ""s"" 
WHERE ""tb_sys_workflow"".""id"" = ""s"".""id"");");

            migrationBuilder.Sql(@"UPDATE ""tb_sys_strategy"" SET ""seq"" = 
(SELECT ""s"".""seq"" FROM (SELECT ""id"", ROW_NUMBER() OVER(PARTITION BY ""owner_id"" ORDER BY ""seq"",""id"")-1 AS ""seq"" FROM ""tb_sys_strategy"") ""s"" 
WHERE ""tb_sys_strategy"".""id"" = ""s"".""id"");");

            // Ids are saved first so the child deletes below can still match them after the parent
            // rows are gone.
            migrationBuilder.Sql(@"CREATE TABLE tmp_id AS SELECT ""id"" FROM ""tb_sys_update_formula"" WHERE ""write_type"" = 3 AND ""id"" NOT IN (select ""id"" from ""tb_sys_cronjob"" where ""type"" = 0)");
            migrationBuilder.Sql(@"DELETE FROM ""tb_sys_update_formula"" WHERE  ""id"" IN (SELECT ""id"" FROM tmp_id)");
            migrationBuilder.Sql(@"DELETE FROM ""tb_sys_update_formula_field"" WHERE ""owner_id"" IN (SELECT ""id"" FROM tmp_id)");
            migrationBuilder.Sql(@"DELETE FROM ""tb_sys_update_formula_source"" WHERE ""owner_id"" IN (SELECT ""id"" FROM tmp_id)");
            migrationBuilder.Sql(@"DELETE FROM ""tb_sys_update_formula_relation"" WHERE ""owner_id"" IN (SELECT ""id"" FROM tmp_id)");

            migrationBuilder.Sql(@"DROP TABLE tmp_id");
        }
    }
}
