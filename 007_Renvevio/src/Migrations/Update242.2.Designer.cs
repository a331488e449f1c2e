using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    public partial class Update242 : Migration
    {
    }
}
