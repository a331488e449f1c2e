/*
 * Lists the active projects with their login options, reads system display settings from a JSON
 * file, serves branding images, and issues login parameters for a project. Index and
 * GetLoginInfomation both work from the injected IProjectManager, which enumerates project entries
 * and treats State == 1 as active. GetLoginInfomation sets the per-request connection key to the
 * project id before touching the configuration and credential repositories. It then saves any
 * generated login state through the configuration repository.
 */
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Options;
using Renvevio.Resources;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.PlatformAbstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace WebApplication.Controllers
{
    [Route("api/v1/solutions")]
    [ApiController]
    [TypeFilter(typeof(Filters.KnownExceptionFilterAttribute), IsReusable = true)]
    public class SolutionController : Controller
    {
        private readonly IProjectManager _solutionProvider;
        private readonly IStringLocalizer _localizer;
        private readonly IWebHostEnvironment _hostingEnvironment;

        public SolutionController(IProjectManager solutionProvider, IWebHostEnvironment hostingEnvironment, IStringLocalizer localizer)
        {
            _solutionProvider = solutionProvider;
            _hostingEnvironment = hostingEnvironment;
            _localizer = localizer;
        }

        [HttpGet]
        public IActionResult Index()
        {
            var result = new List<object>();
            var fields = new string[] { "loginLdap", "loginWorkWeixin", "loginDing" };
            // Only entries with State 1 are listed; any other state is left out of the result
            // entirely.
            foreach (var item in _solutionProvider.Where(e => e.State == 1))
            {
                var node = new JObject { { "id", item.Key }, { "name", item.Name } };
                foreach (var key in fields)
                {
                    // Each flag is true only when the project's Control exists and has an
                    // annotation under that key; the annotation's value is not read.
                    node[key] = item.Control?.FindAnnotation(key) != null;
                }
                // loginCaptcha is only added when the "account.security" entry is an
                // AccountStrategy, so for other projects the key is absent rather than false.
                if (item.Control?["account.security"] is AccountStrategy strategyOption)
                {
                    node["loginCaptcha"] = strategyOption.Active && strategyOption.Security.UseCaptcha;
                }
                var regstring = "register";
                var isRegister = false;
                if (item.Control?.FindAnnotation(regstring)?.Value is bool ok)
                {
                    isRegister = ok;
                }
                // register is true only when the annotation exists and its value is the boolean
                // true; a missing annotation or a non-bool value gives false.
                node[regstring] = item.Control?.FindAnnotation(regstring) != null && isRegister;
                result.Add(node);
            }
            return Ok(result);
        }

        [HttpGet("setting")]
        public IActionResult GetSystemsetting()
        {
            // config_user.json takes precedence; appsettings.json is read only when it is missing
            // from the application base path.
            var path = Path.Combine(PlatformServices.Default.Application.ApplicationBasePath, "config_user.json");
            if (!System.IO.File.Exists(path))
            {
                path = Path.Combine(PlatformServices.Default.Application.ApplicationBasePath, "appsettings.json");
            }
            var output = new SystemSettingResource();
            using (var file = new StreamReader(path))
            {
                var json = (JObject)JsonConvert.DeserializeObject(file.ReadToEnd());
                output.SystemLoginName = json.SelectToken("$.SettingOption.SystemLoginName").Value<string>();
                output.Animation = json.SelectToken("$.SettingOption.Animation").Value<bool>();
            }
            return Ok(output);
        }

        [HttpGet("{id}/images")]
        public IActionResult GetSystemImage(int id)
        {
            string filePattern;
            // Ids 0 to 3 each select a file-name pattern; any other id returns 204 No Content
            // without touching the file system.
            switch (id)
            {
                case 0:
                    filePattern = "image0.*";
                    break;
                case 1:
                    filePattern = "image1.*";
                    break;
                case 2:
                    filePattern = "image3.*";
                    break;
                case 3:
                    filePattern = "image4.*";
                    break;
                default:
                    return NoContent();
            }
            var parent = Path.Combine(_hostingEnvironment.WebRootPath, "images");
            var directory = new DirectoryInfo(parent);
            // When several files match the pattern, the first one returned by GetFiles is served.
            var file = directory.GetFiles(filePattern).FirstOrDefault();
            if (file != null)
            {
                var position = file.Name.LastIndexOf('.');
                // With no dot, LastIndexOf gives -1, which is clamped to 0. For example,
                // "image0.png" gives position 6, filetype "png" and content type "image/png".
                position = Math.Max(0, position);
                var filetype = file.Name[(position + 1)..];
                return PhysicalFile(file.FullName, "image/" + filetype);
            }
            // Falls back to the "default" subfolder under images when the web root has no match.
            var defaultDirectory = new DirectoryInfo(Path.Combine(parent, "default"));
            var defaultFile = defaultDirectory.GetFiles(filePattern).FirstOrDefault();
            if (defaultFile != null)
            {
                var position = defaultFile.Name.LastIndexOf('.');
                position = Math.Max(0, position);
                var filetype = defaultFile.Name[(position + 1)..];
                return PhysicalFile(defaultFile.FullName, "image/" + filetype);
            }
            // Neither folder had a match, so an empty 200 response is returned rather than an
            // error.
            return Ok();
        }

        [HttpGet("{id}/logins")]
        public async Task<IActionResult> GetLoginInfomation(string id, [FromQuery] int type, [FromServices] ICurrentDbConnection connection, [FromServices] IConfigurationRepository repository, [FromServices] ICredentialRepository credential)
        {
            if (string.IsNullOrEmpty(id))
            {
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
            }
            var hit = _solutionProvider.FirstOrDefault(e => e.Key == id);
            if (hit == null)
            {
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
            }
            JObject result = new JObject();
            // An inactive project is not an error; the caller gets an empty object.
            if (hit.State != 1)
            {
                return Ok(result);
            }
            // Set before any repository call, so the settings lookup and the credential write
            // below both run under this project's key.
            connection.Key = id;
            string state = null;
            switch (type)
            {
                case 2:
                    var window = await repository.GetSettingAsync(SystemSetting.WorkWeXin) as WorkWeiXinOption;
                    // A missing or differently typed setting leaves result empty and state null,
                    // so nothing is stored.
                    if (window == null)
                    {
                        break;
                    }
                    result["appId"] = window.CorpId;
                    result["agentId"] = window.AgentId;
                    // The "N" format gives 32 hex digits with no hyphens; the same value is
                    // returned to the client and kept for storage below.
                    result["state"] = state = Guid.NewGuid().ToString("N");
                    break;
                case 3:
                    var ding = await repository.GetSettingAsync(SystemSetting.DingTalk) as DingTalkOption;
                    if (ding == null)
                    {
                        break;
                    }
                    result["appId"] = ding.LoginAppId;
                    result["state"] = state = Guid.NewGuid().ToString("N");
                    break;
                default:
                    return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
                // Type 1 is accepted but produces no values and no state, so it returns an empty
                // object.
                case 1:
                    break;
            }
            if (state != null)
            {
                // Every state from the "Wechat" or DingTalk branch is stored as
                // CredentialType.LoginState with zero ids and a zero lifetime.
                await credential.Add(0, 0, CredentialType.LoginState, state, TimeSpan.Zero);
                await repository.SaveAsync();
            }
            return Ok(result);
        }
    }
}
