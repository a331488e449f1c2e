/*
 * Declares an Entity Framework Core migration class whose parameterless constructor does no work
 * of its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;


namespace Renvevio.Postgre.Migrations
{
    public partial class Update321 : Migration
    {
        /// <summary>
        /// The empty body adds no state beyond what the Migration base constructor provides.
        /// </summary>
        public Update321()
        {
        }
    }
}
