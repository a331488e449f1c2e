/*
 * Binds login form fields such as client_id, username, password, sid and eid into a request object
 * and works out which endpoint type a login targets. ApiCallController is a JSON controller under
 * api/v1/apicalls that needs Bearer authentication; its constructor only stores injected services,
 * and it declares no actions here.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using AutoMapper;
using WebApplication.Filters;

namespace WebApplication.Controllers
{
    public class LoginReqeust
    {
        public const string LoginCaptchKey = "_login_captch_key_";
        /// <summary>
        /// Sentinel that ConvertPassword treats like null, turning it into an empty password.
        /// </summary>
        public const string EmptyPassword = "_0_MISSING_0_";

        [BindProperty(Name = "client_id")]
        public string Client { get; set; }
        [BindProperty(Name = "username")]
        public string UserName { get; set; }
        [BindProperty(Name = "password")]
        public string Password { get; set; }
        [BindProperty(Name = "sid")]
        public string Solution { get; set; }
        [BindProperty(Name = "eid")]
        public int EndPoint { get; set; }

        [BindProperty(Name = "code")]
        public string Code { get; set; }
        [BindProperty(Name = "state")]
        public string State { get; set; }

        [BindProperty(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Call this before reading Password, so that later code sees a single empty-string form
        /// for a missing password.
        /// </summary>
        public void ConvertPassword()
        {
            if (Password == null || Password == EmptyPassword)
            {
                Password = string.Empty;
            }
        }

        /// <summary>
        /// Unknown or null client_id gives 0 here, while GetDetailEndPoint falls back to
        /// Application instead.
        /// </summary>
        public int GetClientEndPoint()
        {
            switch (Client)
            {
                case "web": return (int)EndPointType.Application;
                case "designer": return (int)EndPointType.Designer;
                case "app": return (int)EndPointType.App;
                default: return 0;
            }
        }

        public EndPointType GetDetailEndPoint()
        {
            EndPointType endpoint;
            // The numeric eid takes precedence, and client_id is consulted only when it does not
            // name a defined member.
            if (Enum.TryParse(EndPoint.ToString(), true, out endpoint) && Enum.IsDefined(typeof(EndPointType), endpoint))
                return endpoint;

            // For example, when eid is not sent it binds as 0, and TryParse of "0" succeeds for
            // any enum, so IsDefined alone decides whether client_id is used.
            switch (Client)
            {
                case "web": return EndPointType.Application;
                case "designer": return EndPointType.Designer;
                case "app": return EndPointType.App;
                default: return EndPointType.Application;
            }
        }
    }

    /// <summary>
    /// TypeFilter builds both filters through dependency injection, and IsReusable lets one filter
    /// instance serve many requests.
    /// </summary>
    [ApiController]
    [Route("api/v1/apicalls")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class ApiCallController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IApiRepository _repository;

        /// <summary>
        /// Dependencies come from dependency injection and are stored without any checks.
        /// </summary>
        public ApiCallController(
            ILogger<ApiCallController> logger,
            IMapper mapper,
            IStringLocalizer stringLocalizer,
            IApiRepository repository)
        {
            _logger = logger;
            _mapper = mapper;
            _stringLocalizer = stringLocalizer;
            _repository = repository;
        }
    }
}
