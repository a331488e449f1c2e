using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20190507072121_Update120")]
    public partial class Update120 : Migration
    {
    }
}
