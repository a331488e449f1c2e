using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    public partial class Update222 : Migration
    {
        /// <summary>
        /// The operations of this step are not in the sources, so it refuses to run rather than
        /// record itself as applied without changing the schema.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            throw new System.NotSupportedException("The operations of migration Update222 are not available.");
        }


    }
}
