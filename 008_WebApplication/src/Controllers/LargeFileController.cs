/*
 * Serves the file-object API: paged listing, single-record metadata, file content as a base64 data
 * string, zipping several stored files into one download, uploading new files, deleting records,
 * reserving empty records and later filling one with an upload. Record metadata goes through the
 * repository, where adds, updates and log entries take effect together on the following SaveAsync
 * call. File bytes go through the blob provider, which writes them to disk, opens them and builds
 * thumbnails. A Type of 0 marks content kept on disk; other records carry their bytes in the Files
 * column until first read. Uploads write the file only after the record has been saved, so a
 * failed save leaves nothing on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    [ApiController]
    [Route("api/v1/fileobjects")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class LargeFileController : Controller
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Holds file bytes on disk, opens stored files and their thumbnails, and supplies the size
        /// threshold above which thumbnails are made.
        /// </summary>
        private readonly IBlobFileProvider _blobFileProvider;

        private readonly ILargeFileRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public LargeFileController(ILogger<LargeFileController> logger,
            IBlobFileProvider blobFileProvider,
            ILargeFileRepository repository,
            IStringLocalizer stringLocalizer,
            IMapper mapper)
        {
            _logger = logger;
            _blobFileProvider = blobFileProvider;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] LargeFilePagingRequest request)
        {
            // The paging metadata goes into response headers, so the body is only the mapped list
            // of items.
            PagingResult<LargeFileEntity> data = await _repository.GetLargeFileList(request);
            Response.Headers.AddXPagination(data);
            var results = _mapper.Map<IList<ShortLargeFileResource>>(data);
            return Ok(results);
        }

        [HttpGet("{id}", Name = nameof(GetLargeFile))]
        public async Task<IActionResult> GetLargeFile(int id)
        {
            Expression<Func<LargeFileEntity, bool>> predict = e => e.Id == id;
            // The projection copies only the listed columns, so the Files column with any stored
            // bytes is not loaded just to return metadata.
            Expression<Func<LargeFileEntity, LargeFileEntity>> selector =
                e => new LargeFileEntity
                {
                    Id = e.Id,
                    Type = e.Type,
                    Name = e.Name,
                    FileType = e.FileType,
                    Size = e.Size
                };
            var entity = await _repository.GetEntityAsync<LargeFileEntity>(predict, selector, false);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            ShortLargeFileResource resource = _mapper.Map<ShortLargeFileResource>(entity);
            return Ok(resource);
        }

        [HttpGet("{id}/content")]
        public async Task<IActionResult> GetFileContent(int id, [FromQuery] int owner, int size = 0)
        {
            Expression<Func<LargeFileEntity, bool>> predict = e => e.Id == id;
            // A null selector loads the whole entity, Files included, which the database branch
            // needs; true is passed here, as in the other actions that change and save the entity
            // they load.
            var entity = await _repository.GetEntityAsync(predict, null, true);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            IFileInfo fileInfo = null;
            // Type 0 content is already on disk. Example: with size 1 and a stored size above the
            // threshold, the thumbnail is tried first; if that thumbnail is missing, the original
            // is served instead.
            if (entity.Type == 0)
            {
                if (size > 0 && entity.Size > _blobFileProvider.ThumbnailSizeThreshold)
                {
                    fileInfo = _blobFileProvider.GetThumbnailFileInfo(entity);
                }

                if (fileInfo == null || !fileInfo.Exists)
                {
                    // This flag must be taken before fileInfo is replaced by the original, because
                    // only a thumbnail that was looked up and found missing triggers rebuilding
                    // it; when no thumbnail was asked for, fileInfo is null and the flag stays
                    // false.
                    bool notExistThumbnailFile = fileInfo?.Exists == false;

                    fileInfo = _blobFileProvider.GetFileInfo(entity);
                    if (notExistThumbnailFile && fileInfo.Exists)
                    {
                        _blobFileProvider.BuildThumbnailAsync(fileInfo.PhysicalPath, 48).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                // Content still held in the database is moved to disk on this first read.
                byte[] bytes = entity.Files;
                if (bytes == null)
                {
                    _logger.LogError($"Get file of {entity.Id} form database, file is null");
                    return NotFound();
                }

                fileInfo = await _blobFileProvider.WriteFileAsync(entity.Files, entity);
                if (fileInfo != null && bytes.Length > _blobFileProvider.ThumbnailSizeThreshold
                                     && _blobFileProvider.EnableThumbnail(entity.FileType))
                {
                    // Awaited here, unlike the other thumbnail calls, so that a request with size
                    // above zero can be answered from the freshly built thumbnail.
                    await _blobFileProvider.BuildThumbnailAsync(fileInfo.PhysicalPath, 48);
                    if (size > 0)
                    {
                        fileInfo = _blobFileProvider.GetThumbnailFileInfo(entity);
                    }
                }

                // Clearing the bytes and setting Type to 0 makes later reads take the disk branch;
                // if the save changes no rows, a server error is returned even though the file was
                // already written.
                entity.Files = null;
                entity.Type = 0;
                if (await _repository.SaveAsync() <= 0)
                {
                    return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError,
                        CoreString.File));
                }
            }

            // Covers both branches: a missing original or thumbnail, and WriteFileAsync returning
            // null.
            if (fileInfo == null || !fileInfo.Exists)
            {
                return NotFound();
            }

            _logger.LogInformation($"Get blob of {entity.Id} from drive path {fileInfo.PhysicalPath}");
            using (Stream stream = fileInfo.CreateReadStream())
            {
                // The whole file is read into one buffer sized from the file length and then
                // base64 encoded, so memory use grows with file size.
                var bytes = new byte[fileInfo.Length];
                await stream.ReadAsync(bytes, 0, bytes.Length);
                string data = Convert.ToBase64String(bytes);
                
                return Ok("data: " + entity.FileType + "; base64," + data);
            }
        }

        [HttpPost("{id}/zipcontent")]
        public async Task<IActionResult> GetZipContent(int id, [FromBody] int[] list)
        {
            // An empty id list is rejected before any query is run.
            if (!list.Any())
            {
                return BadRequest();
            }

            Expression<Func<LargeFileEntity, bool>> predict = e => list.Contains(e.Id);
            // Only the columns used for locating files and naming entries are loaded; the Files
            // column is left out.
            Expression<Func<LargeFileEntity, LargeFileEntity>> selector =
                e => new LargeFileEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Name = e.Name,
                    Type = e.Type,
                    Path = e.Path
                };

            var files = await _repository.GetEntityListAsync(predict, selector, false);
            if (!files.Any())
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            UserContext userContext = ((UserPrincipal) HttpContext.User).Profile;
            // A temporary file backs the archive instead of memory; DeleteOnClose removes it once
            // FileStreamResult has sent and disposed the stream.
            var stream = new FileStream(Path.GetTempFileName(), FileMode.Open,
                FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            // Maps each original name, compared case-insensitively, to how many entries already
            // used it. Example: "a.txt", "A.TXT", "a.txt" become "a.txt", "A(1).TXT", "a(2).txt";
            // a name with no dot or only a leading dot, such as ".env", gets the suffix at the
            // end: ".env(1)".
            var nameList = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            // leaveOpen is true so disposing the archive writes its directory without closing the
            // stream, which is then rewound and returned.
            using (var zipStream = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (LargeFileEntity entity in files)
                {
                    IFileInfo fileInfo = _blobFileProvider.GetFileInfo(entity);
                    // Records whose file is missing on disk are skipped; when all are missing an
                    // empty archive is still returned.
                    if (fileInfo.Exists)
                    {
                        string name = entity.Name;
                        string fullName = entity.Name;
                        if (nameList.TryGetValue(entity.Name, out int suffix))
                        {
                            int index = name.LastIndexOf('.');
                            fullName = index > 0
                                ? $"{name.Substring(0, index)}({suffix}){name.Substring(index)}"
                                : $"{name}({suffix})";
                        }
                        else
                        {
                            suffix = 0;
                        }

                        ZipFileExtensions.CreateEntryFromFile(zipStream, fileInfo.PhysicalPath, fullName);
                        nameList[entity.Name] = suffix + 1;
                    }
                }
            }

            stream.Seek(0, SeekOrigin.Begin);
            return new FileStreamResult(stream, FileMimeType.GetMimeTypeFromExtension(".zip"))
            {
                FileDownloadName = $"files_{DateTime.Now:yyyy-MM-dd-HHmmss}.zip"
            };
        }

        [HttpPost(Name = nameof(AddLargeFile))]
        public async Task<IActionResult> AddLargeFile()
        {
            // Only the first uploaded form file is used; its length is cast to int for Size.
            var file = Request.Form.Files.FirstOrDefault();
            if (file == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.NoUploadFile));
            }

            // Files are grouped into a folder named after the local date, e.g. 20240131.
            string folder = DateTime.Now.ToString("yyyyMMdd");

            var entity = new LargeFileEntity
            {
                Name = file.FileName,
                Owner = ((UserPrincipal) HttpContext.User).Profile.Id,
                CreateDate = DateTime.Now,
                FileType = file.ContentType,
                Size = (int) file.Length,
                Path = folder,
                Type = 0
            };
            await _repository.AddLargeFile(entity);

            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.File),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            // The record and its log entry are saved together before the file is written.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.File));
            }

            IFileInfo fileInfo = await _blobFileProvider.WriteFileAsync(file, entity);
            if (fileInfo != null && file.Length > _blobFileProvider.ThumbnailSizeThreshold
                                 && _blobFileProvider.EnableThumbnail(file.ContentType))
            {
                _blobFileProvider.BuildThumbnailAsync(fileInfo.PhysicalPath, 48).ConfigureAwait(false);
            }

            var resource = _mapper.Map<ShortLargeFileResource>(entity);
            // Answers 201 with a Location header built from the GetLargeFile route.
            return CreatedAtRoute(nameof(GetLargeFile), new {entity.Id}, resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteLargeFile(int id)
        {
            // Only the Id is projected, enough to delete the record; an unknown id yields 409
            // Conflict rather than 404.
            var file = await _repository.GetEntityAsync<LargeFileEntity>(e => e.Id == id, e => new LargeFileEntity {Id = e.Id}, true);
            if (file == null)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            await _repository.DeleteEntityAsync(file);
            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.File),
                ObjectId = id,
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() < 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError,
                    CoreString.File));
            }

            return NoContent();
        }

        [HttpPost("identifier")]
        public async Task<IActionResult> CreateRecord(int n)
        {
            // Accepts 1 to 100 inclusive; 0 or 101 returns 400.
            if (n < 1 || n > 100)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The reserved records belong to the caller, which UpdateLargeField later checks
            // through Owner.
            var data = await _repository.CreateEmptyRecords(n, ((UserPrincipal) HttpContext.User).Profile.Id);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.File));
            }

            return Ok(data);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateLargeField(int id)
        {
            var file = Request.Form.Files.FirstOrDefault();
            if (file == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.NoUploadFile));
            }

            UserContext user = ((UserPrincipal) HttpContext.User).Profile;

            string folder = DateTime.Now.ToString("yyyyMMdd");

            var entity = await _repository.GetEntityAsync<LargeFileEntity>(e => e.Id == id, null, true);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            // Only a record owned by the caller whose Type is Int32.MaxValue and whose Size is not
            // positive is accepted, so a record that already holds content cannot be overwritten
            // through this action.
            if (entity.Owner != user.Id || entity.Type != Int32.MaxValue || entity.Size > 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            entity.Name = file.FileName;
            entity.FileType = file.ContentType;
            entity.Size = (int) file.Length;
            entity.Path = folder;
            // Setting Type to 0 moves the record into the disk-stored state, matching what
            // AddLargeFile creates.
            entity.Type = 0;

            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.File),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError,
                    CoreString.File));
            }

            IFileInfo fileInfo = await _blobFileProvider.WriteFileAsync(file, entity);
            if (fileInfo != null && file.Length > _blobFileProvider.ThumbnailSizeThreshold
                                 && _blobFileProvider.EnableThumbnail(file.ContentType))
            {
                _blobFileProvider.BuildThumbnailAsync(fileInfo.PhysicalPath, 48).ConfigureAwait(false);
            }

            var resource = _mapper.Map<ShortLargeFileResource>(entity);
            return CreatedAtRoute(nameof(GetLargeFile), new {entity.Id}, resource);
        }
    }
}
