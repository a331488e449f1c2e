/*
 * Attributes bind the Update300 migration to PostgreDbContext under its timestamped id, which EF
 * Core uses for discovery and ordering.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.Postgre;

namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    [Migration("20201114023655_Update300")]
    public partial class Update300 : Migration
    {
        /// <summary>
        /// Empty parameterless constructor, through which EF Core creates the migration.
        /// </summary>
        public Update300()
        {
        }
    }
}
