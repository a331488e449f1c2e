/*
 * Serves the template hyperlink REST endpoints: read, create, update, delete, display order,
 * state, and the data for a link's form window. Only records whose HyperLinkType is HyperLink are
 * handled, except in the order and form endpoints. Write endpoints check that the record exists
 * and check the caller's rights on the owner, then stage the change on the repository and commit
 * it with SaveAsync. Create and update also check that the name is unique within the owner and
 * parse the filter expression, then stage a compress step and a system log entry. Reads turn the
 * stored compressed filter back into text before mapping the entity to a resource.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using WebApplication.Filters;
using WebApplication.Models;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;

namespace WebApplication.Controllers
{
    /// <summary>
    /// 实体关联控制器
    /// </summary>
    [ApiController]//强制使用模型验证
    [Route("api/v1/templatelinks")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class TemplateLinkController : Controller
    {
        private readonly ILogger                  _logger;
        private readonly ITemplateRelationRepository _repository;
        /// <summary>
        /// Checks the current user's rights on an owner; a non-null result is a message that the
        /// endpoints return as 409 Conflict.
        /// </summary>
        private readonly ICredentialRepository       _credential;
        private readonly IStringLocalizer          _stringLocalizer;
        private readonly IMapper                   _mapper;

        public TemplateLinkController(ILogger<TemplateConnectController> logger, ITemplateRelationRepository repository, 
                                      ICredentialRepository credential, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// 获取实体级关联
        /// </summary>
        /// <remarks>返回指定编号的实体级关联</remarks>
        /// <param name="id">关联编号</param>
        /// <param name="translator"></param>
        /// <returns>一个实体级关联</returns> 
        [HttpGet("{id}", Name = nameof(GetTemplateLink))]
        public async Task<IActionResult> GetTemplateLink(int id, [FromServices]IExpressionTreeReverseTranslator translator)
        {
            // Rejects zero and negative ids before any repository call.
            if (id <= 0)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            // The existence check filters on HyperLinkType, so a record of another link type with
            // the same id is reported as not found.
            if (!await _repository.CheckConflictAsync<TemplateHyperLinkEntity>(e => e.Id == id && e.HyperLinkType == (int)HyperLinkType.HyperLink))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateLink));


            var entity = await _repository.GetTemplateLinkAsync(id, false);

            // Only a record with a stored AST has a filter to restore: the ExecFilter part is
            // decompressed first, then the injected translator turns it back into editable text
            // before mapping.
            if (entity.ExecAstExpression != null)
            {
                await _repository.DecompressEntityAsync(entity, (int)ExpressionPart.ExecFilter);
                await _repository.ReverseEntityAsync(entity, translator);
            }

            var connectResource = _mapper.Map<TemplateConnectResource>(entity);

            return Ok(connectResource);
        }

        /// <summary>
        /// 创建实体级关联
        /// </summary>
        /// <remarks>创建一条实体级关联信息</remarks>
        /// <param name="connectResource">关联信息</param>
        /// <returns>创建的关联</returns>
        /// <response code="201">创建关联成功</response>
        [HttpPost(Name = nameof(AddTemplateLink))]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> AddTemplateLink([FromBody] TemplateConnectResource connectResource)
        {
            // Mapping copies client input. Id is reset to 0 so a client-supplied id never selects
            // an existing row, and the type is forced so this endpoint only creates HyperLink
            // records.
            var entity = _mapper.Map<TemplateHyperLinkEntity>(connectResource);
            entity.Id = 0;
            entity.HyperLinkType = (int)HyperLinkType.HyperLink;

            if (string.IsNullOrWhiteSpace(entity.FromField))
                return BadRequest("触发字段不能为空");

            // FromField is a comma-separated list of field ids: "3,,7" gives [3, 7] because empty
            // entries are dropped, and " 5" parses because int.Parse allows surrounding
            // whitespace. A token such as "a" throws FormatException out of the action.
            entity.Fields = entity.FromField.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                            .Select(int.Parse).ToList();

            // PreviewFields is only replaced when PreviewField has content; otherwise it keeps
            // whatever the mapper produced.
            if (!string.IsNullOrWhiteSpace(entity.PreviewField))
                entity.PreviewFields = entity.PreviewField
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(int.Parse).ToList();

            // The cast throws InvalidCastException if the authenticated principal is not a
            // UserPrincipal.
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            // Rights are checked against the owner taken from the request body.
            var mask = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template, TimeSpan.Zero);
            if (mask != null)
                return Conflict(mask);

            // The name must be unique among HyperLink records of the same owner. Here Id is 0, so
            // the Id clause only leaves out a row whose id is 0.
            if (await _repository.CheckConflictAsync<TemplateHyperLinkEntity>(
                     e => e.Id != entity.Id && e.Name == entity.Name && e.Owner == entity.Owner && e.HyperLinkType == (int)HyperLinkType.HyperLink))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.TemplateLink));

            // A blank ExecFilter skips parsing. Otherwise ParseEntityAsync returns a non-empty
            // message when the expression is rejected, and the endpoint answers 409 before
            // anything is staged.
            if (!string.IsNullOrWhiteSpace(entity.ExecFilter))
            {
                mask = await _repository.ParseEntityAsync(entity);

                if (!string.IsNullOrEmpty(mask))
                    return Conflict(mask);
            }

            // Add, compress and log are staged in this order, and the single SaveAsync below
            // commits them. A count of zero or less becomes a server error response.
            await _repository.AddTemplateLinkAsync(entity);

            await _repository.CompressEntityAsync(entity);

            LogEntity log;

            await _repository.AddSystemLog(log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.TemplateLink),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            });

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.TemplateLink));

            // The entity is mapped again after saving so the response carries the stored values,
            // including the assigned Id.
            connectResource = _mapper.Map<TemplateConnectResource>(entity);

            _logger.LogInformation("template link {id} {name} create by {uid} {username} in {solution}", connectResource.Id,
                                    connectResource.Name, profile.Id, profile.Name, profile.Solution);

            // The Location header points at GetTemplateLink with the new id.
            return CreatedAtRoute(nameof(GetTemplateLink), new { id = entity.Id }, connectResource);
        }

        /// <summary>
        /// 删除实体级关联
        /// </summary>
        /// <remarks>删除指定编号的实体级关联</remarks>
        /// <param name="id">关联编号</param>
        /// <returns></returns> 
        [HttpDelete("{id}", Name = nameof(DeleteTemplateLink))]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> DeleteTemplateLink(int id)
        {
            // Same HyperLink-only existence check as the read endpoint.
            if (!await _repository.CheckConflictAsync<TemplateHyperLinkEntity>(e => e.Id == id && e.HyperLinkType == (int)HyperLinkType.HyperLink))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateLink));

            var entity = await _repository.GetTemplateLinkAsync(id, false);

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            // Rights are checked against the owner stored on the record, not against client input.
            var mask = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template, TimeSpan.Zero);
            if (mask != null)
                return Conflict(mask);

            // The delete and its system log entry are both only staged until SaveAsync runs.
            await _repository.DeleteTemplateLinkAsync(entity);

            await _repository.AddSystemLog(new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.TemplateLink),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            });

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.TemplateLink));

            _logger.LogInformation("template link {id} {name} delete by {uid} {username} in {solution}",
                                   entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }


        /// <summary>
        /// 更新实体级关联
        /// </summary>
        /// <remarks>编辑一条实体级关联信息</remarks>
        /// <param name="id">关联编号</param>
        /// <param name="connectResource">关联信息</param>
        /// <returns></returns> 
        [HttpPut("{id}", Name = nameof(UpdateTemplateLink))]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateTemplateLink(int id, [FromBody] TemplateConnectResource connectResource)
        {
            // A missing body or failed model validation returns 400 before any repository access.
            if (connectResource == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            // Existence also requires the body's Owner to match the stored owner. A body naming
            // another owner gets 404, which keeps the rights check below tied to the record's real
            // owner.
            if (!await _repository.CheckConflictAsync<TemplateHyperLinkEntity>(e => e.Id == id && e.HyperLinkType == (int)HyperLinkType.HyperLink && e.Owner == connectResource.Owner))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateLink));

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<TemplateHyperLinkEntity>(connectResource);
            // The route id overrides any id in the body.
            entity.Id = id;

            // Field lists are parsed exactly as in AddTemplateLink, with the same blank check and
            // the same FormatException on non-numeric tokens.
            if (string.IsNullOrWhiteSpace(entity.FromField))
                return BadRequest("触发字段不能为空");

            entity.Fields = entity.FromField.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                            .Select(int.Parse).ToList();

            if (!string.IsNullOrWhiteSpace(entity.PreviewField))
                entity.PreviewFields = entity.PreviewField
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(int.Parse).ToList();

            var mask = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template, TimeSpan.Zero);
            if (mask != null)
                return Conflict(mask);
            // The record itself is excluded from the name check through Id != entity.Id, so
            // renaming to its own current name is allowed.
            if (await _repository.CheckConflictAsync<TemplateHyperLinkEntity>(
                    e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name && e.HyperLinkType == (int)HyperLinkType.HyperLink))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.TemplateLink));

            // Parsing happens before anything is staged, so a rejected expression leaves the
            // stored record untouched.
            if (!string.IsNullOrWhiteSpace(entity.ExecFilter))
            {
                mask = await _repository.ParseEntityAsync(entity);

                if (!string.IsNullOrEmpty(mask))
                    return Conflict(mask);
            }

            // Update, compress and log are staged in this order and committed together by
            // SaveAsync.
            await _repository.UpdateTemplateLinkAsync(entity);

            await _repository.CompressEntityAsync(entity); 

            await _repository.AddSystemLog(new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.TemplateLink),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            });

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateLink));

            _logger.LogInformation("template link {id} {name} update by {uid} {username} in {solution}",
                                   entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        /// <summary>
        /// 更新实体级关联显示顺序
        /// </summary>
        /// <remarks>编辑一条或一组实体级关联显示顺序的信息</remarks>
        /// <param name="id">关联编号</param>
        /// <param name="request">显示顺序</param>
        /// <returns></returns> 
        [HttpPut("{id}/seq", Name = nameof(UpdateTemplateLinkSeq))]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateTemplateLinkSeq(int id, [FromBody] ShortTemplateConnectResource request)
        {
            // This existence check matches only id and owner, without the HyperLinkType filter the
            // other endpoints use.
            if (!await _repository.CheckConflictAsync<TemplateHyperLinkEntity>(e => e.Id == id && e.Owner == request.Owner))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateLink));

            // The route id is written into the request before mapping so the entity targets the
            // routed record.
            request.Id = id;

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<TemplateHyperLinkEntity>(request);

            var mask = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template, TimeSpan.Zero);
            if (mask != null)
                return Conflict(mask);

            // Only the display order is staged here, with no system log entry.
            await _repository.UpdateTemplateLinkSeqAsync(entity);

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateLink));

            // Name is whatever the mapper copied from the short request, so the log line may show
            // it empty.
            _logger.LogInformation("template link {id} {name} set {seq} by {uid} {username} in {solution}",
                                   entity.Id, entity.Name, entity.Seq, profile.Id, profile.Name, profile.Solution);

            return Ok();
        }

        /// <summary>
        /// 获取链接窗口数据
        /// </summary>
        /// <remarks>返回指定实体级关联的数据</remarks>
        /// <param name="id">关联编号</param>
        /// <param name="recordId">记录编号</param>
        /// <param name="index">跳转记录的索引</param>
        /// <param name="data">参数</param>
        /// <param name="templateRepository">模板库</param>
        /// <returns>窗体和数据信息</returns>
        [HttpPost("{id}/forms")]
        public async Task<IActionResult> GetTemplateLinkForm(int id, [FromQuery] int recordId, [FromQuery] int index, [FromBody] JObject data,
                                                             [FromServices] ITemplateRepository templateRepository)
        {
            // Either a positive recordId or a JSON body is required; a non-positive recordId with
            // a body is accepted.
            if (recordId <= 0 && data == null)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            // A null entity becomes 404 here. Unlike the other endpoints, there is no existence
            // call first and no HyperLinkType filter.
            var entity = await _repository.GetTemplateLinkAsync(id, false);

            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateLink));

            // The projections limit which sheet and field columns are loaded for building the
            // form.
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName
            };

            Expression<Func<DataFieldEntity, DataFieldEntity>>  fieldSelector = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Name = e.Name,
                Column = e.Column,
                OrderBy = e.OrderBy,
                BaseType = e.BaseType,
                FieldLength = e.FieldLength,
                Scale = e.Scale,
                NormalizedId = e.NormalizedId
            };

            // Because && binds tighter than ||, this selects master sheets owned by the link's
            // owner or its template, plus the sheet whose Id is FromSheet. Example: Owner=5,
            // TemplateId=9, FromSheet=null gives master sheets of 5 or 9, plus any sheet with Id
            // 0.
            Expression<Func<DataSheetEntity, bool>> where = e => e.Type == (int)DataSheetType.Master && (e.Owner == entity.Owner || e.Owner == entity.TemplateId) || e.Id == (entity.FromSheet ?? 0);

            var dataSheet = await templateRepository.GetTemplateSheetAndFields(where, sheetSelector, fieldSelector);

            // With no matching sheets there is nothing to build the form from, so the request is
            // treated as a parameter error.
            if (!dataSheet.Any())
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            // A negative recordId becomes 0, as in recordId=-3 → 0. The index is passed on only
            // when the link has a FromSheet, otherwise it is 0.
            var request = new LinkFormRequest
            {
                RecordId = recordId > 0 ? recordId : 0,
                Index = entity.FromSheet.HasValue ? index : 0,
                Param = data,
                DataSheets = dataSheet
            };

            // The repository builds the form and data payload, which is returned as-is.
            object resource = await _repository.GetLinkFormAsync(entity, request);

            return Ok(resource);
        }

        /// <summary>
        /// 更新实体级关联的状态
        /// </summary>
        /// <remarks>激活或挂起指定实体级关联的状态</remarks>
        /// <param name="id">实体级关联编号</param>
        /// <param name="state">数据表单状态 0=未激活,1=已激活，2=已挂起</param>
        /// <returns></returns> 
        [HttpPut("{id}/state")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateTemplateLinkState(int id, [FromQuery] int state)
        {
            // HyperLink-only existence check, then the record is loaded to get its stored owner
            // for the rights check.
            if (!await _repository.CheckConflictAsync<TemplateHyperLinkEntity>(e => e.Id == id && e.HyperLinkType == (int)HyperLinkType.HyperLink))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateLink));

            var entity = await _repository.GetTemplateLinkAsync(id, false);

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var mask = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template, TimeSpan.Zero);
            if (mask != null)
                return Conflict(mask);

            // The state value is passed to the repository as given; this action does not
            // range-check it.
            await _repository.PatchTemplateLinkAsync(id, state);

            // The save count is not inspected here, so 200 is returned once SaveAsync completes
            // without throwing.
            await _repository.SaveAsync();
            return Ok();
        }
    }
}
