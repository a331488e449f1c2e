using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Scaffolding;
using System;

namespace Microsoft.Extensions.DependencyInjection
{
	/// <summary>
	/// Factory methods for Renvevio.Postgre
	/// </summary>
	public static class PostgreServiceExtensions
	{
		/// <summary>
		/// One internal provider per process, so every call to AddRenvevioPostgre shares the same
		/// EF Core internals and caches.
		/// </summary>
		private static Lazy<IServiceProvider> internalProvider;

		/// <summary>
		/// Add services required by the Renvevio PostgreSQL implementation
		/// </summary>
		/// <param name="services">Service collection to add services to</param>
		/// <param name="loggerFactory">Logger factory for diagnostics</param>
		/// <returns>The service collection, for chaining</returns>
		public static IServiceCollection AddRenvevioPostgre(
			this IServiceCollection services, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
		{
			if (internalProvider?.IsValueCreated != true)
			{
				internalProvider = new Lazy<IServiceProvider>(CreateInternalServiceProvider(loggerFactory));
			}

			// Both contexts use the same internal provider, so the model and the singletons below
			// are built once.
			services.AddDbContext<Renvevio.Postgre.PostgreDbContext>(options =>
				options.UseInternalServiceProvider(internalProvider.Value));

			services.AddDbContext<Renvevio.Postgre.Initialize.PostgreInitializeContext>(options =>
				options.UseInternalServiceProvider(internalProvider.Value));

			services.AddSingleton<IDbContextBuilder, Renvevio.Postgre.Infrastructure.PostgreDbContextBuilder>();

			// Shared across all contexts, so resolved from the internal service provider
			services.AddSingleton<IDbSingletonDependencies>(
				p => internalProvider.Value.GetService<IDbSingletonDependencies>());

			return services;
		}

		/// <summary>
		/// Create internal service provider: EF Core for Npgsql, then the Renvevio services that
		/// map the model, generate SQL, validate the licence and initialize a database.
		/// </summary>
		internal static IServiceProvider CreateInternalServiceProvider(
			Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
		{
			var services = new ServiceCollection();

			if (loggerFactory != null)
			{
				services.AddSingleton(loggerFactory);
			}
			services.AddLogging();
			services.AddMemoryCache();
			// EF Core Npgsql services first, so the Renvevio registrations of the same service
			// type come later and win when a single instance is resolved.
			services.AddEntityFrameworkNpgsql();
			services.AddSingleton<INameGeneratorFactory, Renvevio.Services.NameGeneratorFactory>();

			services.AddSingleton<IDbSingletonDependencies, Renvevio.Postgre.Infrastructure.PostgreDbSingletonDependencies>();
			services.AddSingleton<IDbConnectionBuilderFactory>(DbConnectionBuilderFactory.Instance);
			services.AddSingleton<IDbTypeMapping, Renvevio.Postgre.Infrastructure.PostgreDbTypeMapping>();
			services.AddSingleton<IConceptualModelBuilder, Renvevio.Postgre.Infrastructure.PostgreConceptualModelBuilder>();
			services.AddSingleton<IDbFunctionMapping, Renvevio.Postgre.Infrastructure.PostgreDbFunctionMapping>();
			services.AddSingleton<IDbProviderFactory, Renvevio.Postgre.Infrastructure.PostgreProviderFactory>();
			services.AddSingleton<IModelGenerationHelper, Renvevio.Postgre.Services.ModelGenerationHelper>();
			services.AddSingleton<ISchedulerGenerationHelper, Renvevio.Postgre.Services.SchedulerGenerationHelper>();
			services.AddSingleton<IConcreteSqlBuilder, Renvevio.Postgre.Infrastructure.PostgreConcreteSqlBuilder>();
			services.AddSingleton<Renvevio.Expressions.ISqlGeneratorFactory, Renvevio.Postgre.Expressions.PostgreSqlGeneratorFactory>();
			services.AddSingleton<IExpressionFunctionCallProvider, Renvevio.Postgre.Expressions.PostgreExpressionFunctionCallProvider>();
			services.AddSingleton<IDbErrorAnalyzer, Renvevio.Postgre.Infrastructure.PostgreDbErrorAnalyzer>();
			services.AddSingleton<IRawSqlCommandHelper, Renvevio.Postgre.Services.PostgreRawSqlCommandHelper>();

			services.AddSingleton<IDatabaseModelFactory, Npgsql.EntityFrameworkCore.PostgreSQL.Scaffolding.Internal.NpgsqlDatabaseModelFactory>();
			// Scoped services are resolved from the scope EF Core creates for each context
			// instance, so each context gets its own license validator and translators.
			services.AddScoped<IDbLicenseValidator, Renvevio.Postgre.Services.PostgreLicenseValidator>();
			services.AddScoped<IExpressionTreeTranslator, Renvevio.Postgre.Expressions.PostgreExpressionTreeTranslator>();

			services.AddScoped<IExpressionFragmentTranslator, Renvevio.Expressions.ExpressionTableTranslator>();
			services.AddScoped<IExpressionFragmentTranslator, Renvevio.Expressions.ExpressionColumnTranslator>();
			services.AddScoped<IExpressionFragmentTranslator, Renvevio.Expressions.ExpressionFunctionCallTranslator>();
			services.AddScoped<IExpressionFragmentTranslator, Renvevio.Expressions.ExpressionSystemVariableTranslator>();

			services.AddTransient<IDatabaseInitializer, Renvevio.Postgre.Migrations.PostgreInitOperations>();
			services.AddScoped<ISequenceValueGeneratorFactory, Renvevio.Postgre.ValueGeneration.SequenceValueGeneratorFactory>();

			services.AddSingleton<IEntityValueGeneratorMappingSource, Renvevio.Services.EntityValueGeneratorMappingSource>();

			services.AddSingleton<ISequenceValueGeneratorFactoryDependencies, Renvevio.Postgre.ValueGeneration.SequenceValueGeneratorFactoryDependencies>();
			services.AddScoped<ISqlBulkCopy, Renvevio.Postgre.Infrastructure.PostgreBulkCopyService>();
			services.AddScoped<ILinkedServerHelper, Renvevio.Postgre.Services.PostgreLinkedServerHelper>();
			services.AddSingleton<IInformationSchema, Renvevio.Postgre.Infrastructure.PostgreInformationSchema>();

			return services.BuildServiceProvider();
		}
	}
}
