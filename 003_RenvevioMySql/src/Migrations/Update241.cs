/*
 * Declares an Entity Framework Core migration class with an empty parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.MySql.Migrations
{
    public partial class Update241 : Migration
    {
        public Update241()
        {

        }
    }
}
