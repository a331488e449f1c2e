using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.SqlServer.Metadata.Internal;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]

    [Migration("20210108000000_Update321")]
    public partial class Update321 : Migration
    {
    }
}
