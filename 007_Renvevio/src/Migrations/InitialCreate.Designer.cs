using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    [DbContext(typeof(Renvevio.SqlServer.SqlServerDbContext))]
    [Migration("20190121071229_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// The operations of this step are not in the sources, so it refuses to run rather than
        /// record itself as applied without changing the schema.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            throw new System.NotSupportedException("The operations of migration InitialCreate are not available.");
        }
    }
}
