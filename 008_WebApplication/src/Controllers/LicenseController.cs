/*
 * Returns license details by id, and OEM branding JSON read from a config folder one level above
 * the current directory. The parsed JSON is cached in a static field shared by all requests, so
 * the file is read once while OEM stays enabled. Disabling OEM clears the cache, so enabling it
 * again rereads the file.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace WebApplication.Controllers
{
    [ApiController]
    [Route("api/v1/licenses")]
    [Produces("application/json")]
    public class LicenseController : Controller
    {
        private readonly IStringLocalizer _localizer;
        /// <summary>
        /// Static so the parsed OEM JSON outlives each controller instance.
        /// </summary>
        private static object _oemInfo;

        public LicenseController(IStringLocalizer localizer)
        {
            _localizer = localizer;
        }

        [HttpGet("{id}")]
        public IActionResult GetLicense(int id, [FromServices] ILicenseHelper licenseHelper)
        {
            var info = licenseHelper.LicenseInfo(id);
            if (info == null)
            {
                return NotFound(_localizer.GetString(LoggingEvents.LicenseNotFound));
            }
            return Ok(info);
        }

        [HttpGet("oem")]
        public async Task<IActionResult> GetOemInfo([FromServices] ILicenseHelper licenseHelper)
        {
            if (licenseHelper.IsEnableOem())
            {
                var file = Path.Combine(Directory.GetCurrentDirectory(), "..", "config", "oem.json");
                if (_oemInfo == null && System.IO.File.Exists(file))
                {
                    using (JsonReader reader = new JsonTextReader(new StreamReader(file)))
                    {
                        try
                        {
                            _oemInfo = await JToken.ReadFromAsync(reader);
                        }
                        catch
                        {
                            _oemInfo = null;
                        }
                    }
                }
            }
            else if (_oemInfo != null)
            {
                _oemInfo = null;
            }
            
            // A null value here is sent by ASP.NET Core's default formatters as 204 No Content.
            return Ok(_oemInfo);
        }
    }
}
