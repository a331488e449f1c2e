/*
 * Gives the partial Entity Framework Core model snapshot class an explicit public constructor that
 * takes no arguments.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Oracle.EntityFrameworkCore.Metadata;

namespace Renvevio.Oracle.Migrations
{
    internal partial class OracleDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Runs only the base ModelSnapshot constructor and adds no setup of its own.
        /// </summary>
        public OracleDbContextModelSnapshot()
        {
        }
    }
}
