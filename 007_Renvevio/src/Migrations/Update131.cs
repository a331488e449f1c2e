using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20190619020204_Update131")]
    public partial class Update131 : Migration
    {
        /// <summary>
        /// The operations of this step are not in the sources, so it refuses to run rather than
        /// record itself as applied without changing the schema.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            throw new System.NotSupportedException("The operations of migration Update131 are not available.");
        }

    }
}
