/*
 * Maps a database type name, enum value or server kind to a new connection builder. A single
 * shared instance holds one provider-support object per engine, each paired with a delegate that
 * constructs that engine's builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;

namespace Renvevio.Infrastructure
{
    public sealed class DbConnectionBuilderFactory : IDbConnectionBuilderFactory
    {

        public static readonly DbConnectionBuilderFactory Instance = new DbConnectionBuilderFactory();

        private readonly IReadOnlyDictionary<IDatabaseProvider, Func<int, IDbConnectionBuilder>> _builders;

        private DbConnectionBuilderFactory()
        {
            _builders = new Dictionary<IDatabaseProvider, Func<int, IDbConnectionBuilder>>
            {
                [new SqlServerSupport()] = t => new SqlServerConnectionBuilder(t),
                [new MySqlSupport()] = t => new MySqlConnectionBuilder(t),
                [new OracleSupport()] = t => new OracleConnectionBuilder(t),
                [new PostgreSupport()] = t => new PostgresqlConnectionBuilder(t),
            };
        }

        /// <summary>
        /// The first provider whose IsSupportDatabase accepts the name, ignoring case, is used.
        /// With no match, FirstOrDefault returns a pair with a null Value, so the method returns
        /// null. The builder receives the provider's DatabaseType, not the input string.
        /// </summary>
        public IDbConnectionBuilder Create(string type)
        {
            var builder = _builders.FirstOrDefault(e => e.Key.IsSupportDatabase(type, StringComparison.OrdinalIgnoreCase));

            return builder.Value?.Invoke(builder.Key.DatabaseType);
        }

        public IDbConnectionBuilder Create(DatabaseProviderType type)
        {
            // Same lookup by the integer value of the enum, with an explicit null return when
            // nothing matches.
            var builder = _builders.FirstOrDefault(e => e.Key.IsSupportDatabase((int)type));
            if (builder.Value == null)
                return null;

            return builder.Value(builder.Key.DatabaseType);
        }

        /// <summary>
        /// Servers other than the four listed map to default(DatabaseProviderType). The result then
        /// depends on whether any provider accepts that value.
        /// </summary>
        public IDbConnectionBuilder Create(DatabaseServer server)
        {
            var type = server == DatabaseServer.SQLServer
                ? DatabaseProviderType.SqlServer
                : server == DatabaseServer.MySQL
                    ? DatabaseProviderType.MySql
                    : server == DatabaseServer.Oracle
                        ? DatabaseProviderType.Oracle
                            : server == DatabaseServer.PostgreSQL
                                ? DatabaseProviderType.PostgreSql : default;

            return Create(type);
        }
    }
}
