/*
 * Serves an authenticated settings API: the system login name, an animation flag, branding images
 * under the web root, a map token, account-security rules and password checks. Name and animation
 * go to a `SettingOption` section in `config_user.json` through `UpdateSettingOptionAsync`, which
 * both the update and the reset endpoints use. Images are files named image0, image1, image3 and
 * image4 in `wwwroot/images`, and image4 is also kept as a database record. The map token is
 * written into the `TokenOption` section of `appsettings.json`. Account-security rules go through
 * `IConfigurationRepository` and are also placed on the current connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mime;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.PlatformAbstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Options;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
  [Route("api/v1/systemsettings"), ApiController]
  [Authorize(AuthenticationSchemes = "Bearer")]
  [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true), TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
  public class SystemSettingController : Controller
  {
    /// <summary>
    /// Name and animation values written by `DefaultSystemSetting` when settings are reset.
    /// </summary>
    private const string DefaultName = "企业业务数字化开发平台";
    private const bool DefaultAnimation = true;
    private readonly ILogger _logger;
    private readonly IStringLocalizer _stringLocalizer;
    private readonly IWebHostEnvironment _hostingEnvironment;
    private readonly ISmallFileRepository _repository;

    public SystemSettingController(ILogger<SystemSettingController> logger, IStringLocalizer stringLocalizer, IWebHostEnvironment hostingEnvironment, ISmallFileRepository repository)
    {
      _logger = logger;
      _stringLocalizer = stringLocalizer;
      _hostingEnvironment = hostingEnvironment;
      _repository = repository;
    }

    [HttpPut(Name = "UpdateSystemSetting"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
    public async Task<IActionResult> UpdateSystemSetting([FromQuery] string systemName, bool animation)
    {
      // A missing name returns 204 and leaves the config file untouched, whatever `animation`
      // holds.
      if (systemName == null)
      {
        return NoContent();
      }

      var systemSetting = new SettingOption()
      {
        SystemLoginName = systemName,
        Animation = animation,
      };

      await UpdateSettingOptionAsync(systemSetting);
      return Ok();
    }

    [HttpPost(Name = "UpdateSystemImages"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
    public async Task<IActionResult> UpdateSystemImages([FromQuery] int type = -1)
    {
      IFormFile file = Request.Form.Files.FirstOrDefault();
      if (file == null)
      {
        return BadRequest(_stringLocalizer.GetString(LoggingEvents.NoUploadFile));
      }

      var path = Path.Combine(_hostingEnvironment.WebRootPath, "images");
      if (!Directory.Exists(path))
      {
        Directory.CreateDirectory(path);
      }

      // The extension runs from the last dot to the end of the name, e.g. "Logo.PNG" gives ".PNG",
      // which passes the case-insensitive check. A name with no dot gives -1, which is clamped to
      // 0, so the whole name becomes the "extension" and is rejected.
      var index = file.FileName.LastIndexOf('.');
      index = Math.Max(0, index);
      var format = file.FileName.Substring(index);
      var allowedFormats = new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".webp" };
      if (!allowedFormats.Contains(format.ToLowerInvariant()))
      {
        return BadRequest();
      }

      string name;
      // The `type` parameter picks the stored name: 0→image0, 1→image1, 2→image3, 3→image4. Any
      // other value, including the default -1, returns 204 after the format check but before any
      // file is deleted or written.
      switch (type)
      {
        case 0:
          name = "image0"; break;
        case 1:
          name = "image1"; break;
        case 2:
          name = "image3"; break;
        case 3:
          name = "image4"; break;
        default:
          return NoContent();
      }

      // Files with the same base name but any extension are removed first, so that a new ".png"
      // does not sit beside an older ".jpg" for the same slot.
      var dir = new DirectoryInfo(path);
      foreach (var fileInfo in dir.GetFiles(name + ".*"))
      {
        fileInfo.Delete();
      }

      var filePath = Path.Combine(path, name + format);

      using (var sw = new FileStream(filePath, FileMode.Create, FileAccess.Write))
      {
        Stream fileSource = file.OpenReadStream();
        // The whole upload is read into one buffer sized to the stream length. The same bytes are
        // written to disk and, for type 3, stored in the database entity.
        var buffer = new byte[fileSource.Length];
        fileSource.Read(buffer, 0, buffer.Length);
        await sw.WriteAsync(buffer, 0, buffer.Length);
        fileSource.Close();

        // Only slot 3 (image4) is also saved in the repository. It reuses the first record with
        // Type 3 and an "image…" content type, or creates a new record owned by the current user's
        // profile id.
        if (type == 3)
        {
          SmallFileEntity fileEntity;
          Expression<Func<SmallFileEntity, bool>> expression = (e) => e.Type == 3 && e.FileType.StartsWith("image");

          var loginImages = await _repository.GetWorkingSetting(expression);
          if (!loginImages.Any())
          {
            fileEntity = new SmallFileEntity
            {
              Id = 0,
              Owner = ((UserPrincipal)HttpContext.User).Profile.Id,
              Name = name + format,
              Type = type,
              Files = buffer, 
              FileType = file.ContentType,
              Size = (int)file.Length,
              CreateDate = DateTime.Now
            };
          }
          else
          {
            fileEntity = loginImages.First();
            fileEntity.Name = name + format;
            fileEntity.Files = buffer;
            fileEntity.FileType = file.ContentType;
            fileEntity.Size = (int)file.Length;
          }

          var expressions = new List<SmallFileEntity> { fileEntity };
          await _repository.UpdateWorkSettings(expressions);

          // The disk file has already been written at this point, so a failed save reports an
          // error while the new image stays on disk.
          if (await _repository.SaveAsync() <= 0)
          {
            return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.WorkSetting));
          }
        }
      }

      return Ok();
    }

    [HttpPost("default", Name = "DefaultSystemSetting"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
    public async Task<IActionResult> DefaultSystemSetting()
    {
      var systemSetting = new SettingOption()
      {
        SystemLoginName = DefaultName,
        Animation = DefaultAnimation,
      };

      await UpdateSettingOptionAsync(systemSetting);

      #region image

      // Only image0, image1 and image3 are reset. Each current copy is deleted and the matching
      // file from `images/default` is copied in, if one exists. A missing default leaves that slot
      // empty.
      var source = Path.Combine(_hostingEnvironment.WebRootPath, "images");
      if (!Directory.Exists(source))
      {
        Directory.CreateDirectory(source);
      }

      var defaultImages = Path.Combine(source, "default");
      (new DirectoryInfo(source).GetFiles("image0.*").FirstOrDefault())?.Delete();
      (new DirectoryInfo(source).GetFiles("image1.*").FirstOrDefault())?.Delete();
      (new DirectoryInfo(source).GetFiles("image3.*").FirstOrDefault())?.Delete();

      var orignFile = (new DirectoryInfo(defaultImages).GetFiles("image0.*").FirstOrDefault());
      orignFile?.CopyTo(Path.Combine(source, orignFile.Name));

      orignFile = (new DirectoryInfo(defaultImages).GetFiles("image1.*").FirstOrDefault());
      orignFile?.CopyTo(Path.Combine(source, orignFile.Name));

      orignFile = (new DirectoryInfo(defaultImages).GetFiles("image3.*").FirstOrDefault());
      orignFile?.CopyTo(Path.Combine(source, orignFile.Name));

      #endregion

      return Ok();
    }

    /// <summary>
    /// Any exception here, from I/O or from parsing, is logged and swallowed, so callers return 200
    /// even if nothing was saved.
    /// </summary>
    private async Task UpdateSettingOptionAsync(SettingOption option)
    {
      try
      {
        var file = PlatformServices.Default.Application.ApplicationBasePath + "config_user.json";
        StreamWriter sw;
        // A new file gets a JSON object whose only content is the serialized `SettingOption` under
        // the key "SettingOption".
        if (!System.IO.File.Exists(file))
        {
          using (var fs = System.IO.File.Create(file))
          {
            using (sw = new StreamWriter(fs))
            {
              var jsonCfg = new JObject();
              var jToken = JObject.FromObject(option);
              jsonCfg.Add("SettingOption", jToken);
              await sw.WriteLineAsync(jsonCfg.ToString());
            }
          }
        }
        else
        {
          JObject jsObj;

          using (var sr = new StreamReader(file))
          {
            var content = sr.ReadToEnd();
            jsObj = (JObject)JsonConvert.DeserializeObject(content);
            // Only the two known keys are overwritten, so other properties of the section and
            // other sections stay as they are. If the file has no "SettingOption" section, it is
            // written back unchanged.
            var dataSettingOption = jsObj.SelectToken("$.SettingOption");
            if (dataSettingOption != null)
            {
              dataSettingOption["SystemLoginName"] = option.SystemLoginName;
              dataSettingOption["Animation"] = option.Animation;
            }
          }

          // The reader is closed before the file is reopened to overwrite it with the updated
          // document.
          using (sw = new StreamWriter(file, false))
          {
            await sw.WriteLineAsync(jsObj.ToString());
          }
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "update system setting failed.");
      }
    }

    /// <summary>
    /// A missing file yields an empty object, so the caller writes a file that holds only its own
    /// section. Read or parse errors are rethrown to the caller.
    /// </summary>
    private async Task<JObject> TryLoadJsonConfig(string file)
    {
      if (!System.IO.File.Exists(file))
      {
        return new JObject();
      }

      try
      {
        using (var reader = new StreamReader(file))
        {
          return await JObject.LoadAsync(new JsonTextReader(reader));
        }
      }
      catch
      {
        throw;
      }
    }

    [HttpPut("token"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
    public async Task<IActionResult> SetMapToken([FromQuery] string id, [FromQuery] string value, [FromServices] IOptions<TokenOption> options)
    {
      // Changing `MapKey` alters the options instance shared through `IOptions`, so `GetMapToken`
      // sees the new key without a reload. Any id other than "map" still rewrites the section with
      // the current values.
      var tokenOption = options.Value;
      if (id.ToLowerInvariant() == "map")
      {
        tokenOption.MapKey = value;
      }

      try
      {
        var file = PlatformServices.Default.Application.ApplicationBasePath + "appsettings.json";
        var jsonCfg = await TryLoadJsonConfig(file);
        // Only the "TokenOption" section is replaced. Other sections in `appsettings.json` are
        // kept, because the existing document is loaded first.
        jsonCfg["TokenOption"] = JObject.FromObject(tokenOption);
        using (var sw = new StreamWriter(file, false))
        {
          await sw.WriteLineAsync(jsonCfg.ToString());
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "update system token option failed.");
      }

      return Ok();
    }

    [HttpGet("token")]
    public IActionResult GetMapToken([FromQuery] string id, [FromServices] IOptions<TokenOption> options)
    {
      var tokenOption = options.Value;
      var token = string.Empty;
      if (id.ToLowerInvariant() == "map")
      {
        // A blank or unset key returns the placeholder text "YOUR_MAP_KEY". An id other than "map"
        // returns an empty string.
        token = string.IsNullOrWhiteSpace(tokenOption.MapKey) ? "YOUR_MAP_KEY" : tokenOption.MapKey;
      }

      return Ok(token);
    }

    [HttpGet("accountsecurity")]
    public async Task<IActionResult> GetAccountSetting([FromServices] IConfigurationRepository repository)
    {
      var account = await repository.GetSettingAsync(SystemSetting.AccountSecurity);
      // When no strategy is stored, a new `AccountStrategy` with its default values is returned.
      return Ok(account ?? new AccountStrategy());
    }

    [HttpPut("accountsecurity")]
    public async Task<IActionResult> UpdateAccountSetting([FromBody] AccountStrategy strategy, [FromServices] ICurrentDbConnection connection,[FromServices] IConfigurationRepository repository)
    {
      await repository.UpsertSettingAsync(SystemSetting.AccountSecurity, strategy);

      // After the strategy changes, every "lastpassword" user attribute is loaded as an id-only
      // entity and removed in the same save.
      var passwords = await repository.GetEntityListAsync<UserAttributeEntity>(e => e.Name == "lastpassword", e => new UserAttributeEntity { Id = e.Id }, true);
      repository.RemoveRange(passwords);

      await repository.SaveAsync();

      // The connection entries are set only after the save. "loginCaptcha" is true only when the
      // strategy is active and its security section enables the captcha.
      connection["account.security"] = strategy;
      connection["loginCaptcha"] = (strategy.Active && strategy.Security.UseCaptcha);
      return Ok();
    }

    [HttpPost("verifysecurity")]
    public async Task<IActionResult> CheckPasswordWithSecurity([FromBody] JObject data, [FromServices] IPasswordValidator passwordValidator)
    {
      var passwordToken = data["password"];
      // A missing or null "password" field is validated as an empty string. The check runs against
      // a new, empty `UserEntity`, and its result is returned with status 200 whether or not the
      // password passes.
      var password = passwordToken?.Value<string>() ?? string.Empty;
      var error = await passwordValidator.ValidateAsync(new UserEntity(), password);

      return Ok(error);
    }
  }
}
