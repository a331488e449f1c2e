/*
 * Anonymous GET routes that redirect the site root and the designer, app and admin entry points to
 * their static index.html pages.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace WebApplication.Controllers
{
    [AllowAnonymous]
    [ApiController]
    public class RouteController : Controller
    {
        // GET: /
        [Route("")] [HttpGet]
        public IActionResult Index()
        {
            // Appends the incoming query string so its parameters reach /index.html.
            return Redirect("/index.html"+HttpContext.Request.QueryString.ToString());
        }

        // GET: /designer
        [Route("designer")] [HttpGet]
        public IActionResult Designer()
        {
            // The relative target is resolved by the client against /designer, giving
            // /designer/index.html.
            return Redirect("designer/index.html");
        }

        // GET: /app
        [Route("app")] [HttpGet]
        public IActionResult App()
        {
            return Redirect("app/index.html");
        }

        // GET: /admin
        [Route("admin")] [HttpGet]
        public IActionResult Console()
        {
            return Redirect("admin/index.html");
        }
     }
}
