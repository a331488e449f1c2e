/*
 * Exposes one lazily created EF Core DbContext together with relational services taken from its
 * internal service provider. The context is built on first use through the IDbContextFactory
 * registered in the application container, and each service property or CreateParameterObject
 * resolves its service from that context on first call and keeps it in a field. GetService instead
 * reads from the application container.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public sealed class DbContextProvider : IDbContextProvider
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Holds the one DbContext this provider hands out; every service lookup below goes through
        /// it, so touching any of them forces the context to be created.
        /// </summary>
        private readonly Lazy<DbContext> _currentContext;

        public DbContextProvider(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;

            // The factory call runs on the first read of Context, not here, so building a provider
            // never touches the database layer.
            _currentContext = new Lazy<DbContext>(
                () => serviceProvider.GetService<IDbContextFactory>().Create(false));
        }

        public TService GetService<TService>() => _serviceProvider.GetService<TService>();

        private ISqlGenerationHelper? _runtimeSqlGenerationHelper;
        private ISqlGenerationHelper? _inputSqlGenerationHelper;
        private IRelationalTypeMappingSource? _relationalTypeMappingSource;
        private IMigrationsSqlGenerator? _migrationsSqlGenerator;
        private IDbFunctionMapping? _dbFunctionMapping;
        private IDbProviderFactory? _dbProviderFactory;
        private IRelationalConnection? _relationalConnection;
        private IDiagnosticsLogger<DbLoggerCategory.Database.Command>? _diagnosticsLogger;

        public RelationalCommandParameterObject CreateParameterObject(
            IReadOnlyDictionary<string, object>? parameters)
        {
            // The connection and command logger are fetched once and reused for every later
            // parameter object from this provider.
            _relationalConnection ??= Context.GetService<IRelationalConnection>();
            _diagnosticsLogger ??= Context.GetService<IDiagnosticsLogger<DbLoggerCategory.Database.Command>>();

            // Only the connection, the caller's parameter values and the logger are supplied; the
            // two middle arguments are left null.
            return new RelationalCommandParameterObject(
                _relationalConnection, parameters, null, null, _diagnosticsLogger);
        }

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the factory once even when several threads read
        /// Value at the same time.
        /// </summary>
        public DbContext Context => _currentContext.Value!;

        public string DatabaseProviderName  => Context.Database.ProviderName;

        public ISqlGenerationHelper RuntimeSqlGenerationHelper
            => _runtimeSqlGenerationHelper ??= Context.GetService<ISqlGenerationHelper>();

        /// <summary>
        /// Always a SqlServerSqlGenerationHelper, whatever provider the context uses, while
        /// RuntimeSqlGenerationHelper follows the context's own provider.
        /// </summary>
        public ISqlGenerationHelper InputSqlGenerationHelper
            => _inputSqlGenerationHelper ??= new SqlServerSqlGenerationHelper();

        public IRelationalTypeMappingSource RelationalTypeMappingSource
            => _relationalTypeMappingSource ??= Context.GetService<IRelationalTypeMappingSource>();

        /// <summary>
        /// An IExtendMigrationSqlGenerator registered with the context takes precedence; only when
        /// that lookup yields null is the provider's standard IMigrationsSqlGenerator used.
        /// </summary>
        public IMigrationsSqlGenerator MigrationsSqlGenerator
            => _migrationsSqlGenerator ??= (Context.TryGetService<IExtendMigrationSqlGenerator>() ?? Context.GetService<IMigrationsSqlGenerator>());

        public IDbFunctionMapping DbFunctionMapping => _dbFunctionMapping ??= Context.GetService<IDbFunctionMapping>();

        public IDbProviderFactory DbProviderFactory => _dbProviderFactory ??= Context.GetService<IDbProviderFactory>();
    }
}
