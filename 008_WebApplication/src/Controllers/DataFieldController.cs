/*
 * Serves HTTP endpoints under api/v1/datafields for a data field's spec summary, reference check,
 * spec validation, spec read, upsert and delete, option conditions, and Excel formula. Write
 * actions first call ValidateTemplateEditState, which finds the field's template and checks the
 * caller's credential on it. They then map the body to an entity, change it through the repository
 * and call SaveAsync. Finally they add a system log and save again. CheckAstExpressionAsync
 * decides whether a spec's expressions go through parsing; with its flag set, it also requires the
 * master spec row to carry an AstQuery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.DomainModels;
using System.Linq.Expressions;
using Renvevio.Resources;
using Microsoft.Extensions.Logging;
using AutoMapper;
using WebApplication.Filters;
using WebApplication.Models;
using Microsoft.AspNetCore.Mvc;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action needs a Bearer-authenticated user and runs through the token and
    /// known-exception filters. Spec and formula actions add the designer filter on top.
    /// </summary>
    [ApiController]
    [Route("api/v1/datafields")]
    [Produces("application/json")]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataFieldController : Controller
    {
        /// <summary>
        /// Injected once per controller instance. _credential is used only by
        /// ValidateTemplateEditState, and _templateRepository only by Index and that check.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IDataFieldRepository _repository;
        private readonly ITemplateRepository _templateRepository;
        private readonly ICredentialRepository _credential;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public DataFieldController(ILogger<DataFieldController> logger,
            IDataFieldRepository repository,
            ITemplateRepository templateRepository,
            ICredentialRepository credential,
            IStringLocalizer stringLocalizer,
            IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _templateRepository = templateRepository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// 已定义的规格摘要
        /// </summary>
        /// <returns></returns>
        [HttpGet("{id}/summary")]
        public async Task<IActionResult> Index() {
            // Each defined field spec is mapped to a summary resource first and then grouped in
            // memory by the mapped Type, giving one entry per distinct Type with its list.
            var list = await _templateRepository.GetFieldSpecList();
            var resource = _mapper.Map<IList<DataSpecSummaryResource>>(list)
                .GroupBy(x => x.Type)
                .Select(x => new DataFieldSpecSummaryResource {
                    Type = x.Key,
                    List = x.ToList()
                });

            return Ok(resource);
        }

        /// <summary>
        /// 检查字段是否有记录引用
        /// </summary>
        /// <returns></returns>
        [HttpGet("{id}/reference")]
        public async Task<IActionResult> CheckFieldReference(int id)
        {
            // A missing field gives 404. Otherwise an empty or whitespace message from
            // CheckDataFieldReference means no references (204), and any other text is returned as
            // a 409.
            var list = await _repository.GetDataFieldById(id);
            if (list == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Field));

            var result = await _repository.CheckDataFieldReference(list);
            if (string.IsNullOrWhiteSpace(result))
                return NoContent();
            return Conflict(result);
        }

        /// <summary>
        /// 检查字段规格表达式，合法则返回成功，不合法则返回对应的消息
        /// </summary>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/dataspeccheck")]
        public async Task<IActionResult> CheckFieldSpecCommand(int id,
            [FromBody]TemplateFieldSpecResource resource,
            [FromServices]IDataSpecRepository dataSpecRepository)
        {
            // Returns 200 with nothing checked when CheckAstExpressionAsync rejects the spec type
            // or its master row, or when both SpecFilter and ExeCondition are blank. Only then
            // does the stricter check run.
            var fieldSpec = _mapper.Map<TemplateFieldSpecEntity>(resource);
            if (!await CheckAstExpressionAsync(fieldSpec) ||
                (string.IsNullOrWhiteSpace(fieldSpec.SpecFilter) && string.IsNullOrWhiteSpace(fieldSpec.ExeCondition)))
            {
                return Ok();
            }

            string result = null;
            // With the flag set, the master spec must also have an AstQuery. For Tree and
            // TableList types the first call passed without a lookup, so this is the first time
            // those master rows are queried.
            if (!await CheckAstExpressionAsync(fieldSpec, true))
            {
                // 主规格不支持AST
                return Conflict(_stringLocalizer.GetString(LoggingEvents.FieldDataSpecNotSupportAst));
            }

            // 解析表达式
            result = await _repository.ParseEntityAsync(fieldSpec);
            // A non-null string from either repository call is an error message sent back as 409.
            // The AST command check runs only after parsing has succeeded.
            if (result != null)
                return Conflict(result);

            result = await _repository.CheckFieldSpecAstCommandAsync(fieldSpec, dataSpecRepository);
            if (result != null)
                return Conflict(result);

            return Ok();
        }

        /// <summary>
        /// 获取字段的规格
        /// </summary>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/dataspec")]
        public async Task<IActionResult> GetFieldSpec(int id,
            [FromQuery]int specId,
            [FromQuery]int specType,
            [FromServices]IExpressionTreeReverseTranslator translator)
        {
            // The lookup needs all three keys: the route id plus specId and specType from the
            // query string.
            var fieldSpec = await _repository.GetFieldSpecificationAsync(e => e.Id == id && e.SpecId == specId && e.SpecType == specType);
            if (fieldSpec == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateFieldDataSpec));

            // A stored AST filter is first decompressed and then handed to
            // ReverseFieldSpecEntityAsync with the injected translator, in that order.
            // UpdateFieldSpec compresses before saving. Specs without an AST only get output
            // formatting.
            if (fieldSpec.SpecAstFilter != null) {
                await _repository.DecompressEntityAsync(fieldSpec);
                await _repository.ReverseFieldSpecEntityAsync(fieldSpec, translator);
            } else {
                _repository.FormatEntityOutput(fieldSpec);
            }

            var resource = fieldSpec == null ? new TemplateFieldSpecResource() :
                _mapper.Map<TemplateFieldSpecResource>(fieldSpec);
            return Ok(resource);
        }

        /// <summary>
        /// 更新字段规格
        /// </summary>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/dataspec")]
        public async Task<IActionResult> UpdateFieldSpec(int id,
            [FromBody]TemplateFieldSpecResource resource,
            [FromServices]IDataSpecRepository dataSpecRepository)
        {
            // Checks run in order: the payload first, then the template edit credential, all
            // before any mapping or write.
            if (resource == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var validate = await ValidateTemplateEditState(id);
            if (validate != null) return validate;

            // 转换resource
            var fieldSpec = _mapper.Map<TemplateFieldSpecEntity>(resource);
            // SpecDisplay is kept only for spec types 8, 9 and 10, and the Exe* fields only for
            // type 3. Values left over from another type are cleared so they are not saved.
            if (!(new int[] { 8, 9, 10 }.Contains(fieldSpec.SpecType))) {
                fieldSpec.SpecDisplay = null;
            }

            if (fieldSpec.SpecType != 3)
            {
                fieldSpec.ExeCondition = null;
                fieldSpec.ExeExpression = null;
                fieldSpec.ExeParam = null;
                fieldSpec.ExeAst = null;
            }

            // 构造规格引用
            if (new int[] { 2, 3, 6 }.Contains(fieldSpec.SpecType))
            {
                // Only spec types 2, 3 and 6 keep mapping references. Every other type is saved
                // with an empty SpecIdMapping and UniqueFields.
                BuildFieldSpecMappingAttribute(fieldSpec);
            }
            else
            {
                fieldSpec.SpecIdMapping = string.Empty;
                fieldSpec.UniqueFields = string.Empty;
            }

            // 表达式解析
            if (await CheckAstExpressionAsync(fieldSpec) &&
                (!string.IsNullOrWhiteSpace(fieldSpec.SpecFilter) ||
                 !string.IsNullOrWhiteSpace(fieldSpec.ExeCondition)))
            {
                // This is the same two-step check as CheckFieldSpecCommand, but here a failure
                // returns before anything is written. Parsing happens before the upsert, so the
                // saved entity carries the parse result.
                if (!await CheckAstExpressionAsync(fieldSpec, true))
                {
                    // 主规格不支持AST
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.FieldDataSpecNotSupportAst));
                }

                // 解析表达式
                var _result = await _repository.ParseEntityAsync(fieldSpec);
                if (_result != null)
                    return Conflict(_result);

                _result = await _repository.CheckFieldSpecAstCommandAsync(fieldSpec, dataSpecRepository);
                if (_result != null)
                    return Conflict(_result);
            }
            else
            {
                // 清空表达式
                fieldSpec.SpecAstFilter = null;
                // Runs when the type is rejected or both expressions are blank. The filter text,
                // AST and input fields are all reset together, so no stale AST remains for
                // GetFieldSpec to reverse.
                fieldSpec.SpecRawFilter = string.Empty;
                fieldSpec.SpecFilter = string.Empty;
                fieldSpec.InputFields = string.Empty;
            }

            // CompressEntityAsync runs after the upsert and before SaveAsync. GetFieldSpec relies
            // on this and decompresses whenever SpecAstFilter is present.
            await _repository.UpsertFieldSpecificationAsync(fieldSpec);
            await _repository.CompressEntityAsync(fieldSpec);

            // Zero affected rows returns 409 and skips the log. The log is written by a second
            // SaveAsync whose count is not checked.
            if (await _repository.SaveAsync() <= 0)
                return Conflict(_stringLocalizer.GetString(LoggingEvents.FieldDataSpecHaveChanged));

            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.TemplateFieldDataSpec), 
                    ObjectId = id };

            await _repository.AddSystemLog(log);
            await _repository.SaveAsync();

            return Ok();
        }

        /// <summary>
        /// 删除指定的字段规格（如果为空真更新所有的字段规格为空白）
        /// </summary>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}/dataspec")]
        public async Task<IActionResult> DeleteFieldSpec(int id,
            [FromQuery]int specId,
            [FromQuery]int specType)
        {
            var validate = await ValidateTemplateEditState(id);
            if (validate != null) return validate;

            // By default every spec of the field is removed. If specId or specType is positive,
            // both must match. For example, specId 5 with specType 0 deletes only the row with
            // SpecId 5 and SpecType 0.
            Expression<Func<TemplateFieldSpecEntity, bool>> predicate;
            predicate = e => e.Id == id;
            if (specId > 0 || specType > 0)
            {
                predicate = e => e.Id == id && e.SpecType == specType && e.SpecId == specId;
            }

            // The edit-state check above must pass before any delete runs, and the log is saved in
            // the same later SaveAsync call.
            await _repository.DeleteFieldSpecificationAsync(id, predicate);

            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.TemplateFieldDataSpec), 
                        ObjectId = id };

            var profile = ((UserPrincipal)HttpContext.User).Profile;
            await _repository.AddSystemLog(log);
            await _repository.SaveAsync();

            return Ok();
        }

        /// <summary>
        /// 获取字段的当前选项条件
        /// </summary>
        /// <returns></returns>
        [HttpGet("{id}/conditions")]
        public async Task<IActionResult> GetFieldConditionList(int id)
        {
            // The route id goes straight to the repository and the result is mapped to short
            // condition resources, with no separate existence check in this action.
            var list = await _repository.GetFieldConditionList(id);
            var summaryList = _mapper.Map<IList<ShortDataFieldConditionResource>>(list);
            return Ok(summaryList);
        }

        /// <summary>
        /// 获取EXECEL公式
        /// </summary>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/excelformula")]
        public async Task<IActionResult> GetFieldExcelFormula(int id) {
            // A missing field returns an empty resource with 200 rather than 404.
            var field = await _repository.GetDataFieldById(id);
            var resource = field == null ? new TemplateFieldExcelFormulaResource() :
                _mapper.Map<TemplateFieldExcelFormulaResource>(field);
            return Ok(resource);
        }

        /// <summary>
        /// 更新EXECEL公式
        /// </summary>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/excelformula")]
        public async Task<IActionResult> UpdateFieldExcelFormula(int id,
            [FromBody]TemplateFieldExcelFormulaResource resource)
        {
            if (resource == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var validate = await ValidateTemplateEditState(id);
            if (validate != null) return validate;

            // 转换resource
            var formula = _mapper.Map<DataFieldEntity>(resource);
            // The route id replaces whatever id the mapping produced, so only the field named in
            // the URL is updated.
            formula.Id = id;

            await _repository.UpdateFieldExcelFormulaAsync(formula);
            // Here zero affected rows is reported as a server error, not a conflict as in
            // UpdateFieldSpec.
            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Field));

            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Field), 
                        ObjectId = id };
            await _repository.AddSystemLog(log);
            await _repository.SaveAsync();

            return Ok();
        }

        /// <summary>
        /// 验证模板设计状态
        /// </summary>
        /// <returns></returns>
        [NonAction]
        private async Task<IActionResult> ValidateTemplateEditState(int id)
        {
            // Returns null when editing may go ahead, so callers continue only on null. A field
            // with no template gives 404, and a message from the credential validator gives 409.
            var template = await _templateRepository.GetTemplateByFieldId(id);
            if (template == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Field));

            var profileId = ((UserPrincipal)HttpContext.User).Profile.Id;
            // The credential is checked against the template's id, not the field's, using the
            // caller profile id and a zero TimeSpan.
            var conflictResult = await _credential.Validate(profileId, template.Id, CredentialType.Template, TimeSpan.Zero);
            return conflictResult != null ? Conflict(conflictResult) : null;
        }

        /// <summary>
        /// 构造字段规格的引用字符串
        /// </summary>
        /// <param name="entity"></param>
        [NonAction]
        private static void BuildFieldSpecMappingAttribute(TemplateFieldSpecEntity entity)
        {
            // A null or empty Mapping gives empty strings. Otherwise entries are ordered by
            // FieldId and written as SpecId_FieldId;, and a missing SpecId is set to 0 on the
            // entry itself. For example, (FieldId 7, SpecId null) and (FieldId 3, SpecId 12,
            // Unique) give "12_3;0_7;" and UniqueFields "3".
            if (entity.Mapping?.Any() ?? false)
            {
                // SpecIdMapping
                var mStr = new StringBuilder();
                foreach (var e in entity.Mapping.OrderBy(e => e.FieldId))
                {
                    if (!e.SpecId.HasValue)
                        e.SpecId = 0;

                    mStr.Append(e.SpecId.ToString() + "_" + e.FieldId.ToString() + ";");
                }
                // UniqueFields is built after the loop, so entries whose SpecId was null now hold
                // 0 and are dropped by the SpecId > 0 test.
                entity.SpecIdMapping = mStr.ToString();

                // UniqueFields
                entity.UniqueFields = string.Join(',', entity.Mapping
                    .Where(e => e.Unique == true && e.SpecId > 0)
                    .Select(e => e.FieldId));
            }
            else
            {
                entity.SpecIdMapping = string.Empty;
                entity.UniqueFields = string.Empty;
            }
        }

        /// <summary>
        /// 判断字段的规格列表中是否存在AST
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        private async Task<bool> CheckAstExpressionAsync(TemplateFieldSpecEntity entity, bool masterSupportAst = false)
        {
            // Stays false for any spec type other than the four handled below, so those types
            // never reach expression parsing.
            bool result = false;
            switch ((DataSpecification)entity.SpecType)
            {
                // Drop-down specs pass only when CheckConflictAsync is true for the master row
                // with a DataTable source. The flag adds the AstQuery requirement.
                case DataSpecification.DropDown:
                    if (masterSupportAst)
                        result = await _repository.CheckConflictAsync<DataSpecComboEntity>(
                            e => e.Id == entity.SpecId && e.SourceType == (int)DataSourceType.DataTable &&e.AstQuery != null);
                    else
                        result = await _repository.CheckConflictAsync<DataSpecComboEntity>(
                            e => e.Id == entity.SpecId && e.SourceType == (int)DataSourceType.DataTable);
                    break;
                // Without the flag, Tree specs pass with no lookup. The row is queried only in the
                // flagged call.
                case DataSpecification.Tree:
                    if (masterSupportAst)
                        result = await _repository.CheckConflictAsync<DataSpecTreeEntity>(e => e.Id == entity.SpecId && e.AstQuery != null);
                    else
                        result = true;
                    break;
                // Handled the same way as Tree, but against the list spec table.
                case DataSpecification.TableList:
                    if (masterSupportAst)
                        result = await _repository.CheckConflictAsync<DataSpecListEntity>(e => e.Id == entity.SpecId && e.AstQuery != null);
                    else
                        result = true;
                    break;
                // Handled like the drop-down case, but queried against the check spec table.
                case DataSpecification.Check:
                    if (masterSupportAst)
                        result = await _repository.CheckConflictAsync<DataSpecCheckEntity>(
                            e => e.Id == entity.SpecId && e.SourceType == (int)DataSourceType.DataTable && e.AstQuery != null);
                    else
                        result = await _repository.CheckConflictAsync<DataSpecCheckEntity>(
                            e => e.Id == entity.SpecId && e.SourceType == (int)DataSourceType.DataTable);
                    break;
            }
            return result;
        }
    }
}
