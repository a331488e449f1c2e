using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    public partial class Update222 : Migration
    {

    }
}
