/*
 * Serves the data sheet endpoints of the web API. Every request needs a JWT-authenticated user and
 * passes through the token and known-exception filters. Each action checks its input and the
 * target's existence through the repositories, then maps entities to resource types with
 * AutoMapper. Failures return localized messages as 400, 404 or 409 responses. The field update
 * action runs in a fixed order: validate, check existence and names, check the credential, merge
 * the fields, write the sheet and table, then save once through the data sheet repository.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebApplication.Filters;
using WebApplication.Models;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using Renvevio.Services;

namespace WebApplication.Controllers
{
    [ApiController]
    [Route("api/v1/datasheets")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataSheetController : Controller
    {
        private readonly IDataSheetRepository _repository;
        private readonly ITemplateRepository _templateRepository;
        private readonly ICredentialRepository _credential;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public DataSheetController(IDataSheetRepository repository, ITemplateRepository templateRepository, ICredentialRepository credential, 
            IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _repository = repository;
            _templateRepository = templateRepository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        [HttpGet]
        public async Task<IActionResult> Index([FromQuery]SheetPagingRequest request)
        {
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // Paging and filtering are done by the template repository.
            var sheets = await _templateRepository.GetTemplateSheets(request);

            // The X-Pagination header is only added for a positive page size.
            if (request.PageSize > 0)
            {
                Response.Headers.AddXPagination(sheets);
            }
            // Detail chooses between the short node view and the full sheet resource.
            if (!request.Detail)
            {
                var sheetsView = _mapper.Map<IList<NodeDataSheetResource>>(sheets);
                return Ok(sheetsView);
            }
            else
            {
                var sheetsDetailView = _mapper.Map<IList<DataSheetResource>>(sheets);
                return Ok(sheetsDetailView);
            }
        }

        [HttpGet("{id}/datafields")]
        public async Task<IActionResult> GetSheetFields(int id)
        {
            // CheckConflictAsync works here as an existence test: it is true when some sheet
            // matches the predicate.
            var check = await _templateRepository.CheckConflictAsync<DataSheetEntity>(e => e.Id == id);

            if (!check)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Sheet));
            }
            var fields = await _templateRepository.GetSheetFields(id);
            var fieldsView = _mapper.Map<IList<ShortDataFieldResource>>(fields);

            return Ok(fieldsView);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/datafields")]
        public async Task<IActionResult> UpdateTemplateMasterFields(int id, [FromBody]DataSheetUpdateResource updateResource, [FromServices] ITemplateBuilder builder)
        {
            if (updateResource == null ||
                !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // An id of 0 means a new sheet is being created. Creating a Master-type sheet through
            // this endpoint is refused.
            if (id == 0 && updateResource.Type == (int)DataSheetType.Master)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Owner is the id of the template the sheet belongs to.
            var checkTemplate = await _templateRepository.CheckConflictAsync<TemplateEntity>(e => e.Id == updateResource.Owner);

            if (!checkTemplate)
            {
                var response = _stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template);
                return NotFound(response);
            }
            if (id != 0)
            {
                // An existing sheet must belong to the template named in the request, not just
                // exist.
                var checkSheet = await _templateRepository.CheckConflictAsync<DataSheetEntity>(e => e.Id == id && e.Owner == updateResource.Owner);

                if (!checkSheet)
                {
                    var response = _stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Sheet);
                    return NotFound(response);
                }
            }
            else
            {
                // The predicate has no Owner filter, so a new sheet's name must be unique across
                // all sheets.
                var checkSheet = await _templateRepository.CheckConflictAsync<DataSheetEntity>(e => e.Name == updateResource.Name);

                if (checkSheet)
                {
                    var response = _stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Sheet);
                    return Conflict(response);
                }
            }
            // The cast throws if the authenticated principal is not a UserPrincipal.
            var uid = ((UserPrincipal)HttpContext.User).Profile.Id;
            var credential = await _credential.Validate(uid, updateResource.Owner, CredentialType.Template, TimeSpan.Zero);

            // A non-null result from Validate refuses the change, and that result becomes the 409
            // body.
            if (credential != null)
            {
                return Conflict(credential);
            }
            var sheetEntity = _mapper.Map<DataSheetEntity>(updateResource);

            if (id == 0)
            {
                // A new sheet gets Seq = int.MaxValue, so it sorts after every sheet with a
                // smaller sequence.
                sheetEntity.State = true;
                sheetEntity.Created = true;
                sheetEntity.CreateUser = uid;
                sheetEntity.CreateDate = DateTime.Now;
                sheetEntity.Seq = int.MaxValue;
            }
            else
            {
                // On update, the mapped Children are only the fields to append.
                var addFields = sheetEntity.Children;

                var existingFields = await _templateRepository.GetSheetFields(id);

                var name = string.Empty;

                // Any stops at the first match, so name holds the duplicate's name. For example,
                // with existing fields A and B and added fields C and B, the loop stops at B and
                // name is "B".
                if (addFields.Any(f =>
                {
                    name = f.Name;

                    return existingFields.Any(p => p.Name == f.Name);
                }))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameExist, name));
                }
                // Existing fields come first, then the new ones. Only TableRange and the merged
                // fields are taken from the request; the stored sheet keeps all its other values.
                var fields = new List<DataFieldEntity>(existingFields);
                fields.AddRange(addFields);
                var oldSheet = await _templateRepository.GetTemplateSheetsById(id);
                oldSheet.TableRange = sheetEntity.TableRange;
                oldSheet.Children = fields;
                sheetEntity = oldSheet;
            }
            sheetEntity.RowState = id == 0 ? RowState.Added : RowState.Modified;
            // The shared attribute fixer expects a sequence, so the single sheet is wrapped in a
            // one-element sequence.
            TemplateController.FixDataFieldAttributes(Enumerable.Repeat(sheetEntity, 1));
            await _templateRepository.UpdateSheetFields(sheetEntity, builder);

            // This check runs after UpdateSheetFields but before UpdateTemplateTable and
            // SaveAsync. A field named like the sheet therefore returns 409 without saving.
            if (sheetEntity.Children.Any(e => e.Name == sheetEntity.Name))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.FieldNameConflict, sheetEntity.Name));
            }
            await _templateRepository.UpdateTemplateTable(sheetEntity);

            // A save that reports zero or fewer affected rows is returned as a server error.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Sheet));
            }
            // Only children whose NormalizedId is 0 are kept for the response.
            sheetEntity.Children = new List<DataFieldEntity>(sheetEntity.Children.Where(e => e.NormalizedId == 0));

            // An update returns only the newly added fields, while a creation returns the whole
            // sheet resource. The object cast lets the conditional operator join the two result
            // types.
            return Ok(sheetEntity.RowState == RowState.Modified ? _mapper.Map<IEnumerable<DataFieldResource>>(sheetEntity.Children.Where(f => f.RowState == RowState.Added)) : (object)_mapper.Map<DataSheetResource>(sheetEntity));
        }

        [HttpGet("{id}/reference")]
        public async Task<IActionResult> CheckDataSheetReference(int id)
        {
            // A missing sheet returns 404. Otherwise the repository returns the reference text.
            var sheet = await _repository.GetDataSheetById(id);

            if (sheet == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Sheet));
            }
            var reference = await _repository.CheckSheetReference(sheet);

            // An empty or whitespace reference means nothing refers to the sheet, so the result is
            // 204. Any other text is returned as a 409 body.
            if (string.IsNullOrWhiteSpace(reference))
            {
                return NoContent();
            }
            return Conflict(reference);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/apiparams")]
        public async Task<IActionResult> GetApiSourceParam(int id)
        {
            // The projection loads only the Id of the sheet's API call.
            var api = await _repository.GetEntityAsync<ApiCallEntity>(e => e.SheetId == id, e => new ApiCallEntity { Id = e.Id });

            if (api == null)
            {
                // A sheet with no API call returns an empty array with 200, not 404.
                return Ok(Array.Empty<ApiCallParameterResource>());
            }
            // Parameters located in the request content are left out, so only the remaining
            // locations are listed.
            const ParamLocationType body = ParamLocationType.Content;
            var busiMetas = await _repository.GetEntityListAsync<ApiCallParameterEntity>(e => e.Owner == api.Id && e.Location != body);

            return Ok(_mapper.Map<IList<ApiCallParameterResource>>(busiMetas));
        }
    }
}
