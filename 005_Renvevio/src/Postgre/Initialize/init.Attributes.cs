using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Renvevio.Postgre.Initialize;

namespace Renvevio.Postgre.Initialize
{
    [DbContext(typeof(PostgreInitializeContext))]
    [Migration("20210313023705_init")]
    public partial class init : Migration
    {
    }
}
