/*
 * Registers a timestamped Entity Framework Core migration that is tied to MySqlDbContext.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using MySqlConnector;

namespace Renvevio.MySql.Migrations
{
    [DbContext(typeof(MySqlDbContext))]
    [Migration("20200117074259_Update236")]
    public partial class Update236 : Migration
    {
        /// <summary>
        /// The public parameterless constructor lets EF Core create this migration when it applies
        /// migrations.
        /// </summary>
        public Update236()
        {
        }
    }
}
