using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Scaffolding;
using System;
using System.Linq;

namespace Microsoft.Extensions.DependencyInjection
{
	/// <summary>
	/// Factory methods for Renvevio.SqlServer
	/// </summary>
	public static class SqlServerServiceExtensions
	{
		/// <summary>
		/// Holds one internal provider per process, so every call to AddRenvevioSqlServer shares
		/// the same EF Core internals and caches.
		/// </summary>
		private static Lazy<IServiceProvider> internalProvider;

		/// <summary>
		/// Add services required by the Renvevio SqlServer implementation
		/// </summary>
		/// <param name="services">Service collection to add services to</param>
		/// <param name="loggerFactory">Logger factory for diagnostics</param>
		/// <returns>The service collection, for chaining</returns>
		public static IServiceCollection AddRenvevioSqlServer(
			this IServiceCollection services, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
		{
			if (internalProvider?.IsValueCreated != true)
			{
				// The eager argument runs CreateInternalServiceProvider here, not when Value is
				// first read. If the provider has not been read yet, a later call replaces it, so
				// the last logger factory passed in wins.
				internalProvider = new Lazy<IServiceProvider>(CreateInternalServiceProvider(loggerFactory));
			}

			// Both contexts must use the same internal provider. A second provider would rebuild
			// the EF Core model and the singletons below, and they would then hold separate state.
			services.AddDbContext<Renvevio.SqlServer.SqlServerDbContext>(options => 
				options.UseInternalServiceProvider(internalProvider.Value));

			services.AddDbContext<Renvevio.SqlServer.SqlServerInitializeContext>(options =>
				options.UseInternalServiceProvider(internalProvider.Value));

			services.AddSingleton<IDbContextBuilder, Renvevio.SqlServer.Infrastructure.SqlServerDbContextBuilder>();

			// These dependencies are shared across all contexts, so they are
			// resolved from the internal service provider
			services.AddSingleton<IDbSingletonDependencies>(
				p => internalProvider.Value.GetService<IDbSingletonDependencies>());

			return services;
		}

		/// <summary>
		/// Create internal service provider
		/// Logger to enable logging runtime information
		/// Entity framework setup
		/// Providers that map to info in renvevio
		/// Generators for database objects
		/// Translators for converting expressions to SQL
		/// </summary>
		internal static IServiceProvider CreateInternalServiceProvider(
			Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
		{
			var services = new ServiceCollection();

			// A null factory is skipped, and AddLogging then registers its own default factory
			// instead.
			if (loggerFactory != null)
			{
				services.AddSingleton(loggerFactory);
			}
			// AddLogging uses TryAdd, so a logger factory registered above is kept rather than
			// replaced.
			services.AddLogging();
			services.AddMemoryCache();
			// EF Core SQL Server services are registered before the Renvevio services, so the
			// Renvevio registrations that use the same service type come later and take precedence
			// when a single instance is resolved.
			services.AddEntityFrameworkSqlServer();
			services.AddSingleton<INameGeneratorFactory, Renvevio.Services.NameGeneratorFactory>();

			services.AddSingleton<IDbSingletonDependencies, Renvevio.SqlServer.Infrastructure.SqlServerDbSingletonDependencies>();
			services.AddSingleton<IDbConnectionBuilderFactory>(DbConnectionBuilderFactory.Instance);
			services.AddSingleton<IDbTypeMapping, Renvevio.SqlServer.Infrastructure.SqlServerDbTypeMapping>();
			services.AddSingleton<IConceptualModelBuilder, Renvevio.SqlServer.Infrastructure.SqlServerConceptualModelBuilder>();
			services.AddSingleton<IDbFunctionMapping, Renvevio.SqlServer.Infrastructure.SqlServerDbFunctionMapping>();
			services.AddSingleton<IDbProviderFactory, Renvevio.SqlServer.Infrastructure.SqlServerProviderFactory>();
			services.AddSingleton<IModelGenerationHelper, Renvevio.SqlServer.Services.ModelGenerationHelper>();
			services.AddSingleton<ISchedulerGenerationHelper, Renvevio.SqlServer.Services.SchedulerGenerationHelper>();
			services.AddSingleton<IConcreteSqlBuilder, Renvevio.SqlServer.Infrastructure.SqlServerConcreteSqlBuilder>();
			services.AddSingleton<Renvevio.Expressions.ISqlGeneratorFactory, Renvevio.SqlServer.Expressions.SqlServerSqlGeneratorFactory>();
			services.AddSingleton<IExpressionFunctionCallProvider, Renvevio.SqlServer.Expressions.SqlServerExpressionFunctionCallProvider>();
			services.AddSingleton<IDbErrorAnalyzer, Renvevio.SqlServer.Infrastructure.SqlServerDbErrorAnalyzer>();
			services.AddSingleton<IRawSqlCommandHelper, Renvevio.SqlServer.Services.SqlServerRawSqlCommandHelper>();

			services.AddSingleton<IDatabaseModelFactory, Microsoft.EntityFrameworkCore.SqlServer.Scaffolding.Internal.SqlServerDatabaseModelFactory>();
			// Scoped services are resolved from the scope EF Core creates for each context
			// instance, so each context gets its own license validator and translators.
			services.AddScoped<IDbLicenseValidator, Renvevio.SqlServer.Services.SqlServerLicenseValidator>();
			services.AddScoped<IExpressionTreeTranslator, Renvevio.SqlServer.Expressions.SqlServerExpressionTreeTranslator>();

			// All four translators are registered under one interface, so a consumer asking for
			// the enumerable receives them in this order.
			services.AddScoped<IExpressionFragmentTranslator, Renvevio.Expressions.ExpressionTableTranslator>();
			services.AddScoped<IExpressionFragmentTranslator, Renvevio.Expressions.ExpressionColumnTranslator>();
			services.AddScoped<IExpressionFragmentTranslator, Renvevio.Expressions.ExpressionFunctionCallTranslator>();
			services.AddScoped<IExpressionFragmentTranslator, Renvevio.Expressions.ExpressionSystemVariableTranslator>();

			// Transient, so each resolution gets a new initializer.
			services.AddTransient<IDatabaseInitializer, Renvevio.SqlServer.Migrations.SqlSeverInitOperations>();
			services.AddScoped<ISequenceValueGeneratorFactory, Renvevio.SqlServer.ValueGeneration.SequenceValueGeneratorFactory>();

			services.AddSingleton<IEntityValueGeneratorMappingSource, Renvevio.Services.EntityValueGeneratorMappingSource>();
			
			services.AddSingleton<ISequenceValueGeneratorFactoryDependencies, Renvevio.SqlServer.ValueGeneration.SequenceValueGeneratorFactoryDependencies>();
			services.AddScoped<ISqlBulkCopy, Renvevio.SqlServer.Infrastructure.SqlServerBulkCopyService>();
			services.AddScoped<ILinkedServerHelper, Renvevio.SqlServer.Services.SqlServerLinkedServerHelper>();
			services.AddSingleton<IInformationSchema, Renvevio.SqlServer.Infrastructure.SqlServerInformationSchema>();

			return services.BuildServiceProvider();
		}
	}
}
