/*
 * Gives the Update310 Entity Framework Core migration an explicit, empty parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Renvevio.Postgre.Migrations
{
    public partial class Update310 : Migration
    {
        /// <summary>
        /// An empty body means construction only runs the base Migration constructor.
        /// </summary>
        public Update310()
        {

        }
    }
}
