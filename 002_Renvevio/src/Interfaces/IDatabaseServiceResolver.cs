using System.Collections.Generic;
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// Exposes one database context together with the provider-specific EF Core services built for
    /// it.
    /// </summary>
    public interface IDbContextProvider
    {
        TService GetService<TService>();

        /// <summary>
        /// Wraps named parameter values into the object EF Core relational commands take.
        /// </summary>
        RelationalCommandParameterObject CreateParameterObject(IReadOnlyDictionary<string, object> parameters);

        DbContext Context { get; }

        /// <summary>
        ///     The provider-specific name for the current <see cref="DatabaseProviderType"/>.
        /// </summary>
        /// <value>
        ///     The provider-specific name for the current <see cref="DatabaseProviderType"/>.
        /// </value>
        string DatabaseProviderName { get; }

        /// <summary>
        /// Gets the generation generation helper for query SQL.
        /// </summary>
        /// <value>
        ///     The generation generation helper for query SQL.
        /// </value>
        ISqlGenerationHelper RuntimeSqlGenerationHelper { get; }

        /// <summary>
        /// Gets the generation generation helper for input SQL.
        /// </summary>
        /// <value>
        ///     The generation generation helper for input SQL.
        /// </value>
        ISqlGenerationHelper InputSqlGenerationHelper { get; }

        /// <summary>
        /// Resolves type mappings between CLR types and the provider's store types.
        /// </summary>
        IRelationalTypeMappingSource RelationalTypeMappingSource { get; }

        Microsoft.EntityFrameworkCore.Migrations.IMigrationsSqlGenerator MigrationsSqlGenerator { get; }

        /// <summary>
        /// Function lookup is two-step: Match a name to an id, then GetFunction by that id.
        /// </summary>
        IDbFunctionMapping DbFunctionMapping { get; }

        IDbProviderFactory DbProviderFactory { get; }
    }

    public interface IDbFunctionMapping
    {
        /// <summary>
        /// The comparison argument decides whether name matching ignores case.
        /// </summary>
        int Match(string name, System.StringComparison comparison);

        DbFunctionObject GetFunction(int id);
    }
}
