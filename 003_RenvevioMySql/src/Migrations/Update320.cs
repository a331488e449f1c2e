using Zennemex.Renvevio.Core;
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.MySql.Migrations
{
    public partial class Update320 : Migration
    {
    }
}
