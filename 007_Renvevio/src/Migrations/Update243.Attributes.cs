using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(SqlServerDbContext))]
    [Migration("20200707064013_Update243")]
    public partial class Update243 : Migration
    {
    }
}
