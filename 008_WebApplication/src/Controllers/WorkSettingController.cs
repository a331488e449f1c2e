/*
 * Serves and changes workspace settings kept as small-file records. Type 1 records hold a text
 * name, whose FileType does not start with "image", and a picture, whose FileType does;
 * DefaultWorkSetting also resets a Type 3 picture. The GET endpoints read these records and fall
 * back to built-in resources or files under the web root's images/default folder. PUT and POST
 * create or overwrite one record, and the default endpoint rebuilds all three and swaps the image4
 * file on disk. Every route needs bearer authentication and the token filter, the write routes
 * also pass DesignerFilterAttribute, and each write goes through UpdateWorkSettings then
 * SaveAsync, with a result of zero or less returned as a server error.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Resources;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    [Route("api/v1/worksettings")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class WorkSettingController : Controller
    {
        private readonly ILogger _logger;
        private readonly ISmallFileRepository _repository;
        private readonly IWebHostEnvironment _hostingEnvironment;
        private readonly IStringLocalizer _stringLocalizer;

        /// <summary>
        /// File names under images/default: ImageName is the default Type 1 picture and LogoName
        /// the default Type 3 picture.
        /// </summary>
        private const string ImageName = "image2.png";
        private const string LogoName = "image4.png";
        private const string ImageType = "image/png";

        public WorkSettingController(ILogger<WorkSettingController> logger,
            ISmallFileRepository repository,
            IStringLocalizer stringLocalizer,
            IWebHostEnvironment hostingEnvironment)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _hostingEnvironment = hostingEnvironment;
        }

        [HttpGet]
        public async Task<IActionResult> GetWorkSetting()
        {
            // The Type 1 query returns both the name and the picture, so the name is the first
            // record whose FileType does not start with "image".
            Expression<Func<SmallFileEntity, bool>> pred = e => e.Type == 1;
            var name = (await _repository.GetWorkingSetting(pred))
                .Where(e => !e.FileType.StartsWith("image"))
                .Select(e => e.Name)
                .FirstOrDefault();
            // With no stored name, the resource workName is returned instead.
            return Ok(new WorkSettingResource
            {
                Name = name ?? Properties.Resources.workName
            });
        }

        [HttpGet("images")]
        public async Task<IActionResult> GetImage()
        {
            Expression<Func<SmallFileEntity, bool>> pred = e => e.Type == 1;
            var filesEntity = (await _repository.GetWorkingSetting(pred))
                .FirstOrDefault(e => e.FileType.StartsWith("image"));
            byte[] files;
            string fileType;
            if (filesEntity == null)
            {
                // Without a stored picture, the PNG under images/default is read; if that file is
                // absent, the embedded resource is decoded after its data-URI prefix is removed.
                var filePath = Path.Combine(_hostingEnvironment.WebRootPath, "images", "default", ImageName);
                if (System.IO.File.Exists(filePath))
                {
                    var info = new FileInfo(filePath);
                    files = new byte[info.Length];
                    var fs = info.OpenRead();
                    fs.Read(files, 0, Convert.ToInt32(fs.Length));
                    fs.Close();
                }
                else
                {
                    files = Convert.FromBase64String(Properties.Resources.image2.Replace("data:image/png;base64,", ""));
                }

                // Fallback bytes are always labelled as PNG, whichever source supplied them.
                fileType = ImageType;
            }
            else
            {
                files = filesEntity.Files;
                fileType = filesEntity.FileType;
            }

            // The response is a string beginning "data: ", then the file type, "; base64," and the
            // encoded bytes.
            var base64 = Convert.ToBase64String(files);
            return Ok("data: " + fileType + "; base64," + base64);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut(Name = nameof(UpdateWorkSetting))]
        public async Task<IActionResult> UpdateWorkSetting([FromQuery] string value)
        {
            // A missing value parameter returns 204 and changes nothing; an empty string is not
            // null and is stored.
            if(value == null)
                return NoContent();

            var profile = ((UserPrincipal) HttpContext.User).Profile;
            SmallFileEntity entity;
            // The filter leaves out picture records, so renaming can never overwrite the picture's
            // Name.
            Expression<Func<SmallFileEntity, bool>> pred = e => e.Type == 1 && !e.FileType.StartsWith("image");
            var settings = await _repository.GetWorkingSetting(pred);
            // With no text record, a new one with Id 0 is built; otherwise the first existing one
            // is renamed, and both pass through the same update call.
            if (!settings.Any())
            {
                entity = new SmallFileEntity
                {
                    Id = 0,
                    Owner = profile.Id,
                    Type = 1,
                    Name = value,
                    FileType = "string",
                    CreateDate = DateTime.Now
                };
            }
            else
            {
                entity = settings.First();
                entity.Name = value;
            }

            var entities = new List<SmallFileEntity> {entity};
            await _repository.UpdateWorkSettings(entities);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer
                    .GetString(LoggingEvents.UpdateServerError, CoreString.WorkSetting));
            }

            return Ok();
        }
        
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = nameof(UpdateWorkImage))]
        public async Task<IActionResult> UpdateWorkImage()
        {
            // Only the first uploaded file is used, and any others are ignored.
            var formFile = Request.Form.Files.FirstOrDefault();
            if (formFile == null)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.NoUploadFile));
            
            var stream = formFile.OpenReadStream();
            var bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            stream.Close();
            // The limit is 1024 * 200 = 204800 bytes, so a 204801-byte upload is rejected after it
            // has been read.
            if (bytes.Length > 1024 * 200)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.UploadFileSize, "200K"));

            // The extension is taken from the last dot, so "logo.v2.jpg" is stored as
            // "image2.jpg"; with no dot the index -1 is clamped to 0 and the whole name is
            // appended, so "logo" gives "image2logo".
            var index = formFile.FileName.LastIndexOf('.');
            index = Math.Max(0, index);
            var format = formFile.FileName.Substring(index);
            SmallFileEntity entity;
            // Only Type 1 picture records are matched, so the text name record stays untouched.
            Expression<Func<SmallFileEntity, bool>> pred = e => e.Type == 1 && e.FileType.StartsWith("image");
            var settings = await _repository.GetWorkingSetting(pred);
            if (!settings.Any())
            {
                entity = new SmallFileEntity
                {
                    Id = 0,
                    Owner = ((UserPrincipal) HttpContext.User).Profile.Id,
                    Name = "image2" + format,
                    Type = 1,
                    Files = bytes,
                    FileType = formFile.ContentType,
                    Size = (int) formFile.Length,
                    CreateDate = DateTime.Now
                };
            }
            else
            {
                entity = settings.First();
                entity.Name = "image2" + format;
                entity.Files = bytes;
                entity.FileType = formFile.ContentType;
                // Size is cast to int from the upload length.
                entity.Size = (int) formFile.Length;
            }

            var entities = new List<SmallFileEntity> {entity};
            await _repository.UpdateWorkSettings(entities);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer
                    .GetString(LoggingEvents.UpdateServerError, CoreString.WorkSetting));
            }

            return Ok();
        }

        [HttpPost("default", Name = nameof(DefaultWorkSetting))]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> DefaultWorkSetting()
        {
            var defaults = new List<SmallFileEntity>();
            var profile = ((UserPrincipal) HttpContext.User).Profile;
            // Types 1 and 3 are fetched in one query, so the name, the picture and the Type 3
            // picture are all found in this one list.
            Expression<Func<SmallFileEntity, bool>> predicate = e => e.Type == 1 || e.Type == 3;
            var settings = await _repository.GetWorkingSetting(predicate);
            // The name record is the first record of either type whose FileType does not start
            // with "image".
            var name = settings.FirstOrDefault(e => !e.FileType.StartsWith("image"));
            if (name == null)
                defaults.Add(new SmallFileEntity
                {
                    Id = 0,
                    Owner = profile.Id,
                    Name = Properties.Resources.workName,
                    Type = 1,
                    FileType = "string",
                    CreateDate = DateTime.Now
                });
            else
            {
                name.Name = Properties.Resources.workName;
                defaults.Add(name);
            }

            // Restricting to Type 1 keeps the Type 3 picture from being reset as the main picture.
            var image = settings.FirstOrDefault(e => e.Type == 1 && e.FileType.StartsWith("image"));
            var filePath = Path.Combine(_hostingEnvironment.WebRootPath, "images", "default", ImageName);
            byte[] bytes;
            if (System.IO.File.Exists(filePath))
            {
                var info = new FileInfo(filePath);
                bytes = new byte[info.Length];
                var fs = info.OpenRead();
                fs.Read(bytes, 0, Convert.ToInt32(fs.Length));
                fs.Close();
            }
            else
            {
                // As in GetImage, the data-URI prefix is removed and the resource text is decoded
                // into the image bytes.
                bytes = Convert.FromBase64String(Properties.Resources.image2.Replace("data:image/png;base64,", ""));
            }

            if (image == null)
            {
                defaults.Add(new SmallFileEntity
                {
                    Id = 0,
                    Owner = profile.Id,
                    Name = ImageName,
                    Type = 1,
                    Files = bytes,
                    Size = bytes.Length,
                    FileType = ImageType,
                    CreateDate = DateTime.Now
                });
            }
            else
            {
                // An existing picture is reset to image2.png bytes and marked PNG, whatever type
                // was uploaded before.
                image.Name = ImageName; 
                image.Files = bytes;
                image.Size = bytes.Length;
                image.FileType = ImageType;
                defaults.Add(image);
            }

            // The Type 3 record gets image4.png from images/default, or the embedded resource when
            // that file is absent.
            var logo = settings.FirstOrDefault(e => e.Type == 3);
            var filePath2 = Path.Combine(_hostingEnvironment.WebRootPath, "images", "default", LogoName);
            byte[] files2;
            if (System.IO.File.Exists(filePath2))
            {
                var info = new FileInfo(filePath2);
                files2 = new byte[info.Length];
                var fs = info.OpenRead();
                fs.Read(files2, 0, Convert.ToInt32(fs.Length));
                fs.Close();
            }
            else
            {
                files2 = Convert.FromBase64String(Properties.Resources.image2.Replace("data:image/png;base64,", ""));
            }

            if (logo == null)
            {
                defaults.Add(new SmallFileEntity
                {
                    Id = 0,
                    Owner = profile.Id,
                    Name = LogoName,
                    Type = 3,
                    Files = files2,
                    Size = files2.Length,
                    FileType = ImageType,
                    CreateDate = DateTime.Now
                });
            }
            else
            {
                logo.Name = LogoName;
                logo.Files = files2;
                logo.Size = files2.Length;
                logo.FileType = ImageType;
                defaults.Add(logo);
            }
            
            // Any image4.* file in images is deleted and the first image4.* from images/default is
            // copied in; this disk change happens before the database save, so a failed save still
            // leaves it done.
            var dirPath = Path.Combine(_hostingEnvironment.WebRootPath, "images");
            var info2 = new DirectoryInfo(dirPath);
            var currentImg = info2.GetFiles("image4.*").FirstOrDefault();
            currentImg?.Delete();
            var info3 = new DirectoryInfo(Path.Combine(dirPath, "default"));
            var defaultImg = info3.GetFiles("image4.*").FirstOrDefault();
            defaultImg?.CopyTo(Path.Combine(dirPath, defaultImg.Name));

            // The name, picture and Type 3 records are passed together in one update and saved by
            // a single SaveAsync call.
            await _repository.UpdateWorkSettings(defaults);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer
                    .GetString(LoggingEvents.UpdateServerError, CoreString.WorkSetting));
            }

            return Ok();
        }
    }
}
