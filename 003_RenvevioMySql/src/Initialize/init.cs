using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Renvevio.MySql.Initialize
{
    [DbContext(typeof(MySqlInitializeContext))]
    [Migration("20210313024420_init")]
    public partial class init: Migration
    {
    }
}
