/*
 * Declares an EF Core migration for OracleInitializeContext, which the attributes tie to that
 * context under its migration id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio;
using Renvevio.Oracle;

namespace Renvevio.Oracle.Initialize
{
    [DbContext(typeof(OracleInitializeContext))]
    [Migration("20210313023908_init")]
    public partial class init : Migration
    {
        /// <summary>
        /// Adds no setup beyond the base Migration constructor.
        /// </summary>
        public init()
        {
        }
    }
}
