using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20190824030931_Update202")]
    public partial class Update202 : Migration
    {
        /// <summary>
        /// The operations of this step are not in the sources, so it refuses to run rather than
        /// record itself as applied without changing the schema.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            throw new System.NotSupportedException("The operations of migration Update202 are not available.");
        }

        /// <summary>
        /// EF Core creates migrations through a public parameterless constructor.
        /// </summary>
        public Update202() { }
    }
}
