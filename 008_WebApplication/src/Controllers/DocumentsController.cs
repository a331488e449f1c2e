/*
 * Serves stored document files and accepts save callbacks for them. GetDocument parses the numeric
 * file id, rejects callers that have no user id or use the designer client, and checks Modify
 * permission on the given template and record. It then looks up the LargeFileEntity metadata and
 * streams the blob that IBlobFileProvider resolves for it. SaveDocument takes a JSON callback with
 * an integer status; only status 6 acts, downloading the file from the supplied url and writing it
 * over the entity's blob through the same provider.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace WebApplication.Controllers
{
    /// <summary>
    /// 节点文档
    /// </summary>
    [ApiController]
    [Route("api/v1/documents")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class DocumentsController : ControllerBase
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Metadata store for LargeFileEntity rows; the blob provider maps each entity to its
        /// stored file.
        /// </summary>
        private readonly ILargeFileRepository _repository;
        private readonly IBlobFileProvider _blobFileProvider;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="stringLocalizer"></param>
        /// <param name="repository"></param>
        /// <param name="blobFileProvider"></param>
        public DocumentsController(
            ILogger<DocumentsController> logger,
            IStringLocalizer stringLocalizer,
            ILargeFileRepository repository,
            IBlobFileProvider blobFileProvider
        )
        {
            this._logger = logger;
            this._stringLocalizer = stringLocalizer;
            this._repository = repository;
            this._blobFileProvider = blobFileProvider;
        }

        /// <summary>
        /// 获取正文
        /// </summary>
        /// <param name="id"></param>
        /// <param name="recordId"></param>
        /// <param name="templateId"></param>
        /// <param name="templateRepository"></param>
        /// <returns></returns>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetDocument(
            string id,
            [FromQuery] int templateId,
            [FromQuery] int recordId,
            [FromServices] ITemplateRepository templateRepository
        )
        {
            // An id such as "12a" fails the parse and gets 400 before any permission or metadata
            // lookup.
            if (!int.TryParse(id, out var fileId))
            {
                this._logger.LogWarning($"BadRequest of non-integer parameter, id = {id}");
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var userId = HttpContext.User.GetUserId();
            // A user id of 0 and the designer client id both get 400 here.
            if (userId == 0 || "designer" == HttpContext.User.GetClientId())
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Any nonzero result from the permission check is returned as 409 Conflict.
            var ret = await templateRepository.ValidatePermission(userId, (int)FormOperation.Modify, templateId, recordId);
            if (ret != 0)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.ViewByPermissionConflict, CoreString.File));
            }

            // Metadata and blob are checked separately: a missing row and a missing file both give
            // 404, with different log messages.
            var entity = await _repository.GetEntityAsync<LargeFileEntity>(e => e.Id == fileId);
            if (entity == null)
            {
                this._logger.LogWarning($"Document metadata of id = {id} not found");
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            var file = this._blobFileProvider.GetFileInfo(entity);
            if (!file.Exists)
            {
                this._logger.LogWarning($"Document blob of id = {id} not found at path {file.PhysicalPath}");
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.File));
            }

            // The read stream is handed to a FileStreamResult, which disposes it after the
            // response is written; FileType becomes the Content-Type and Name the download file
            // name.
            return File(file.CreateReadStream(), entity.FileType, entity.Name);
        }

        /// <summary>
        /// 回调保存
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        /// <param name="httpClientFactory"></param>
        /// <returns></returns>
        [NonAction]
        public async Task<IActionResult> SaveDocument(string id, [FromBody] JObject data, [FromServices] IHttpClientFactory httpClientFactory)
        {
            // [NonAction] keeps MVC from routing this method, so it runs only when called
            // directly.
            await Task.CompletedTask;

            // A null body, a missing status, or a status that is not a JSON integer (for example
            // "6" as a string) gets 400; every other input ends with {"error":0}.
            if (data == null || !data.TryGetValue("status", out var statusToken) || statusToken?.Type != JTokenType.Integer)
            {
                this._logger.LogWarning($"BadRequest parameter for document operation, id = {id}, data = {data}");
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var result = new JObject
            {
                ["error"] = 0
            };

            // Statuses 1 to 4, and any value not listed, do nothing; only 6 leads to the download
            // and write.
            switch (statusToken.Value<int>())
            {
                case 1:
                    // 编辑中不保存
                    break;
                case 2:
                case 3:
                    break;
                case 4:
                    break;

                case 6:
                    // The parse result is ignored, so a non-numeric id leaves fileId at 0 and the
                    // lookup runs with Id 0.
                    int.TryParse(id, out var fileId);
                    // tracking: false reads the row without change tracking; the entity is only
                    // passed to the blob writer and is not saved back.
                    var entity = await _repository.GetEntityAsync<LargeFileEntity>(e => e.Id == fileId, selector: null, tracking: false);
                    var entityMiss = entity == null;
                    if (entityMiss)
                    {
                        this._logger.LogWarning("Document meta data of id = {id} not found, ignore save operation");
                    }

                    // The url must be a JSON string. urlMiss is also true whenever the entity is
                    // missing, so the url warning is logged in that case too.
                    var urlMiss = entityMiss | (!data.TryGetValue("url", out var urlToken) || urlToken.Type != JTokenType.String);
                    if (urlMiss)
                    {
                        this._logger.LogWarning($"Document remote download url not found, ignore save operation");
                    }

                    if (!(entityMiss || urlMiss))
                    {
                        try
                        {
                            var client = httpClientFactory.CreateClient();
                            var request = new HttpRequestMessage(HttpMethod.Get, urlToken.Value<string>());
                            var response = await client.SendAsync(request);
                            this._logger.LogInformation($"Document download, request.url={request.RequestUri}, response.statuscode={response.StatusCode}");
                            // A non-success status is only logged: the blob is left unchanged and
                            // the caller still gets error 0.
                            if (response.IsSuccessStatusCode)
                            {
                                using var stream = await response.Content.ReadAsStreamAsync();
                                // The using declaration disposes the response stream after the
                                // write completes.
                                await this._blobFileProvider.WriteFileAsync(stream, entity);
                            }
                        }
                        catch (Exception e)
                        {
                            // Download and write failures are logged as warnings and do not change
                            // the response.
                            this._logger.LogWarning(e, $"Download remote document failed");
                        }
                    }

                    break;
            }

            return Ok(result);
        }
    }
}
