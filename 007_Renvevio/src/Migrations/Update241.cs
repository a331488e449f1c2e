namespace Renvevio.Migrations {
    using Microsoft.EntityFrameworkCore.Migrations;

    public partial class Update241 : Migration {
        /// <summary>
        /// The operations of this step are not in the sources, so it refuses to run rather than
        /// record itself as applied without changing the schema.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            throw new System.NotSupportedException("The operations of migration Update241 are not available.");
        }

    }
}
