/*
 * Two options classes set their defaults in their constructors, so every instance made with new
 * starts ready to use. The OpenID Connect subclass asks for an authorization code on the query
 * string, reads user info after the code is redeemed, and maps JSON keys from that response onto
 * standard claim types. The OAuth subclass does the same for the Weixin login. It takes its
 * endpoints from WeixinAccountDefaults, which also holds the scheme name constant.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// This class has the same name as the framework base type, so inside this namespace the plain
    /// name means this subclass; that is why the base is written fully qualified.
    /// </summary>
    public class OpenIdConnectOptions : Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectOptions
    {
        public OpenIdConnectOptions()
        {
            // Sets up the authorization code flow without PKCE, and the tokens are not kept in the
            // authentication properties after sign-in.
            this.UsePkce = false;
            this.SaveTokens = false;
            this.ResponseType = "code";
            // With this on, the handler calls the user info endpoint after redeeming the code, and
            // the JSON from that call is what the key mappings below read.
            this.GetClaimsFromUserInfoEndpoint = true;
            this.ResponseMode = "query";
            // The handler compares incoming request paths with these two values to find sign-out
            // callbacks and sign-out started by the provider.
            this.SignedOutCallbackPath = new PathString("/signout-callback-oidc");
            this.RemoteSignOutPath = new PathString("/signout-oidc");
            // Each options instance gets its own events object, so event handlers attached to one
            // instance do not show up on another.
            this.Events = new Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectEvents();
            // These scopes ask the provider for the profile and email data that the claim mappings
            // below depend on.
            this.Scope.Add("openid");
            this.Scope.Add("profile");
            this.Scope.Add("email");
            
            // ClaimTypes.NameIdentifier
            this.ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", "sub");
            // ClaimTypes.Name
            this.ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", "name");
            // ClaimTypes.Surname
            this.ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname", "surname");
            // ClaimTypes.GivenName
            this.ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname", "givenName");
            // ClaimTypes.Email
            this.ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", "email");
            // ClaimTypes.MobilePhone
            this.ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobilephone", "mobilePhone");
        }
    }

    /// <summary>
    /// Options for the Weixin account authentication handler
    /// </summary>
    public class WeixinAccountOptions : Microsoft.AspNetCore.Authentication.OAuth.OAuthOptions
    {
        /// <summary>
        /// Initializes a new <see cref="WeixinAccountOptions"/>.
        /// </summary>
        public WeixinAccountOptions()
        {
            // The endpoints are copied from the static defaults when the instance is built. They
            // can be overwritten on a single instance afterwards without changing the defaults.
            AuthorizationEndpoint = WeixinAccountDefaults.AuthorizationEndpoint;
            TokenEndpoint = WeixinAccountDefaults.TokenEndpoint;
            UserInformationEndpoint = WeixinAccountDefaults.UserInformationEndpoint;
            UsePkce = false;
            // This is the only scope added here. In the mappings that follow, the one "nickname"
            // key fills the name, given name and surname claims, and "openid" becomes the name
            // identifier.
            Scope.Add("snsapi_login");
            
            // ClaimTypes.NameIdentifier
            ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", "openid");
            // ClaimTypes.Name
            ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", "nickname");
            // ClaimTypes.GivenName
            ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname", "nickname");
            // ClaimTypes.Surname
            ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname", "nickname");
            // ClaimTypes.Gender
            ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/gender", "sex");
            // ClaimTypes.Country
            ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/country", "country");
        }
    }

    /// <summary>
    /// Default values for Weixin account authentication
    /// </summary>
    public static class WeixinAccountDefaults
    {
        /// <summary>
        /// The default authentication scheme name
        /// </summary>
        public const string AuthenticationScheme = "WeChat";

        /// <summary>
        /// The default value of <see cref="WeixinAccountOptions.AuthorizationEndpoint"/>
        /// </summary>
        public static readonly string AuthorizationEndpoint = "https://open.weixin.qq.com/connect/qrconnect";

        /// <summary>
        /// The default value of <see cref="WeixinAccountOptions.TokenEndpoint"/>
        /// </summary>
        public static readonly string TokenEndpoint = "https://api.weixin.qq.com/sns/oauth2/access_token";

        /// <summary>
        /// The default value of <see cref="WeixinAccountOptions.UserInformationEndpoint"/>
        /// </summary>
        public static readonly string UserInformationEndpoint = "https://api.weixin.qq.com/sns/userinfo";
    }
}
