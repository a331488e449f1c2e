/*
 * Picks the registered IDbSingletonDependencies implementation that supports a requested database,
 * either by provider type or by mapping a DatabaseServer value to a provider type first.
 * Candidates are checked in registration order and the first that reports support wins.
 */
using System.Collections.Generic;
using System.Linq;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Renvevio.DomainModels;

namespace Renvevio.Services
{
    public sealed class DbSingletonDependenciesFactory : IDbSingletonDependenciesFactory
    {
        private readonly IReadOnlyList<IDbSingletonDependencies> _dependencies;

        public DbSingletonDependenciesFactory(IEnumerable<IDbSingletonDependencies> dependencies)
        {
            // The injected sequence is copied to a list once, so each Create call walks the same
            // fixed set in the same order.
            _dependencies = dependencies.ToList();
        }

        public IDbSingletonDependencies Create(DatabaseProviderType type)
        {
            // Each candidate is cast to IDatabaseProvider, so one that does not implement it
            // throws InvalidCastException when reached; the enum is passed as its int value, and
            // the match or null goes to Check.NotNull under the name dependency.
            return Check.NotNull(_dependencies.FirstOrDefault(e => ((IDatabaseProvider)e).IsSupportDatabase((int)type)), "dependency");
        }

        public IDbSingletonDependencies Create(DatabaseServer server)
        {
            // MySQL, Oracle and PostgreSQL map to their provider types; every other value, SQL
            // Server included, falls back to SqlServer.
            DatabaseProviderType providerType =
              server switch
              {
                  DatabaseServer.MySQL => DatabaseProviderType.MySql,
                  DatabaseServer.Oracle => DatabaseProviderType.Oracle,
                  DatabaseServer.PostgreSQL => DatabaseProviderType.PostgreSql,
                  _ => DatabaseProviderType.SqlServer
              };

            return Create(providerType);
        }
    }
}
