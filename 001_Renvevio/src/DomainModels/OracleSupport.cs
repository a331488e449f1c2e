using System;
using Renvevio.DomainModels;

namespace Renvevio.Infrastructure
{
    /// <summary>
    /// The Oracle answer of IDatabaseProvider, the key DbConnectionBuilderFactory picks the Oracle
    /// connection builder by.
    /// </summary>
    public sealed class OracleSupport : IDatabaseProvider
    {
        public int DatabaseType => (int)DatabaseProviderType.Oracle;

        public bool IsSupportDatabase(string type, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            return string.Equals(type, DatabaseProvider.Oracle, comparison)
                || string.Equals(type, nameof(DatabaseProviderType.Oracle), comparison);
        }

        public bool IsSupportDatabase(int type)
        {
            return type == (int)DatabaseProviderType.Oracle;
        }
    }
}
