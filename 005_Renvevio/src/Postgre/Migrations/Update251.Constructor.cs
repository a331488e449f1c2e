/*
 * Gives an EF Core migration bound to PostgreDbContext its public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20200820062622_Update251")]
    public partial class Update251 : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Empty body; EF Core instantiates migrations through this parameterless constructor.
        /// </summary>
        public Update251()
        {

        }
    }
}
