/*
 * Registers the application's services with the Microsoft dependency injection container through
 * one extension method, AddRenvevio. It first registers a Newtonsoft.Json.Schema license, then
 * calls two private helpers: one adds the scheduled job classes and the other builds the sort
 * property mapping container. After that it registers the remaining services as singleton, scoped
 * or transient. The lifetimes matter: a singleton that takes a scoped service in its constructor
 * keeps that one instance for the whole life of the application.
 */
using System;

using IdentityServer4.Stores;
using Newtonsoft.Json.Schema;

using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Excel;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Renvevio.Repository;
using Renvevio.Services;
using Renvevio.SortMapping;

namespace Microsoft.Extensions.DependencyInjection;

public static class RenvevioServiceCollectionExtensions
{
    public static IServiceCollection AddRenvevio(this IServiceCollection services)
    {
        // The key is registered when AddRenvevio runs during startup, which is before the
        // container is built and before any registered service can be resolved.
        License.RegisterLicense("<JSON_SCHEMA_LICENSE_KEY>");

        // 加载定时任务
        AddScheduleJob(services);

        // 加载字段映射
        AddPropertyMapping(services);

        // Singletons are created once per root provider and shared across all scopes and threads,
        // so any state they hold is seen by every request.
        services.AddSingleton<IStringLocalizer, StringLocalizer>();
        services.AddSingleton<ILiteDatabaseStore, LiteDatabaseStore>();
        services.AddSingleton<IDbSingletonDependenciesFactory, DbSingletonDependenciesFactory>();
        services.AddSingleton<IDatabaseService, DatabaseService>();
        services.AddSingleton<IDataSchemaService, DataSchemaService>();
        services.AddSingleton<ISqlCommandTranslator, PlainSqlCommandTranslator>();
        services.AddSingleton<IUserStatics, UserStaticsService>();
        // Scoped services get one instance per scope, for example per HTTP request in ASP.NET
        // Core, and every consumer inside that scope shares it.
        services.AddScoped<IBlobFileProvider, PhysicalBlobFileProvider>();
        services.AddScoped<IExternalLoginHandler, ExternalLoginHandler>();

        services.AddSingleton<INameGeneratorFactory, NameGeneratorFactory>();
        services.AddSingleton<ITemplateBuilder, TemplateBuilder>();
        services.AddSingleton<ICryptographyAlgorithmFactory, CryptographyAlgorithmFactory>();
        // An already-built shared instance is registered here instead of a type. The container
        // hands out that exact object and does not dispose it, because it did not create it.
        services.AddSingleton<IDbConnectionBuilderFactory>(DbConnectionBuilderFactory.Instance);
        services.AddSingleton<IPersistedGrantStore, DbPersistedGrantStore>();
        services.AddSingleton<IPasswordHasher, PasswordHasher>();
        services.AddScoped<IPasswordValidator, PasswordValidator>();
        services.AddScoped<ISolutionInitializer, SolutionInitializer>();
        // This is an open generic registration, so each closed IInnerService<T> that is requested
        // resolves to InnerService<T>, with one instance per scope for each T.
        services.AddScoped(typeof(IInnerService<>), typeof(InnerService<>));

        services.AddScoped<IDbContextFactory, DbContextFactory>();
        // Like the connection builder factory above, this uses the static shared instance, so code
        // that reads SqlGenerationHelperFactory.Instance directly gets the same object the
        // container returns.
        services.AddSingleton<ISqlGenerationHelperFactory>(SqlGenerationHelperFactory.Instance);
        services.AddSingleton<IProjectManager, ProjectManager>();
        services.AddSingleton<IProjectStore, LocalJsonProjectStore>();
        services.AddSingleton<ILicenseHelper, LicenseHelper>();
        services.AddSingleton<IAppContext, Renvevio.Services.AppContext>();
        services.AddSingleton<IAbstractPlatformFactory, AbstractPlatformFactory>();
        services.AddSingleton<IExcelFactory, ExcelFactory>();
        services.AddSingleton<IDistributedIdProvider, DistributedIdProvider>();
        services.AddSingleton<IExtAuthenticationSchemeProvider, ExtAuthenticationSchemeProvider>();
        services.AddScoped<IExtAuthenticationHandlerProvider, ExtAuthenticationHandlerProvider>();
        services.AddScoped<IExtAuthenticationService, ExtAuthenticationService>();
        // These handlers are registered by their concrete type without an interface, so they must
        // be requested by that type. Being transient, each resolution creates a new handler.
        services.AddTransient<ExtOAuthHandler<Microsoft.AspNetCore.Authentication.OAuth.OAuthOptions>>();
        services.AddTransient<ExtMicrosoftAccountHandler>();
        services.AddTransient<ExtOpenIdConnectHandler>();
        services.AddTransient<ExtWeixinAccountHandler>();
        services.AddSingleton<ISqlAbstractSyntaxParser, SqlAbstractSyntaxParser>();
        services.AddScoped<IExpressionFragmentSerializer, ExpressionFragmentSerializer>();
        services.AddScoped<IExpressionTreeReverseTranslator, ExpressionTreeReverseTranslator>();
        services.AddScoped<ISqlAbstractSyntaxTree, SqlAbstractSyntaxTree>();
        services.AddScoped<IExpressionTreeConvertor, ExpressionTreeConvertor>();
        services.AddScoped<IExpressionTreeCorrector, ExpressionTreeCorrector>();
        services.AddScoped<IExpressionTreeResolver, ExpressionTreeResolver>();
        // Four implementations share this interface. Resolving
        // IEnumerable<IExpressionFragmentResolver> yields all four in registration order, while
        // resolving a single IExpressionFragmentResolver returns only the last one registered,
        // ExpressoinSystemVariableResolver.
        services.AddSingleton<IExpressionFragmentResolver, ExpressionColumnResolver>();
        services.AddSingleton<IExpressionFragmentResolver, ExpressionFunctionCallResolver>();
        services.AddSingleton<IExpressionFragmentResolver, ExpressionTableResolver>();
        services.AddSingleton<IExpressionFragmentResolver, ExpressoinSystemVariableResolver>();
        services.AddSingleton<ISqlTextTranslator, SqlTextRegexTranslator>();

        // 注意使用该实例中的方法不能修改实例中的变量
        services.AddSingleton<IParameterValueSource, DefaultFieldValueSource>();
        // Two singleton sources and one scoped source share the IParameterValueSource interface.
        // Because one of them is scoped, the collection of sources can only be resolved from a
        // scope, and a single resolution returns ContextValueSource.
        services.AddSingleton<IParameterValueSource, SystemValueSource>();
        services.AddScoped<IParameterValueSource, ContextValueSource>();
        // Registering the provider as scoped lets it depend on the scoped ContextValueSource
        // without holding it beyond the current scope.
        services.AddScoped<IParameterValueProvider, ParameterValueProvider>();

        // IWorkScope is transient, so each resolution gets a separate WorkScope, even within one
        // request.
        services.AddTransient<IWorkScope, WorkScope>();
        services.AddScoped<IWorkContextProvider, WorkContextProvider>();
        services.AddScoped<IUserContextAccessor, UserContextAccessor>();
        services.AddScoped<ILoginService, LoginService>();
        services.AddScoped<ITableStorage, TableStorageService>();
        services.AddScoped<ISqlExpressionBuilder, SqlExpressionBuilder>();

        services.AddScoped<IFormDataService, FormDataService>();
        services.AddScoped<ICurrentDbConnection, CurrentProject>();
        services.AddScoped<IMonitorService, MonitorService>();
        services.AddScoped<ICurrentScheduler, CurrentScheduler>();
        services.AddScoped<ILicenseProvider, FileLicenseProvider>();
        services.AddScoped<ITemplateCache, TemplateCache>();
        // A new TransientDbContextProvider is built on every resolution, unlike the scoped
        // IDbContextProvider registered below, which is shared within a scope.
        services.AddTransient<ITransientDbContextProvider, TransientDbContextProvider>();
        services.AddTransient<IHttpRequestBuilder, HttpRequestBuilder>();
        services.AddScoped<IDbContextProvider, DbContextProvider>();
        // All repositories are scoped, so every service in one scope that asks for the same
        // repository interface receives the same instance.
        services.AddScoped<IRepositoryBase, RepositoryBase>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IRoleRepository, RoleRepository>();
        services.AddScoped<IOrganizationRepository, OrganizationRepository>();
        services.AddScoped<ITemplateRepository, TemplateRepository>();
        services.AddScoped<IDataSheetRepository, DataSheetRepository>();
        services.AddScoped<IDataFieldRepository, DataFieldRepository>();
        services.AddScoped<IDataSpecRepository, DataSpecRepository>();
        services.AddScoped<IFunctionRepository, FunctionRepository>();
        services.AddScoped<IDataTypeRepository, DataTypeRepository>();
        services.AddScoped<IWriteFormulaRepository, WriteFormulaRepository>();
        services.AddScoped<ITemplatePermissionRepository, TemplatePermissionRepository>();
        services.AddScoped<IQueryFormulaRepository, QueryFormulaRepository>();
        services.AddScoped<IWorkFlowRepository, WorkFlowRepository>();
        services.AddScoped<IViewRepository, ViewRepository>();
        services.AddScoped<ILinkedServerRepository, LinkedServerRepository>();
        services.AddScoped<ISmallFileRepository, SmallFileRepository>();
        services.AddScoped<ILargeFileRepository, LargeFileRepository>();
        services.AddScoped<ICredentialRepository, CredentialRepository>();
        services.AddScoped<IControlRepository, ControlRepository>();
        services.AddScoped<IStoredProcedureRepository, StoredProcedureRepository>();
        services.AddScoped<IMessageRepository, MessageRepository>();
        services.AddScoped<ITemplateRelationRepository, TemplateRelationRepository>();
        services.AddScoped<IDataFieldConditionRepository, DataFieldConditionRepository>();
        services.AddScoped<ISystemRepository, SystemRepository>();
        services.AddScoped<IWarningRepository, WarningRepository>();
        services.AddScoped<IActionRepository, ActionRepository>();
        services.AddScoped<IStrategyRepository, StrategyRepository>();
        services.AddScoped<ITemplateStyleRepository, TemplateStyleRepository>();
        services.AddScoped<IInformationRepository, InformationRepository>();
        services.AddScoped<ITemplateLabelRepository, TemplateLabelRepository>();
        services.AddScoped<ITemplateEmailRepository, TemplateEmailRepository>();
        services.AddScoped<ICommandRepository, CommandRepository>();
        services.AddScoped<ITemplateMobileRepository, TemplateMobileRepository>();
        services.AddScoped<IConfigurationRepository, ConfigurationRepository>();
        // The SQL operation builder is scoped and sits among the repositories, so it has the same
        // per-scope lifetime they do.
        services.AddScoped<ISqlOperationBuilder, PlainSqlOperationBuilder>();
        services.AddScoped<ICategoryRepository, CategoryRepository>();
        services.AddScoped<ICronJobRepository, CronJobRepository>();
        services.AddScoped<IApiRepository, ApiRepository>();
        // The same collection is returned so further registrations can be chained after
        // AddRenvevio.
        return services;       
    }
    
