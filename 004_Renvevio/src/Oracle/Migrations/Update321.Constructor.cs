using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.Oracle;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]
    [Migration("20210108000000_Update321")]
    public partial class Update321 : Migration
    {
        /// <summary>
        /// EF Core instantiates migrations through a public parameterless constructor; keep it.
        /// </summary>
        public Update321()
        {
        }
    }
}
