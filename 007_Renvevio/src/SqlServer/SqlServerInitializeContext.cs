using Microsoft.EntityFrameworkCore;
using Renvevio.Interfaces;

namespace Renvevio.SqlServer
{
    /// <summary>
    /// The same model as SqlServerDbContext; a context of its own so that a new database is made
    /// by the migrations of Renvevio.SqlServer.Initialize, not by the upgrade steps in
    /// Renvevio.Migrations.
    /// </summary>
    public class SqlServerInitializeContext : SqlServerDbContext
    {
        public SqlServerInitializeContext(DbContextOptions<SqlServerInitializeContext> options, ICurrentDbConnection connection)
            : base(options, connection)
        {
        }
    }
}