    /// <summary>
    /// 属性映射
    /// </summary>
    private static void AddPropertyMapping(IServiceCollection services)
    {
        // 排序字段映射（前台字段 -> 后台字段)
        var container = new PropertyMappingContainer();
        // The container is created and filled with mapping types here at configuration time,
        // before being registered, so consumers receive it already populated. Supporting sort on
        // another entity means adding one more Register call to this list.
        container.Register<DataSpecSerialEntityMapping>();
        container.Register<DataSpecListEntityMapping>();
        container.Register<DataSpecComboEntityMapping>();
        container.Register<UserEntityMapping>();
        container.Register<WorkFlowTaskEntityMapping>();
        container.Register<WorkFlowInstanceEntityMapping>();
        container.Register<MessageEntityMapping>();
        container.Register<LogEntityMapping>();
        container.Register<ViewEntityMapping>();
        // Each Register call adds one mapping type to the same container object. The order of
        // these calls only matters if PropertyMappingContainer itself treats it as significant.
        container.Register<ViewCombineEntityMapping> ();
        container.Register<WarningEntityMapping> ();
        container.Register<StoredProcedureEntityMapping> ();
        container.Register<DataSpecSwitchEntityMapping> ();
        container.Register<DataSpecTreeEntityMapping> ();
        container.Register<IdentityUserTokenEntityMapping>();
        container.Register<LinkServerEntityMapping> ();
        container.Register<ApiServerEntityMapping>();
        container.Register<ApiCallEntityMapping>();
        // The prebuilt instance is registered as a singleton, so every consumer of
        // IPropertyMappingContainer shares this one object for the life of the provider.
        services.AddSingleton<IPropertyMappingContainer>(container);
    }

