/*
 * REST endpoints, behind Bearer authentication and a token filter, that store small uploaded files
 * as byte arrays in a repository. The read endpoints fetch through the repository and map entities
 * to resources with AutoMapper. One read endpoint returns the content as a base64 string prefixed
 * with its content type. Add, update and delete also pass a designer filter. Uploads take the
 * first form file, reject anything over 1048576 bytes (1 MiB), rename it with a timestamp, and
 * every write is followed by SaveAsync, whose result of zero or less is reported as a server
 * error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using AutoMapper;
using Renvevio.DomainModels;
using Renvevio.Resources;
using Renvevio.Request;
using Renvevio.Interfaces;
using WebApplication.Filters;
using WebApplication.Models;
using Renvevio.Logging;

namespace WebApplication.Controllers
{
    [ApiController]
    [Route("api/v1/smallfiles")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class SmallFileController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly ISmallFileRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;

        public SmallFileController(
            ILogger<SmallFileController> logger,
            ISmallFileRepository repository,
            IStringLocalizer stringLocalizer,
            IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// Paging and filtering come from the query string; only a null result from the repository
        /// gives 404.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetSmallFileList([FromQuery] SmallFilePagingRequest request)
        {
            var entities = await _repository.GetSmallFileList(request);
            if (entities == null) {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            var result = _mapper.Map<System.Collections.Generic.IList<ShortSmallFileResource>>(entities);
            return Ok(result);
        }

        [HttpGet("{id}", Name = "GetSmallFileInfo")]
        public async Task<IActionResult> GetSmallFileInfo(int id, [FromQuery] SmallFilePagingRequest request)
        {
            // Negative ids are rejected with 400, while 0 is passed on to the repository.
            if (id < 0) {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // The route id is copied into the request so the repository sees the id together with
            // the other query values.
            request.Id = id;

            var entities = await _repository.GetSmallFileById(request);
            if (entities == null) {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            var result = _mapper.Map<SmallFileResource>(entities);
            return Ok(result);
        }

        [HttpGet("{id}/file", Name = "GetSmallFile")]
        public async Task<IActionResult> GetSmallFile(int id, [FromQuery] SmallFilePagingRequest request)
        {
            if (id < 0) {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            request.Id = id;

            var entities = await _repository.GetSmallFileById(request);
            if (entities == null) {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            var result = _mapper.Map<SmallFileResource>(entities);

            // The stored bytes are base64-encoded and returned as text of the form "data: <content
            // type>; base64,<data>".
            string file = Convert.ToBase64String(result.Files);
            return Ok($"data: {result.FileType}; base64,{file}");
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "AddSmallFile")]
        public async Task<IActionResult> AddSmallFile([FromQuery] SmallFilePagingRequest request)
        {
            // Only the first uploaded form file is used; any others in the request are ignored.
            var srcFiles = Request.Form.Files.FirstOrDefault();
            if (srcFiles == null) {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.NoUploadFile));
            }
            // 1048576 is 1024 × 1024 bytes, shown to the user as "1M"; the declared length and the
            // opened stream's length are both checked against it.
            if (srcFiles.Length > 1048576) {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.UploadFileSize, "1M"));
            }
            var readStream = srcFiles.OpenReadStream();
            if (readStream.Length > 1048576) {
                readStream.Close();
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.UploadFileSize, "1M"));
            }
            // The buffer is sized to the stream's length and filled with a single Read call.
            byte[] bytes = new byte[readStream.Length];
            readStream.Read(bytes, 0, bytes.Length);
            readStream.Close();

            // Splits the upload name at its last dot, e.g. "photo.png" gives index 5, extension
            // ".png" and stored name "photo_<yyyyMMddHHmmss>.png". With no dot the index becomes
            // 0, so the whole name is taken as the extension and the stored name starts with "_".
            var hasType = srcFiles.FileName.LastIndexOf('.');
            hasType = Math.Max(0, hasType);
            string fileType = srcFiles.FileName.Substring(hasType);
            var entity = new SmallFileEntity {
                Id = 0,
                Owner = request.Owner > 0 ? request.Owner : ((UserPrincipal)HttpContext.User).Profile.Id,
                Name = $"{srcFiles.FileName.Substring(0, hasType)}_{DateTime.Now:yyyyMMddHHmmss}{fileType}",
                Type = request.Type,
                Files = bytes,
                FileType = srcFiles.ContentType,
                Size = (int)srcFiles.Length,
                CreateDate = DateTime.Now,
            };

            await _repository.AddSmallFile(entity);
            if (await _repository.SaveAsync() <= 0) {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.File));
            }

            var result = _mapper.Map<ShortSmallFileResource>(entity);
            // The Location header points to the GetSmallFile route, i.e. the base64 content
            // endpoint, using the entity's Id after saving.
            return CreatedAtRoute(nameof(GetSmallFile), new { id = entity.Id }, result);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateSmallFile")]
        public async Task<IActionResult> UpdateSmallFile(int id, [FromQuery] SmallFilePagingRequest request)
        {
            // The upload is read and size-checked before the entity lookup, so an oversized or
            // missing file gives 400 even when the id does not exist.
            var srcFiles = Request.Form.Files.FirstOrDefault();
            if (srcFiles == null) {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.NoUploadFile));
            }
            if (srcFiles.Length > 1048576) {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.UploadFileSize, "1M"));
            }
            var readStream = srcFiles.OpenReadStream();
            if (readStream.Length > 1048576) {
                readStream.Close();
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.UploadFileSize, "1M"));
            }
            byte[] bytes = new byte[readStream.Length];
            readStream.Read(bytes, 0, bytes.Length);
            readStream.Close();

            request.Id = id;
            var entity = await _repository.GetSmallFileById(request);
            if (entity == null) {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            var hasType = srcFiles.FileName.LastIndexOf('.');
            hasType = Math.Max(0, hasType);
            string fileType = srcFiles.FileName.Substring(hasType);
            entity.Files = bytes;
            entity.Name = $"{srcFiles.FileName.Substring(0, hasType)}_{DateTime.Now:yyyyMMddHHmmss}{fileType}";
            entity.FileType = srcFiles.ContentType;
            entity.Size = (int)srcFiles.Length;
            // An update replaces the content, name, type and size, and resets CreateDate to the
            // current time.
            entity.CreateDate = DateTime.Now;

            await _repository.UpdateSmallFile(entity);
            if (await _repository.SaveAsync() <= 0) {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.File));
            }

            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteSmallFile")]
        public async Task<IActionResult> DeleteSmallFile(int id)
        {
            // Deletion looks the entity up by id alone, without the query values used by the other
            // endpoints.
            var entity = await _repository.GetSmallFileById(id);
            if (entity == null) {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            await _repository.DeleteSmallFile(entity);
            if (await _repository.SaveAsync() <= 0) {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.File));
            }

            return NoContent();
        }
    }
}
