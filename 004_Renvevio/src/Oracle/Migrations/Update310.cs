/*
 * Declares an Entity Framework Core migration with an empty public constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Oracle.Migrations
{
    public partial class Update310 : Migration
    {
        /// <summary>
        /// Only the implicit base Migration constructor runs here.
        /// </summary>
        public Update310()
        {
        }
    }
}
