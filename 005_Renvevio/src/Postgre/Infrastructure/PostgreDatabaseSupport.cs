using System;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;

namespace Renvevio.Postgre.Infrastructure
{
    /// <summary>
    /// The PostgreSQL answer of IDatabaseProvider: the PostgreSql database type, and the EF Core
    /// provider name Npgsql.EntityFrameworkCore.PostgreSQL.
    /// </summary>
    public abstract class PostgreDatabaseSupport : IDatabaseProvider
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
