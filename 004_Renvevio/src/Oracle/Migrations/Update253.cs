/*
 * Entity Framework Core Oracle migration that adds a boolean is_cache column to
 * tb_sys_template_field_spec, stored as NUMBER(1,0).
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]    
    [Migration("20200909060836_Update253")]
    public partial class Update253 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column starts nullable so adding it succeeds on a table that already has rows.
            migrationBuilder.AddColumn<bool>(
                name: "is_cache",
                table: "tb_sys_template_field_spec",
                type: "NUMBER(1,0)",
                nullable: true);           
            // Every existing row gets 0 (false) first; the NOT NULL change below would fail while
            // any row held null.
            migrationBuilder.Sql("UPDATE tb_sys_template_field_spec SET is_cache = 0;"); 
            migrationBuilder.Sql("ALTER TABLE tb_sys_template_field_spec MODIFY is_cache not null;");  
        }
    }
}
