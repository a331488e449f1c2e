/*
 * Declares an Entity Framework Core migration class with an empty parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.MySql.Migrations
{
    public partial class Update251 : Migration
    {
        public Update251()
        {

        }
    }
}
