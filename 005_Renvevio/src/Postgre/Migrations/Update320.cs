namespace Renvevio.Postgre.Migrations
{
  using Microsoft.EntityFrameworkCore.Infrastructure;
  using Microsoft.EntityFrameworkCore.Migrations;

  [DbContext(typeof(PostgreDbContext))]
  [Migration("20201230000000_Update320")]
  public partial class Update320 : Migration
  {
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }
  }
}
