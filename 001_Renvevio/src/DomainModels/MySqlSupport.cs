using System;
using Renvevio.DomainModels;

namespace Renvevio.Infrastructure
{
    /// <summary>
    /// The MySQL answer of IDatabaseProvider, the key DbConnectionBuilderFactory picks the MySQL
    /// connection builder by.
    /// </summary>
    public sealed class MySqlSupport : IDatabaseProvider
    {
        public int DatabaseType => (int)DatabaseProviderType.MySql;

        public bool IsSupportDatabase(string type, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            return string.Equals(type, DatabaseProvider.PomeloMysql, comparison)
                || string.Equals(type, nameof(DatabaseProviderType.MySql), comparison);
        }

        public bool IsSupportDatabase(int type)
        {
            return type == (int)DatabaseProviderType.MySql;
        }
    }
}
