using System;
using Renvevio.DomainModels;

namespace Renvevio.Infrastructure
{
    /// <summary>
    /// The SQL Server answer of IDatabaseProvider, the key DbConnectionBuilderFactory picks the SQL Server
    /// connection builder by.
    /// </summary>
    public sealed class SqlServerSupport : IDatabaseProvider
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
