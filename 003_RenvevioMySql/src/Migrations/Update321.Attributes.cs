using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Logging;
using Renvevio.MySql.Models;

namespace Renvevio.MySql.Migrations{
    public partial class Update321 : Migration
    {
    }
}
