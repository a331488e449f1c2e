using Microsoft.EntityFrameworkCore;
using Renvevio.Interfaces;

namespace Renvevio.Postgre.Initialize
{
    /// <summary>
    /// The same model as PostgreDbContext; a context of its own so that a new database is made by
    /// the migrations of Renvevio.Postgre.Initialize, not by the upgrade steps in
    /// Renvevio.Postgre.Migrations.
    /// </summary>
    public class PostgreInitializeContext : PostgreDbContext
    {
        public PostgreInitializeContext(DbContextOptions<PostgreInitializeContext> options, ICurrentDbConnection connection)
            : base(options, connection)
        {
        }
    }
}
