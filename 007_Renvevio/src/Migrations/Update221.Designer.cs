using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    public partial class Update221 : Migration
    {
    }
}
