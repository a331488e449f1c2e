using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    [DbContext(typeof(Renvevio.SqlServer.SqlServerDbContext))]
    [Migration("20200721090753_Update250")]
    public partial class Update250 : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        
    }
}
