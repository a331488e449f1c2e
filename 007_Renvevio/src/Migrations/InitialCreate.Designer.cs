using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    [DbContext(typeof(Renvevio.SqlServer.SqlServerDbContext))]
    [Migration("20190121071229_InitialCreate")]
    public partial class InitialCreate : Migration
    {}
}
