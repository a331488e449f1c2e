using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Oracle.Migrations
{
    public partial class Update300 : Migration
    {
    }
}
