using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    public partial class Update310 : Migration
    {
    }
}
