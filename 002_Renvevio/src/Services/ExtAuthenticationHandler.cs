/*
 * Runs logins whose provider settings are stored as JSON rather than registered at startup. For
 * each request, a handler builds or reuses the scheme's cached options and wraps the matching
 * framework handler: generic OAuth, Microsoft account, OpenID Connect or WeChat. It then forwards
 * authenticate, challenge, forbid and callback handling to that handler. Clearing the cache
 * through UpdateOptionsAsync or ReleaseOptionsAsync makes the next request rebuild the options.
 * The WeChat handler builds its own challenge URL, code exchange and user lookup, all as GET
 * requests with query parameters.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using OpenIdConnectOptions = Renvevio.DomainModels.OpenIdConnectOptions;
using WeixinAccountOptions = Renvevio.DomainModels.WeixinAccountOptions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.MicrosoftAccount;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    /// <summary>
    /// Handler of a login scheme added at runtime. Its options come from the scheme's JSON config
    /// (built once and kept on the scheme until the config changes) and from the request's
    /// HttpContext.Items["options"] (the callback path); the work is done by the framework's
    /// handler of the same kind. The scheme counts its live handlers through the
    /// initialized/destroyed events.
    /// </summary>
    public abstract class ExtAuthenticationHandler<TOptions> : IExtAuthenticationHandler, IDisposable
        where TOptions : AuthenticationSchemeOptions, new()
    {
        /// <summary>
        /// Created in InitializeAsync; every forwarding method needs InitializeAsync to have run
        /// first.
        /// </summary>
        private IAuthenticationHandler _inner;
        /// <summary>
        /// Set once initialization completes, so Dispose raises HandlerDestroyed at most once and
        /// only after a completed InitializeAsync.
        /// </summary>
        private bool _initialized;

        protected ExtAuthenticationHandler(IServiceProvider services)
        {
            Services = services;
        }

        public event Func<ExtAuthenticationHandler<TOptions>, Task> HandlerInitialized;

        public event Func<ExtAuthenticationHandler<TOptions>, Task> HandlerDestroyed;

        protected IServiceProvider Services { get; }

        protected ExtAuthenticationScheme Scheme { get; private set; }

        protected HttpContext Context { get; private set; }

        protected TOptions Options { get; private set; }

        protected ILoggerFactory LoggerFactory => Services.GetRequiredService<ILoggerFactory>();

        /// <summary>
        /// The framework handler that does the work, over the given options.
        /// </summary>
        protected abstract IAuthenticationHandler CreateHandler(TOptions options);

        /// <summary>
        /// Completes the options read from config, as the framework does for its own schemes.
        /// </summary>
        protected abstract void PostConfigure(string name, TOptions options);

        /// <summary>
        /// Options are built before the inner handler is created. The inner handler is then
        /// initialized with a new scheme that has the same name and display name but the inner
        /// handler's own type.
        /// </summary>
        public async Task InitializeAsync(AuthenticationScheme scheme, HttpContext context)
        {
            Scheme = scheme as ExtAuthenticationScheme
                ?? throw new InvalidOperationException($"The scheme {scheme?.Name} was not added at runtime.");
            Context = context;
            Options = await GetOptionsAsync();

            _inner = CreateHandler(Options);
            await _inner.InitializeAsync(new AuthenticationScheme(Scheme.Name, Scheme.DisplayName, _inner.GetType()), context);

            Scheme.ListenTo(this);
            _initialized = true;
            if (HandlerInitialized != null)
            {
                await HandlerInitialized(this);
            }
        }

        /// <summary>
        /// The semaphore makes concurrent first requests build the options only once; later
        /// requests reuse Scheme.Option while it holds options of this type. Config is applied
        /// before Items["options"], so request values override config values for the same keys.
        /// Because the result is cached, the first request's values stay until the cache is
        /// cleared. An exception in PostConfigure or Validate leaves nothing cached.
        /// </summary>
        private async Task<TOptions> GetOptionsAsync()
        {
            await Scheme.Semaphore.WaitAsync();
            try
            {
                if (!(Scheme.Option is TOptions options))
                {
                    options = new TOptions();
                    var serializer = Newtonsoft.Json.JsonSerializer.CreateDefault();
                    if (Scheme.Config != null)
                    {
                        serializer.Populate(Scheme.Config.CreateReader(), options);
                    }
                    if (Context?.Items["options"] is JObject request)
                    {
                        serializer.Populate(request.CreateReader(), options);
                    }
                    PostConfigure(Scheme.Name, options);
                    options.Validate(Scheme.Name);
                    Scheme.Option = options;
                }
                return options;
            }
            finally
            {
                // Released in finally, so a failing build does not block later requests.
                Scheme.Semaphore.Release();
            }
        }

        public Task<AuthenticateResult> AuthenticateAsync() => _inner.AuthenticateAsync();

        public Task ChallengeAsync(AuthenticationProperties properties) => _inner.ChallengeAsync(properties);

        public Task ForbidAsync(AuthenticationProperties properties) => _inner.ForbidAsync(properties);

        /// <summary>
        /// Reads the provider's answer on the callback request into a ticket.
        /// </summary>
        public Task<HandleRequestResult> HandleRequestAsync()
            => _inner is IRemoteHandler remote
                ? remote.HandleRemoteAsync()
                : Task.FromResult(HandleRequestResult.Fail("The login scheme does not handle callbacks."));

        /// <summary>
        /// Disposes the cached remote options' backchannel HttpClient and clears the cache, so the
        /// next request rebuilds the options; a handler that was never initialized does nothing
        /// here.
        /// </summary>
        public Task ReleaseOptionsAsync()
        {
            (Scheme?.Option as RemoteAuthenticationOptions)?.Backchannel?.Dispose();
            if (Scheme != null)
            {
                Scheme.Option = null;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Swaps the config and clears the cache under the same semaphore as GetOptionsAsync, so a
        /// build in progress finishes before the change takes effect.
        /// </summary>
        public async Task UpdateOptionsAsync(JObject input)
        {
            await Scheme.Semaphore.WaitAsync();
            try
            {
                Scheme.Config = input;
                Scheme.Option = null;
            }
            finally
            {
                Scheme.Semaphore.Release();
            }
        }

        /// <summary>
        /// Blocks on the async HandlerDestroyed subscribers; with no subscribers nothing is
        /// awaited.
        /// </summary>
        public void Dispose()
        {
            if (_initialized)
            {
                _initialized = false;
                HandlerDestroyed?.Invoke(this).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The callback step of a remote handler, which the framework keeps protected.
        /// </summary>
        protected interface IRemoteHandler
        {
            Task<HandleRequestResult> HandleRemoteAsync();
        }

        /// <summary>
        /// Hands the framework handler these options whatever name it asks for.
        /// </summary>
        protected static IOptionsMonitor<T> Monitor<T>(T options) => new FixedOptionsMonitor<T>(options);

        /// <summary>
        /// Gives back the same options for every name and never reports changes: OnChange returns
        /// null.
        /// </summary>
        private sealed class FixedOptionsMonitor<T> : IOptionsMonitor<T>
        {
            public FixedOptionsMonitor(T options) => CurrentValue = options;

            public T CurrentValue { get; }

            public T Get(string name) => CurrentValue;

            public IDisposable OnChange(Action<T, string> listener) => null;
        }

        /// <summary>
        /// When no provider is registered, falls back to a standalone provider named after the
        /// application; the post-configure steps use it to protect the state parameter.
        /// </summary>
        protected IDataProtectionProvider DataProtection
            => Services.GetService<IDataProtectionProvider>() ?? DataProtectionProvider.Create(nameof(Renvevio));
    }

    /// <summary>
    /// Generic OAuth 2.0 login (login provider type 1).
    /// </summary>
    public class ExtOAuthHandler<TOptions> : ExtAuthenticationHandler<TOptions>
        where TOptions : OAuthOptions, new()
    {
        public ExtOAuthHandler(IServiceProvider services) : base(services)
        {
        }

        protected override IAuthenticationHandler CreateHandler(TOptions options)
            => new Inner(Monitor(options), LoggerFactory, UrlEncoder.Default);

        /// <summary>
        /// Fills in what the framework derives at startup for OAuth schemes, such as the state
        /// format and the backchannel.
        /// </summary>
        protected override void PostConfigure(string name, TOptions options)
            => new OAuthPostConfigureOptions<TOptions, OAuthHandler<TOptions>>(DataProtection).PostConfigure(name, options);

        /// <summary>
        /// IRemoteHandler exposes the protected HandleRemoteAuthenticateAsync to the outer handler.
        /// </summary>
        private sealed class Inner : OAuthHandler<TOptions>, IRemoteHandler
        {
            public Inner(IOptionsMonitor<TOptions> options, ILoggerFactory logger, UrlEncoder encoder) : base(options, logger, encoder)
            {
            }

            public Task<HandleRequestResult> HandleRemoteAsync() => HandleRemoteAuthenticateAsync();

            /// <summary>
            /// A generic provider has no known claim mapping: the user information is read and its
            /// "id", "sub" or "openid" becomes the name identifier.
            /// </summary>
            protected override async Task<AuthenticationTicket> CreateTicketAsync(ClaimsIdentity identity, AuthenticationProperties properties, OAuthTokenResponse tokens)
            {
                if (!string.IsNullOrEmpty(Options.UserInformationEndpoint))
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, Options.UserInformationEndpoint);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokens.AccessToken);
                    using var response = await Backchannel.SendAsync(request, Context.RequestAborted);
                    // A failed user information request throws instead of producing a ticket.
                    response.EnsureSuccessStatusCode();
                    using var user = JsonDocument.Parse(await response.Content.ReadAsStringAsync(Context.RequestAborted));
                    // Keys are tried in this order, and only the first one present becomes the
                    // name identifier; for example, a body with sub and user_id yields sub.
                    foreach (var key in new[] { "id", "sub", "openid", "user_id" })
                    {
                        if (user.RootElement.TryGetProperty(key, out var id))
                        {
                            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, id.ToString(), ClaimValueTypes.String, ClaimsIssuer));
                            break;
                        }
                    }
                    // Claim actions from the options then map the rest of the user JSON, and the
                    // CreatingTicket event can still change the principal.
                    var context = new OAuthCreatingTicketContext(new ClaimsPrincipal(identity), properties, Context, Scheme, Options, Backchannel, tokens, user.RootElement);
                    context.RunClaimActions();
                    await Events.CreatingTicket(context);
                    return new AuthenticationTicket(context.Principal, context.Properties, Scheme.Name);
                }
                // Without a user information endpoint, ticket creation falls back to the
                // framework's own.
                return await base.CreateTicketAsync(identity, properties, tokens);
            }
        }
    }

    /// <summary>
    /// Microsoft account login (login provider type 2).
    /// </summary>
    public class ExtMicrosoftAccountHandler : ExtAuthenticationHandler<MicrosoftAccountOptions>
    {
        public ExtMicrosoftAccountHandler(IServiceProvider services) : base(services)
        {
        }

        protected override IAuthenticationHandler CreateHandler(MicrosoftAccountOptions options)
            => new Inner(Monitor(options), LoggerFactory, UrlEncoder.Default);

        protected override void PostConfigure(string name, MicrosoftAccountOptions options)
            => new OAuthPostConfigureOptions<MicrosoftAccountOptions, MicrosoftAccountHandler>(DataProtection).PostConfigure(name, options);

        private sealed class Inner : MicrosoftAccountHandler, IRemoteHandler
        {
            public Inner(IOptionsMonitor<MicrosoftAccountOptions> options, ILoggerFactory logger, UrlEncoder encoder) : base(options, logger, encoder)
            {
            }

            public Task<HandleRequestResult> HandleRemoteAsync() => HandleRemoteAuthenticateAsync();
        }
    }

    /// <summary>
    /// OpenID Connect login (login provider type 4).
    /// </summary>
    public class ExtOpenIdConnectHandler : ExtAuthenticationHandler<OpenIdConnectOptions>
    {
        public ExtOpenIdConnectHandler(IServiceProvider services) : base(services)
        {
        }

        /// <summary>
        /// The domain options are handed to the framework handler typed as the framework's
        /// OpenIdConnectOptions.
        /// </summary>
        protected override IAuthenticationHandler CreateHandler(OpenIdConnectOptions options)
            => new Inner(Monitor<Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectOptions>(options), LoggerFactory, HtmlEncoder.Default, UrlEncoder.Default);

        protected override void PostConfigure(string name, OpenIdConnectOptions options)
            => new OpenIdConnectPostConfigureOptions(DataProtection).PostConfigure(name, options);

        private sealed class Inner : OpenIdConnectHandler, IRemoteHandler
        {
            public Inner(IOptionsMonitor<Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectOptions> options, ILoggerFactory logger, HtmlEncoder htmlEncoder, UrlEncoder encoder)
                : base(options, logger, htmlEncoder, encoder)
            {
            }

            public Task<HandleRequestResult> HandleRemoteAsync() => HandleRemoteAuthenticateAsync();
        }
    }

    /// <summary>
    /// WeChat login (login provider type 3): OAuth 2.0 with appid/secret in the query and the
    /// token read by GET.
    /// </summary>
    public class ExtWeixinAccountHandler : ExtAuthenticationHandler<WeixinAccountOptions>
    {
        public ExtWeixinAccountHandler(IServiceProvider services) : base(services)
        {
        }

        protected override IAuthenticationHandler CreateHandler(WeixinAccountOptions options)
            => new Inner(Monitor(options), LoggerFactory, UrlEncoder.Default);

        protected override void PostConfigure(string name, WeixinAccountOptions options)
            => new OAuthPostConfigureOptions<WeixinAccountOptions, OAuthHandler<WeixinAccountOptions>>(DataProtection).PostConfigure(name, options);

        private sealed class Inner : OAuthHandler<WeixinAccountOptions>, IRemoteHandler
        {
            public Inner(IOptionsMonitor<WeixinAccountOptions> options, ILoggerFactory logger, UrlEncoder encoder) : base(options, logger, encoder)
            {
            }

            public Task<HandleRequestResult> HandleRemoteAsync() => HandleRemoteAuthenticateAsync();

            /// <summary>
            /// Uses appid rather than client_id and a comma-separated scope, and the URL ends with
            /// the #wechat_redirect fragment.
            /// </summary>
            protected override string BuildChallengeUrl(AuthenticationProperties properties, string redirectUri)
            {
                // The properties are protected into state so the callback can restore them.
                var state = Options.StateDataFormat.Protect(properties);
                var url = QueryHelpers.AddQueryString(Options.AuthorizationEndpoint, new Dictionary<string, string>
                {
                    ["appid"] = Options.ClientId,
                    ["redirect_uri"] = redirectUri,
                    ["response_type"] = "code",
                    ["scope"] = string.Join(",", Options.Scope),
                    ["state"] = state,
                });
                return url + "#wechat_redirect";
            }

            /// <summary>
            /// The code is exchanged by GET with the secret in the query. An HTTP error, or an
            /// errcode in the body, gives a failed token response that carries the raw body.
            /// </summary>
            protected override async Task<OAuthTokenResponse> ExchangeCodeAsync(OAuthCodeExchangeContext context)
            {
                var url = QueryHelpers.AddQueryString(Options.TokenEndpoint, new Dictionary<string, string>
                {
                    ["appid"] = Options.ClientId,
                    ["secret"] = Options.ClientSecret,
                    ["code"] = context.Code,
                    ["grant_type"] = "authorization_code",
                });
                using var response = await Backchannel.GetAsync(url, Context.RequestAborted);
                var body = await response.Content.ReadAsStringAsync(Context.RequestAborted);
                var payload = JsonDocument.Parse(body);
                if (!response.IsSuccessStatusCode || payload.RootElement.TryGetProperty("errcode", out _))
                {
                    return OAuthTokenResponse.Failed(new Exception("WeChat token request failed: " + body));
                }
                return OAuthTokenResponse.Success(payload);
            }

            /// <summary>
            /// The user lookup uses the openid returned with the token together with the access
            /// token.
            /// </summary>
            protected override async Task<AuthenticationTicket> CreateTicketAsync(ClaimsIdentity identity, AuthenticationProperties properties, OAuthTokenResponse tokens)
            {
                var openId = tokens.Response.RootElement.TryGetProperty("openid", out var o) ? o.GetString() : null;
                var url = QueryHelpers.AddQueryString(Options.UserInformationEndpoint, new Dictionary<string, string>
                {
                    ["access_token"] = tokens.AccessToken,
                    ["openid"] = openId,
                });
                using var response = await Backchannel.GetAsync(url, Context.RequestAborted);
                var body = await response.Content.ReadAsStringAsync(Context.RequestAborted);
                using var user = JsonDocument.Parse(body);
                // Unlike the token exchange, a failure here throws rather than returning a failed
                // result.
                if (!response.IsSuccessStatusCode || user.RootElement.TryGetProperty("errcode", out _))
                {
                    throw new HttpRequestException("WeChat user information request failed: " + body);
                }

                // The options map openid, nickname and the rest to claims.
                var context = new OAuthCreatingTicketContext(new ClaimsPrincipal(identity), properties, Context, Scheme, Options, Backchannel, tokens, user.RootElement);
                context.RunClaimActions();
                await Events.CreatingTicket(context);
                return new AuthenticationTicket(context.Principal, context.Properties, Scheme.Name);
            }
        }
    }
}
