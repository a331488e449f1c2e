/*
 * Gives the Update212 migration an explicit, empty, public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    public partial class Update212 : Migration 
    {
        /// <summary>
        /// Only the implicit base Migration constructor runs here.
        /// </summary>
        public Update212()
        {
        }
    }
}
