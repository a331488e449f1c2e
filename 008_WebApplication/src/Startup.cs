using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using IdentityServer4.ResponseHandling;
using IdentityServer4.Stores;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Renvevio.Exceptions;
using Renvevio.Interfaces;
using Renvevio.Options;
using WebApplication.Filters;
using WebApplication.Hubs;
using WebApplication.IdentityServer;
using WebApplication.Services;

namespace WebApplication
{
    /// <summary>
    /// Registers the core, the database parts and the web services, and builds the request
    /// pipeline: IdentityServer under api/v1/connect, bearer tokens, controllers and the hub.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// The token endpoints are announced under this prefix (see CustomDiscoveryResponseGenerator).
        /// </summary>
        private const string ApiPrefix = "/api/v1";

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            // Keeps the claim names as IdentityServer issues them ("sub", "p_sid", "client_id",
            // "scope"), which the filters and the hub read.
            JwtSecurityTokenHandler.DefaultInboundClaimTypeMap.Clear();
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // EPPlus 4 measures columns with System.Drawing, which off Windows needs libgdiplus and this switch.
            System.AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
            services.Configure<DistributedIdOption>(Configuration.GetSection(nameof(DistributedIdOption)));
            services.Configure<TokenOption>(Configuration.GetSection(nameof(TokenOption)));
            services.Configure<OnlineOfficeOption>(Configuration.GetSection(nameof(OnlineOfficeOption)));

            // The core registers the persisted grant store before IdentityServer, so its TryAdd of
            // the in-memory store keeps DbPersistedGrantStore.
            services.AddRenvevio();
            services.AddRenvevioPostgre(Program.EFLoggerFactory);
            services.AddRenvevioSqlServer(Program.EFLoggerFactory);

            services.AddSingleton<IServiceScopeFactoryGuard, ServiceScopeFactoryGuard>();
            services.AddSingleton<IResourceProvider, ResourceProvider>();
            services.AddSingleton<INotificationHubProxy, NotificationHubProxy>();
            services.AddSingleton<IIdentityServer, ProxyIdentityServer>();
            services.AddScoped<ILicenseProvider, DefaultLicenseProvider>();

            services.AddHttpClient();
            services.AddHttpContextAccessor();
            services.AddMemoryCache();
            services.AddDistributedMemoryCache();

            services.AddAutoMapper(typeof(Startup).Assembly);

            services.AddCors(options =>
            {
                options.AddPolicy("HubCorsPolicy", builder => builder
                    .AllowAnyHeader()
                    .AllowAnyMethod()
                    .SetIsOriginAllowed(_ => true)
                    .AllowCredentials());
            });

            services.AddControllers(options =>
                {
                    // Only string parameters read the raw body; other models fall through.
                    options.InputFormatters.Insert(0, new RawJsonBodyInputFormatter());
                    options.Filters.Add(new ValidationFilter());
                })
                .AddNewtonsoftJson(options =>
                {
                    options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
                    options.SerializerSettings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
                    options.SerializerSettings.DateFormatString = "yyyy-MM-dd HH:mm";
                    CustomJsonSerializerSetting.DefaultSetting = options.SerializerSettings;
                });
            AddValidators(services);

            services.AddSignalR();

            Config.Secret = Configuration.GetValue("IdentityServerOption:Secret", Config.Secret);
            services.AddIdentityServer(options =>
                {
                    options.Events.RaiseErrorEvents = true;
                })
                .AddDeveloperSigningCredential(true, "tempkey.rsa")
                .AddInMemoryIdentityResources(Config.GetIdentityResources())
                .AddInMemoryApiResources(Config.GetApis())
                .AddInMemoryClients(Config.GetClients())
                .AddProfileService<ProfileService>()
                .AddResourceOwnerValidator<FakeResourceOwnerPasswordValidator>();
            services.AddTransient<IDiscoveryResponseGenerator, CustomDiscoveryResponseGenerator>();

            // Tokens are checked against this server's own signing keys, so no discovery call is
            // made; the issuer follows the host the client used and is not compared.
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, options =>
                {
                    options.RequireHttpsMetadata = false;
                    options.Audience = "renvevio";
                    options.TokenValidationParameters.ValidateIssuer = false;
                    options.Events = new JwtBearerEvents
                    {
                        // The hub client sends the token in the query string.
                        OnMessageReceived = context =>
                        {
                            var token = context.Request.Query["access_token"];
                            if (!string.IsNullOrEmpty(token) && context.HttpContext.Request.Path.StartsWithSegments(ApiPrefix + "/notification"))
                            {
                                context.Token = token;
                            }
                            return Task.CompletedTask;
                        }
                    };
                });
            services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
                .Configure<IValidationKeysStore>((options, keys) =>
                {
                    options.TokenValidationParameters.IssuerSigningKeys = keys.GetValidationKeysAsync()
                        .GetAwaiter().GetResult().Select(e => e.Key).ToList();
                });

            services.AddHostedService<AutoMigrationService>();
            services.AddHostedService<BackgroundSchedulerService>();
        }

        /// <summary>
        /// Registers each validator of ResourcesValidation as IValidator of the type it checks.
        /// </summary>
        private static void AddValidators(IServiceCollection services)
        {
            foreach (var type in typeof(Startup).Assembly.GetTypes().Where(e => e.IsClass && !e.IsAbstract && !e.IsGenericTypeDefinition))
            {
                for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                {
                    if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(AbstractValidator<>))
                    {
                        services.AddTransient(typeof(IValidator<>).MakeGenericType(baseType.GetGenericArguments()), type);
                        break;
                    }
                }
            }
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.UseExceptionHandler(builder => builder.Run(WriteKnownException));

            // The discovery document announces the token endpoints under api/v1/connect;
            // IdentityServer serves them at connect.
            app.Use((context, next) =>
            {
                if (context.Request.Path.StartsWithSegments(ApiPrefix + "/connect", out var rest))
                {
                    context.Request.Path = new PathString("/connect").Add(rest);
                }
                return next();
            });

            app.UseStaticFiles();
            app.UseRouting();
            app.UseCors();
            app.UseIdentityServer();
            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapHub<NotificationHub>(ApiPrefix + "/notification");
            });
        }

        /// <summary>
        /// A KnownException carries a message for the user and answers 400; anything else 500.
        /// </summary>
        private static async Task WriteKnownException(HttpContext context)
        {
            var error = context.Features.Get<IExceptionHandlerFeature>()?.Error;
            if (error is KnownException known)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(new { method = known.Method, message = known.Message }));
                return;
            }

            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        }
    }
}