    /// <summary>
    /// 添加定时任务
    /// </summary>
    private static void AddScheduleJob(IServiceCollection services)
    {
        // Jobs are registered by their concrete class and as scoped, so whatever runs a job must
        // resolve it by that class from a scope, and each scope gets its own job instance.
        services.AddScoped<CleanSerialLogJob>();
        services.AddScoped<LockReportJob>();
        services.AddScoped<RefreshTokenJob>();
        services.AddScoped<SendMessageJob>();
        services.AddScoped<WarningCreateJob>();
        services.AddScoped<WarningJob>();
        services.AddScoped<WorkflowJob>();
        services.AddScoped<SyncCreateJob>();
        services.AddScoped<SyncJob>();
        services.AddScoped<BackUpCreateJob>();
        services.AddScoped<BackUpJob>();
        services.AddScoped<RestoreJob>();
        services.AddScoped<DepartmentSyncJob>();
        services.AddScoped<CronJobHeadJob>();
        services.AddScoped<WriteFormulaJob>();
        services.AddScoped<CronJobCreateJob>();
        services.AddScoped<WorkflowAutoFactoryJob>();
        services.AddScoped<WorkflowAutoJob>();
        services.AddScoped<ApiCallJob>();
        // None of these job registrations depend on order because each uses a distinct type. The
        // helper runs first in AddRenvevio, but the jobs' dependencies only need to be registered
        // by the time they are resolved.
        services.AddScoped<ApiCallCreateJob>();
    }
}
