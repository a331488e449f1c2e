/*
 * Entity Framework Core migration, bound to SqlServerDbContext, that adds a nullable string
 * IPAddress column to the UrlShortners table when applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20191107090739_Update230")]
    public partial class Update230 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows take null and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "IPAddress",
                table: "UrlShortners",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
