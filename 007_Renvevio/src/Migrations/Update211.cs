/*
 * Registers an Entity Framework Core migration for the SQL Server context; its timestamped id
 * orders it among migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20190924024030_Update211")]
    public partial class Update211 : Migration
    {
        /// <summary>
        /// The migrations tooling creates migrations through a parameterless constructor; this one
        /// does nothing else.
        /// </summary>
        public Update211()
        {
        }
    }
}
