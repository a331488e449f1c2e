using Zennemex.Renvevio.Core;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20191130071658_Update231")]
    public partial class Update231 : Migration
    {
        /// <summary>
        /// Parameterless so Entity Framework Core can create this migration by reflection.
        /// </summary>
        public Update231()
        {
        }
    }
}
