using Zennemex.Renvevio;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.SqlServer.Initialize
{
    [DbContext(typeof(SqlServerInitializeContext))]
    [Migration("20210313023033_init")]
    public partial class init : Migration
    {
    }
}
