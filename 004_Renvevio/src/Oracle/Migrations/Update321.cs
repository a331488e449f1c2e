/*
 * Moves each distinct history filter from view-type-5 template permissions into a new command row,
 * links each such permission to its command through a new view_filter_id column, and then drops
 * the old filter columns. The steps must run in this order, because the link update reads
 * history_filter, which is dropped last.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Renvevio.Oracle;

namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]
    [Migration("20210108000000_Update321")]
    public partial class Update321 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            // The column is added as nullable, filled with 0, and only then made NOT NULL, so
            // existing rows meet the constraint. tb_sys_command.template_id below follows the same
            // pattern.
            migrationBuilder.AddColumn<int>("view_filter_id", "tb_sys_template_permission", "int", nullable: true);            
            migrationBuilder.Sql(@"UPDATE ""tb_sys_template_permission"" SET ""view_filter_id"" = 0;");
            migrationBuilder.Sql(@"ALTER TABLE ""tb_sys_template_permission"" MODIFY ""view_filter_id""INT NOT NULL;");

            migrationBuilder.AddColumn<int>("template_id", "tb_sys_command", "int", nullable: true);            
            migrationBuilder.Sql(@"UPDATE ""tb_sys_command"" SET ""template_id"" = 0;");
            migrationBuilder.Sql(@"ALTER TABLE ""tb_sys_command"" MODIFY ""template_id"" INT NOT NULL;");

// New command ids continue from the "seq" value stored under sequence row 10. For example, with
// seq 250 and three distinct owner/filter pairs, the ids are 251 to 253. Afterwards seq is set to
// the highest command id, and never below 100. The to_char calls turn the filter columns into
// plain strings so DISTINCT can compare them.
migrationBuilder.Sql(@"declare 
created DATE ;
num integer ;
sid integer;
begin
SELECT sysdate into created from dual;
SELECT 100 into num from dual;
SELECT 10 into sid from dual;
SELECT ""seq"" into num FROM ""tb_sys_sequence"" WHERE ""id"" = sid;

-- transfer fitler expression to command
INSERT INTO ""tb_sys_command""(""id"", ""owner_id"", ""base_type"", ""filter"", ""raw_filter"", ""ast_filter"", ""ast_command"", ""create_user"", ""create_date"", ""ref_field"", ""template_id"")
SELECT
num + ROW_NUMBER() OVER(ORDER BY s.""owner_id"") AS ""id"",
s.""owner_id"",
3 AS ""base_type"",
s.""history_filter"" AS ""filter"",
s.""raw_history_filter"" AS ""raw_filter"",
null AS ""ast_filter"",
null AS ""ast_command"",
2 AS ""create_user"",
created AS ""create_date"",
'0,0' AS ""ref_field"",
0 AS ""template_id""
FROM(SELECT DISTINCT ""owner_id"", to_char(""history_filter"") as ""history_filter"", to_char(""raw_history_filter"") as ""raw_history_filter""  FROM ""tb_sys_template_permission"" WHERE ""view_type"" = 5 AND ""history_filter"" is not null) s;

-- update sequence
SELECT max(""id"") into num  FROM ""tb_sys_command"";
UPDATE ""tb_sys_sequence"" SET ""seq"" = CASE WHEN num > 100 THEN num ELSE 100 END WHERE ""id"" = sid;
end;");

            // Each permission finds its command by matching owner, base_type 3 and the filter
            // text. Rows of other view types keep view_filter_id 0.
            migrationBuilder.Sql(@"UPDATE ""tb_sys_template_permission""
            SET ""view_filter_id"" = (select ""s"".""id""
            FROM ""tb_sys_command"" ""s""
            WHERE ""tb_sys_template_permission"".""owner_id"" = ""s"".""owner_id"" AND ""tb_sys_template_permission"".""view_type"" = 5 AND ""s"".""base_type"" = 3 and to_char(""tb_sys_template_permission"".""history_filter"") = to_char(""s"".""filter""))
            WHERE ""view_type"" = 5 AND ""history_filter"" is not null; ");

            migrationBuilder.CreateIndex(
                name: "IDX_tb_sys_template_permission_owner_id",
                table: "tb_sys_template_permission",
                column: "owner_id");

            // These drops must stay after the update above, which still reads history_filter.
            migrationBuilder.DropColumn(
                name: "history_filter",
                table: "tb_sys_template_permission");

            migrationBuilder.DropColumn(
                name: "raw_history_filter",
                table: "tb_sys_template_permission");

        }
    }
}
