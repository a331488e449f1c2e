/*
 * Returns the caller's system variables as a JSON object, built from the profile on the
 * authenticated UserPrincipal.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    [Route("api/v1/systemvariables")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataSpecVariableController : Controller
    {
        [HttpGet(Name = "GetSystemVariable")]
        public IActionResult GetSystemVariable()
        {
            var principal = (UserPrincipal) HttpContext.User;
            var profile = principal.Profile;
            // The result is cast to Dictionary<string, object> before it is returned. A different
            // runtime type would throw an InvalidCastException.
            var dictionary = profile.CreateDictionary();
            return Ok((Dictionary<string, object>) dictionary);
        }
    }
}
