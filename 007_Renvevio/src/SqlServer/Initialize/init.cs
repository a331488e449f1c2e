using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio;

namespace Renvevio.SqlServer.Initialize
{
    public partial class init : Migration
    {
    }
}
