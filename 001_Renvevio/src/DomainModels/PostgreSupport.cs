using System;
using Renvevio.DomainModels;

namespace Renvevio.Infrastructure
{
    /// <summary>
    /// The PostgreSQL answer of IDatabaseProvider, the key DbConnectionBuilderFactory picks the PostgreSQL
    /// connection builder by.
    /// </summary>
    public sealed class PostgreSupport : IDatabaseProvider
    {
        public int DatabaseType => (int)DatabaseProviderType.PostgreSql;

        public bool IsSupportDatabase(string type, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            return string.Equals(type, DatabaseProvider.PostgreSql, comparison)
                || string.Equals(type, nameof(DatabaseProviderType.PostgreSql), comparison);
        }

        public bool IsSupportDatabase(int type)
        {
            return type == (int)DatabaseProviderType.PostgreSql;
        }
    }
}
