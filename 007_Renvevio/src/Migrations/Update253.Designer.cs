using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    public partial class Update253 : Migration 
    {
        /// <summary>
        /// The SQL Server form of the 2.5.3 step of the PostgreSQL part: the is_cache flag of field
        /// specifications. Without its Migration attribute, which is not in the sources, EF Core
        /// does not list this step.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Added nullable because existing rows get no value yet.
            migrationBuilder.AddColumn<bool>(
                name: "is_cache",
                table: "tb_sys_template_field_spec",
                type: "bit",
                nullable: true);
            migrationBuilder.Sql(@"UPDATE [tb_sys_template_field_spec] SET [is_cache] = 0;");
            // Only after the UPDATE: NOT NULL fails while any row still holds null.
            migrationBuilder.Sql(@"ALTER TABLE [tb_sys_template_field_spec] ALTER COLUMN [is_cache] BIT NOT NULL;");
        }

    }
}
