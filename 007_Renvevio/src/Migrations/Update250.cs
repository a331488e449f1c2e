using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    [DbContext(typeof(Renvevio.SqlServer.SqlServerDbContext))]
    [Migration("20200721090753_Update250")]
    public partial class Update250 : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// The operations of this step are not in the sources, so it refuses to run rather than
        /// record itself as applied without changing the schema.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            throw new System.NotSupportedException("The operations of migration Update250 are not available.");
        }

        
    }
}
