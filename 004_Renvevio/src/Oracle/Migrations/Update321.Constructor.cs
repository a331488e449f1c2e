/*
 * Gives the Update321 migration an explicit parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.Oracle;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Renvevio.Oracle.Migrations
{
    public partial class Update321 : Migration
    {
        /// <summary>
        /// Empty body, so only the base Migration constructor runs.
        /// </summary>
        public Update321()
        {
        }
    }
}
