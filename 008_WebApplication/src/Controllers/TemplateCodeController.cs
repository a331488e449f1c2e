/*
 * Serves the REST API for template code configurations: reading, creating, updating, deleting,
 * reordering and changing state, binding a code to and unbinding it from templates, and fetching a
 * code's form output for a record. Most write actions share one sequence. They check that the row
 * exists through CheckConflictAsync, take the caller's profile from HttpContext.User, and ask the
 * credential repository whether that caller may act on the owner. Then they stage the repository
 * change, plus a system log entry for create, update and delete, and finish with SaveAsync.
 * Create, update, delete and reorder turn a save count of zero or less into a server error.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using AutoMapper;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;
using Renvevio.Logging;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebApplication.Controllers
{
	/// <summary>
	/// Bearer authentication and the token and known-exception filters apply to every action,
	/// including the two form endpoints that lack the designer filter.
	/// </summary>
	[ApiController]
	[Route("api/v1/templatecodes")]
	[Produces("application/json")]
	[Authorize(AuthenticationSchemes = "Bearer")]
	[TypeFilter(typeof(Filters.TokenFilterAttribute), IsReusable = true)]
	[TypeFilter(typeof(Filters.KnownExceptionFilterAttribute), IsReusable = true)]
	public class TemplateCodeController : Controller
	{
		private readonly ILogger _logger;
		/// <summary>
		/// Used both for data changes and as an existence probe: CheckConflictAsync returns true
		/// when some row matches the predicate. Staged adds, deletes and log entries are persisted
		/// together by one SaveAsync call.
		/// </summary>
		private readonly ITemplateRelationRepository _repository;
		/// <summary>
		/// Validate returns null when the caller may act on the given owner; anything else is sent
		/// back unchanged as the 409 body.
		/// </summary>
		private readonly ICredentialRepository _credential;
		private readonly IStringLocalizer _stringLocalizer;
		private readonly IMapper _mapper;

		public TemplateCodeController(ILogger<TemplateCodeController> logger, ITemplateRelationRepository repository, ICredentialRepository credential, IStringLocalizer stringLocalizer, IMapper mapper)
		{
			_logger = logger; _repository = repository; _credential = credential; _stringLocalizer = stringLocalizer; _mapper = mapper;
		}

#region 模板代码配置
		/// <summary>
		/// 获取模板代码配置基本信息
		/// </summary>
		/// <param name="id">模板代码编号</param>
		[TypeFilter(typeof(Filters.DesignerFilterAttribute), IsReusable = true)]
		[HttpGet("{id}", Name = "GetTemplateCode")]
		public async Task<IActionResult> GetTemplateCode(int id)
		{
			// Ids of zero or below are rejected before any query, so id=0 gives 400 and never
			// reaches the repository.
			if (id <= 0) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

			if (!await _repository.CheckConflictAsync<TemplateCodeEntity>(e => e.Id == id))
				return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));

			var entity = await _repository.GetTemplateCodeAsync(id, false);
			var binding = _mapper.Map<TemplateCodeResource>(entity);

			return Ok(binding);
		}
		
		/// <summary>
		/// 新建模板代码配置
		/// </summary>
		/// <param name="resource">模板配置资源</param>
		[TypeFilter(typeof(Filters.DesignerFilterAttribute), IsReusable = true)]
		[HttpPost(Name = "AddTemplateCode")]
		public async Task<IActionResult> AddTemplateCode([FromBody] TemplateCodeResource resource)
		{
			// The cast requires the authenticated principal to be a Models.UserPrincipal; any
			// other principal type throws InvalidCastException here.
			var context = ((Models.UserPrincipal)HttpContext.User).Profile;
			var entity = _mapper.Map<TemplateCodeEntity>(resource);
			// The key is reset so that an id sent in the body cannot choose or overwrite an
			// existing row.
			entity.Id = 0;

			var conflict = await _credential.Validate(context.Id, entity.Owner, CredentialType.Template);
			if (conflict != null) return Conflict(conflict);

			int id = entity.Id;
			// Because id is always 0 at this point, this looks for any code with the same name
			// under the same owner. For example, creating "Main" under owner 5 when owner 5
			// already has "Main" gives 409, while "Main" under owner 6 is accepted.
			if (id == 0 && await _repository.CheckConflictAsync<TemplateCodeEntity>(e => e.Id != id && e.Name == entity.Name && e.Owner == entity.Owner))
				return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Template));

			await _repository.AddTemplateCodeAsync(entity);

			// The log entry is staged next to the new entity, so the single SaveAsync below
			// persists both or reports failure for both.
			var log = new LogEntity() { Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Template), ObjectId = entity.Id, ObjectName = entity.Name };

			await _repository.AddSystemLog(log);

			// A count of zero or less means nothing was written, and it is reported as a server
			// error rather than a success.
			if (await _repository.SaveAsync() <= 0)
				return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Template));

			var result = _mapper.Map<TemplateCodeResource>(entity);

			_logger.LogInformation("template code {id} {name} create by {uid} {username} in {solution}", result.Id, result.Name, context.Id, context.Name, context.Solution);

			// The Location header is built from the route named GetTemplateCode, so renaming that
			// route name breaks this response.
			return CreatedAtRoute("GetTemplateCode", new { id = entity.Id }, result);
		}
		
		/// <summary>
		/// 删除模板代码配置
		/// </summary>
		/// <param name="id">模板代码编号</param>
		[TypeFilter(typeof(Filters.DesignerFilterAttribute), IsReusable = true)]
		[HttpDelete("{id}", Name = "DeleteTemplateCode")]
		public async Task<IActionResult> DeleteTemplateCode(int id)
		{
			if (!await _repository.CheckConflictAsync<TemplateCodeEntity>(e => e.Id == id))
				return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));

			// The owner used for the permission check is taken from the stored row, not from
			// anything the client sends.
			var entity = await _repository.GetTemplateCodeAsync(id, true);
			var context = ((Models.UserPrincipal)HttpContext.User).Profile;
			var conflict = await _credential.Validate(context.Id, entity.Owner, CredentialType.Template);
			if (conflict != null) return Conflict(conflict);

			await _repository.DeleteTemplateCodeAsync(entity);

			var log = new LogEntity() { Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Template), ObjectId = entity.Id, ObjectName = entity.Name };

			await _repository.AddSystemLog(log);

			if (await _repository.SaveAsync() <= 0)
				return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Template));

			_logger.LogInformation("template code {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.Name, context.Id, context.Name, context.Solution);

			return Ok();
		}
		
		/// <summary>
		/// 修改模板代码配置
		/// </summary>
		/// <param name="id">模板代码编号</param>
		/// <param name="resource">模板代码资源</param>
		[TypeFilter(typeof(Filters.DesignerFilterAttribute), IsReusable = true)]
		[HttpPut("{id}", Name = "UpdateTemplateCode")]
		public async Task<IActionResult> UpdateTemplateCode(int id, [FromBody] TemplateCodeResource resource)
		{
			// A missing body or a failed model validation stops the update before any database
			// access.
			if (resource == null || !ModelState.IsValid)
				return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

			// Both id and owner must match the stored row. A request that changes Owner therefore
			// gets 404 instead of moving the code to another template.
			if (!await _repository.CheckConflictAsync<TemplateCodeEntity>(e => e.Id == id && e.Owner == resource.Owner))
				return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));

			var context = ((Models.UserPrincipal)HttpContext.User).Profile;
			var entity = _mapper.Map<TemplateCodeEntity>(resource);
			// The id from the route replaces any id in the body, so the update always targets the
			// addressed row.
			entity.Id = id;

			var conflict = await _credential.Validate(context.Id, entity.Owner, CredentialType.Template);
			if (conflict != null) return Conflict(conflict);

			// Names must be unique within one owner, and the row being updated is excluded. Saving
			// a code under its current name therefore passes, but taking a sibling's name gives
			// 409.
			if (await _repository.CheckConflictAsync<TemplateCodeEntity>(e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name))
				return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Template));

			await _repository.UpdateTemplateCodeAsync(entity);

			var log = new LogEntity() { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Template), ObjectId = entity.Id, ObjectName = entity.Name };

			await _repository.AddSystemLog(log);

			if (await _repository.SaveAsync() <= 0)
				return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Template));

			_logger.LogInformation("template code {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.Name, context.Id, context.Name, context.Solution);

			return Ok();
		}
		
		/// <summary>
		/// 设置模板代码配置序号
		/// </summary>
		/// <param name="id">模板代码编号</param>
		/// <param name="resource">模板代码资源</param>
		[TypeFilter(typeof(Filters.DesignerFilterAttribute), IsReusable = true)]
		[HttpPut("{id}/seq", Name = "UpdateTemplateCodeSeq")]
		public async Task<IActionResult> UpdateTemplateCodeSeq(int id, [FromBody] TemplateCodeResource resource)
		{
			// As in update, the stored owner must equal resource.Owner, otherwise the result is
			// 404.
			if (!await _repository.CheckConflictAsync<TemplateCodeEntity>(e => e.Id == id && e.Owner == resource.Owner))
				return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));

			// The route id is copied onto the resource before mapping so that the entity handed to
			// the repository carries it.
			resource.Id = id;
			var context = ((Models.UserPrincipal)HttpContext.User).Profile;
			var entity = _mapper.Map<TemplateCodeEntity>(resource);

			var conflict = await _credential.Validate(context.Id, entity.Owner, CredentialType.Template);
			if (conflict != null) return Conflict(conflict);

			// Unlike create, update and delete, no system log entry is staged for a sequence
			// change.
			await _repository.UpdateTemplateCodeSeqAsync(entity);

			if (await _repository.SaveAsync() <= 0)
				return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Template));

			// The new Seq value is included in the log so that reorders can be traced per caller
			// and solution.
			_logger.LogInformation("template code {id} {name} set {seq} by {uid} {username} in {solution}", entity.Id, entity.Name, entity.Seq, context.Id, context.Name, context.Solution);

			return Ok();
		}

		/// <summary>
		/// 设置模板代码配置状态值
		/// </summary>
		/// <param name="id">模板代码编号</param>
		/// <param name="state">状态值</param>
		[TypeFilter(typeof(Filters.DesignerFilterAttribute), IsReusable = true)]
		[HttpPut("{id}/state")]
		public async Task<IActionResult> UpdateTemplateCodeState(int id, [FromQuery] int state)
		{
			// The state value comes from the query string and is passed on without a range check
			// in this action.
			if (!await _repository.CheckConflictAsync<TemplateCodeEntity>(e => e.Id == id))
				return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));

			// The row is loaded only to learn its owner for the permission check; the state itself
			// is written by PatchTemplateCodeAsync through the id.
			var entity = await _repository.GetTemplateCodeAsync(id, false);
			var context = ((Models.UserPrincipal)HttpContext.User).Profile;
			var conflict = await _credential.Validate(context.Id, entity.Owner, CredentialType.Template);
			if (conflict != null) return Conflict(conflict);

			await _repository.PatchTemplateCodeAsync(id, state);

			await _repository.SaveAsync();

			return Ok();
		}

		/// <summary>
		/// 设置当前模板引用模板代码配置
		/// </summary>
		/// <param name="id">模板代码编号</param>
		/// <param name="templateId">模板编号</param>
		[TypeFilter(typeof(Filters.DesignerFilterAttribute), IsReusable = true)]
		[HttpPost("{id}/binding")]
		public async Task<IActionResult> BindingTemplateCode(int id, [FromBody] int templateId)
		{
			// A code can only be bound to the template that owns it. A templateId that differs
			// from the code's Owner, or an unknown code id, gives 400. The body is a bare JSON
			// integer.
			if (!await _repository.CheckConflictAsync<TemplateCodeEntity>(e => e.Id == id && e.Owner == templateId))
				return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

			var context = ((Models.UserPrincipal)HttpContext.User).Profile;
			var conflict = await _credential.Validate(context.Id, templateId, CredentialType.Template);
			if (conflict != null) return Conflict(conflict);

			// Id starts at 0 and is read back after SaveAsync as the new binding's id, which is
			// the value returned to the client.
			var entity = new TemplateFieldCodeEntity() { Id = 0, Owner = templateId, CodeId = id };

			await _repository.AddTemplateCodeBindingAsync(entity);

			await _repository.SaveAsync();

			return Ok(entity.Id);
		}

		/// <summary>
		/// 解除当前模板引用模板代码配置
		/// </summary>
		/// <param name="id">模板代码编号</param>
		/// <param name="bindId">绑定编号</param>
		[TypeFilter(typeof(Filters.DesignerFilterAttribute), IsReusable = true)]
		[HttpDelete("{id}/binding/{bindId}")]
		public async Task<IActionResult> UnbindTemplateCode(int id, int bindId)
		{
			// Non-positive binding ids are rejected before any lookup.
			if (bindId <= 0) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

			// The binding must exist and must point at this code, so a mismatched id and bindId
			// pair gives 400 rather than deleting another code's binding.
			if (!await _repository.CheckConflictAsync<TemplateFieldCodeEntity>(e => e.Id == bindId && e.CodeId == id))
				return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

			// The code is loaded to get its owner, which is the template the caller must be
			// allowed to edit.
			var code = await _repository.GetTemplateCodeAsync(id, false);
			if (code == null)
				return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));

			var context = ((Models.UserPrincipal)HttpContext.User).Profile;
			var conflict = await _credential.Validate(context.Id, code.Owner, CredentialType.Template);
			if (conflict != null) return Conflict(conflict);

			await _repository.DeleteTemplateCodeBindingAsync(bindId);

			await _repository.SaveAsync();

			return Ok();
		}

		/// <summary>
		/// 获取模板代码表单数据
		/// </summary>
		/// <param name="id">模板代码编号</param>
		/// <param name="templateId">模板编号</param>
		/// <param name="recordId">模板记录编号</param>
		[HttpGet("{id}/formdata")]
		public async Task<IActionResult> GetTemplateCodeFormData(int id, [FromQuery] int templateId, [FromQuery] int recordId)
		{
			// Unlike the other actions, this one has no designer filter, and it loads the row
			// directly instead of probing for existence first.
			var entity = await _repository.GetTemplateCodeAsync(id, false);
			if (entity == null)
				return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));

			// The templateId must equal the code's owner and recordId must be positive. For
			// example, owner 3 with templateId 3 and recordId 0 gives 400.
			if (entity.Owner != templateId || recordId <= 0)
				return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

			// Only LinkForm and AutoFill codes produce form data. Every other function gets an
			// empty JSON array with 200, so clients always receive an array on these paths.
			if (entity.Function != (int)TemplateCodeFunc.LinkForm && entity.Function != (int)TemplateCodeFunc.AutoFill)
				return Ok(new JArray());

			// Codes without nodes return an empty array before the repository is asked for output.
			if (entity.Nodes == null || !entity.Nodes.Any()) return Ok(new JArray());

			// A null result from the repository is also turned into an empty array rather than a
			// 404.
			var content = await _repository.GetTemplateCodeOutputAsync(entity, recordId);
			if (content == null) return Ok(new JArray());

			return Ok(content);
		}

		/// <summary>
		/// 获取模板代码表单数据源选择集
		/// </summary>
		/// <param name="id">模板代码编号</param>
		/// <param name="templateId">模板编号</param>
		/// <param name="recordId">模板记录编号</param>
		[HttpPost("{id}/forms")]
		public async Task<IActionResult> GetGetTemplateCodeForms(int id, [FromQuery] int templateId, [FromQuery] int recordId)
		{
			// Applies the same owner and record checks as the form data endpoint.
			var entity = await _repository.GetTemplateCodeAsync(id, false);
			if (entity == null)
				return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));

			if (entity.Owner != templateId || recordId <= 0)
				return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

			// Only CreateForm codes produce a selection set; all other functions get an empty
			// array.
			if (entity.Function != (int)TemplateCodeFunc.CreateForm)
				return Ok(new JArray());

			if (entity.Nodes == null || !entity.Nodes.Any()) return Ok(new JArray());

			// Uses the same output call as the form data endpoint, so the function check above is
			// the only thing that separates the two endpoints.
			var content = await _repository.GetTemplateCodeOutputAsync(entity, recordId);
			if (content == null) return Ok(new JArray());

			return Ok(content);
		}
#endregion
	}
}
