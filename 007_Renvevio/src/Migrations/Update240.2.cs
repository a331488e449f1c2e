using Microsoft.EntityFrameworkCore.Migrations;

// ReSharper disable once CheckNamespace
namespace Renvevio.Migrations
{
    // ReSharper disable once InconsistentNaming
    public partial class Update240 : Migration
    {
    }
}
