using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Oracle.Migrations
{
    public partial class InitialCreate : Migration
    {
    }
}
