/*
 * Gives the Update231 migration an explicit public parameterless constructor whose body does
 * nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    public partial class Update231 : Migration
    {
        public Update231()
        {
        }
    }
}
