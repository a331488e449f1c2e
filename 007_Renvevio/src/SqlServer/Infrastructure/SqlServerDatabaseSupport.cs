using System;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;

namespace Renvevio.SqlServer.Infrastructure
{
    /// <summary>
    /// The SQL Server answer of IDatabaseProvider: the SqlServer (and LocalDB) database type, and
    /// the EF Core provider name Microsoft.EntityFrameworkCore.SqlServer.
    /// </summary>
    public abstract class SqlServerDatabaseSupport : IDatabaseProvider
    {
        public int DatabaseType => (int)DatabaseProviderType.SqlServer;

        public bool IsSupportDatabase(string type, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            return string.Equals(type, DatabaseProvider.SqlServer, comparison)
                || string.Equals(type, nameof(DatabaseProviderType.SqlServer), comparison);
        }

        public bool IsSupportDatabase(int type)
        {
            return type == (int)DatabaseProviderType.SqlServer || type == (int)DatabaseProviderType.LocalDB;
        }
    }
}
