using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    public partial class Update253 : Migration 
    {
    }
}
