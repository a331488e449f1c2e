/*
 * Serves the log area of the API: it pages stored operation logs, describes the columns a client
 * shows for them, bulk-deletes logs, and packs the runtime log folder into a downloadable zip. The
 * list and delete actions both go through the injected system repository, and the delete action
 * writes its own log entry before saving. The zip action reads the file system directly and never
 * touches the repository. Every action returns through the filters declared on the class, and the
 * delete and zip actions also go through the designer filter.
 */
using System;
using System.IO;
using Renvevio;
using Renvevio.Logging;
using Renvevio.Resources;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using WebApplication.Filters;
using System.Threading.Tasks;
using Renvevio.Interfaces;
using System.IO.Compression;
using Renvevio.Request;
using Renvevio.DomainModels;
using AutoMapper;
using System.Data;
using Microsoft.AspNetCore.Authorization;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Requires a Bearer-authenticated caller; the type filters run around every action, and
    /// IsReusable lets the framework keep one filter instance across requests.
    /// </summary>
    [ApiController]
    [Route("api/v1/logs")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class LogController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly ISystemRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;
        public LogController(ILogger<LogController> logger, IMapper mapper, ISystemRepository repository, IStringLocalizer stringLocalizer)
        {
            _logger = logger;
            _mapper = mapper;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
        }

        /// <summary>
        /// Returns one page of logs: the repository result is mapped to resources for the body,
        /// while the X-Pagination header is built from the unmapped repository result, which still
        /// carries its paging data.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] LogPagingRequest request)
        {
            // Rejects both a missing query object and failed model binding with the same localized
            // message, before any repository call.
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var result = await _repository.GetLogListAsync(request);

            var ret = _mapper.Map<System.Collections.Generic.IList<LogResource>>(result);
            Response.Headers.AddXPagination(result);
            return Ok(ret);
        }

        [HttpGet("structure")]
        public async Task<IActionResult> Structure()
        {
            // Awaits a completed task only so the method keeps its async signature; nothing here
            // does I/O.
            await Task.CompletedTask;

            // The post-increment gives the seven entries Seq values 0 through 6, which match their
            // Id values; inserting an entry shifts every later Seq by one.
            int seq = 0;
            var ret = new System.Collections.Generic.List<PropertyEntry>()
            {
                new PropertyEntry()
                {
                    Id    = 0,
                    Seq   = seq++,
                    Display = true,
                    DataType = DbType.String,
                    Name   = "id",
                    NativeName = "ID"
                },
                new PropertyEntry()
                {
                    Id    = 1,
                    Seq   = seq++,
                    Display = true,
                    DataType = DbType.String,
                    Name   = "userName",
                    NativeName = "用户名"
                },
                new PropertyEntry()
                {
                    Id    = 2,
                    Seq   = seq++,
                    Display = true,
                    DataType = DbType.DateTime,
                    Name   = "logDateTime",
                    NativeName = "发生时间"
                },
                new PropertyEntry()
                {
                    Id    = 3,
                    Seq   = seq++,
                    Display = true,
                    DataType = DbType.String,
                    Name   = "address",
                    NativeName = "来源地址"
                },
                new PropertyEntry()
                {
                    Id    = 4,
                    Seq   = seq++,
                    Display = true,
                    DataType = DbType.String,
                    Name   = "operation",
                    NativeName = "操作描述"
                },
                new PropertyEntry()
                {
                    Id    = 5,
                    Seq   = seq++,
                    Display = true,
                    DataType = DbType.String,
                    Name   = "objectName",
                    NativeName = "关联对象"
                },
                new PropertyEntry()
                {
                    Id    = 6,
                    Seq   = seq++,
                    Display = true,
                    DataType = DbType.Int32,
                    Name   = "objectId",
                    NativeName = "对象标识"
                }
            };
            return Ok(ret);
        }

        /// <summary>
        /// 批量删除日志记录,根据发生事件批量删除
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete]
        public async Task<IActionResult> DeleteLog([FromBody] LogPagingRequest request)
        {
            // Converts the cut-off to UTC before deletion; a value whose Kind is Unspecified is
            // treated as local time by ToUniversalTime.
            request.FromDate = request.FromDate.ToUniversalTime();
            await _repository.DeleteLog(request);

            // The deletion is recorded as a system log entry, which is added before SaveAsync so
            // the deletion and its log entry go through the same save call.
            var entity = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Log),
            };

            await _repository.AddSystemLog(entity);

            // A save count of zero or less is reported as a server error even though the delete
            // call has already been issued.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Log));
            }
            return Ok();
        }

        /// <summary>
        /// 获取系统运行日志zip包
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("runtime")]
        public IActionResult GetRuntimeLogZipFile()
        {
            // The stream is not disposed here: it is handed to FileStreamResult, which disposes it
            // after the response is written.
            var memoryStream = new MemoryStream();
            // leaveOpen is true so that disposing the archive, which writes the zip's central
            // directory, does not close the memory stream; the archive must be disposed before the
            // stream is rewound and returned.
            using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                // The folder is resolved against the process's current directory; if it does not
                // exist the response is a valid but empty zip.
                var path = Path.Combine(Directory.GetCurrentDirectory(), "log");
                if (Directory.Exists(path))
                {
                    foreach (var logFile in Directory.EnumerateFiles(path))
                    {
                        var entryName = Path.GetFileName(logFile);
                        // Each file gets its own try, so a file that cannot be read is skipped
                        // with a warning and the remaining files are still packed.
                        try
                        {
                            archive.CreateEntryFromFile(logFile, entryName);
                        }
                        catch (Exception e)
                        {
                            _logger.LogWarning(e, "exception occurs when create zip entry from file " + entryName);
                        }
                    }
                }
            }

            // Rewinds to the start so the result streams the whole archive rather than nothing.
            memoryStream.Seek(0, SeekOrigin.Begin);
            // The download name embeds the server's local date in yyyy-MM-dd form.
            return new FileStreamResult(memoryStream, FileMimeType.GetMimeTypeFromExtension(".zip"))
            {
                FileDownloadName = string.Format("runtimelog_{0:yyyy-MM-dd}.zip", DateTime.Now)
            };
        }
    }
}
