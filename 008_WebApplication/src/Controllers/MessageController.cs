/*
 * Serves a JWT-protected REST API over the signed-in user's messages, covering paged listing,
 * fetching one message, patching it, bulk deletion, exporting its data as JSON, and marking. Every
 * action reads the caller's profile from the UserPrincipal in HttpContext.User and uses its Id to
 * scope repository calls or to check ownership. Write actions first queue changes, plus a system
 * log entry where present, on the repository and then commit them with SaveAsync. Failures come
 * back as localized strings from IStringLocalizer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using WebApplication.Filters;
using WebApplication.Models;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;

namespace WebApplication.Controllers
{
    [ApiController]
    [Route("api/v1/messages")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
	public class MessageController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IMessageRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;

        public MessageController(ILogger<MessageController> logger, IMapper mapper,
            IMessageRepository repository, IStringLocalizer stringLocalizer)
        {
            _logger = logger;
            _mapper = mapper;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
        }
        
		[HttpGet]
        public async Task<IActionResult> Index([FromQuery] MessagePagingRequest request)
        {
            // A missing query object or failed binding validation stops the request before any
            // repository access.
            if (request == null || !ModelState.IsValid)
			{
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            
            var user = ((UserPrincipal)HttpContext.User).Profile;
            // Receiver is overwritten with the token's user id whatever the query supplied, so the
            // listing only covers the caller's own messages.
            request.Receiver = user.Id;

            var list = await _repository.GetMessageListAsync(request);
            var result = _mapper.Map<IList<MessageResource>>(list);
            // The paging metadata header is built from the same list object the repository
            // returned, before it is mapped to resources.
            Response.Headers.AddXPagination(list);
            
            return Ok(result);
        }
        
        [HttpGet("{id}", Name = "GetMessage")]
		public async Task<IActionResult> GetMessage(string id)
        {
            // Only a null id or invalid model state is rejected here; an unknown id is handled by
            // the lookup below.
            if (id == null || !ModelState.IsValid)
			{
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var user = ((UserPrincipal)HttpContext.User).Profile;
            var message = await _repository.GetMessageAsync(id);
            
            // A message owned by someone else gets the same NotFound as a missing one, so callers
            // cannot tell the two apart.
            if (message == null || message.Receiver != user.Id)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Information));
            }

            var resource = _mapper.Map<MessageResource>(message);
            
            return Ok(resource);
        }

        [Obsolete]
        [HttpPatch("{id}", Name = "PatchMessage")]
        public async Task<IActionResult> PatchMessage(string id, [FromBody] JsonPatchDocument<MessageResource> patchdoc)
        {
            if (patchdoc == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var user = ((UserPrincipal)HttpContext.User).Profile;
            var message = await _repository.GetMessageAsync(id);
            
            if (message == null || message.Receiver != user.Id)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Information));
            }

            // The patch is applied to a MessageResource copy and then mapped back onto the entity,
            // so only fields that the mapper carries from MessageResource to the entity can
            // change.
            var resource = _mapper.Map<MessageResource>(message);
            patchdoc.ApplyTo(resource);
            _mapper.Map(resource, message);

            await _repository.UpdateMessageStatusAsync(message);

            await _repository.AddSystemLog(new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Information)
            });

            // SaveAsync returning zero or less is treated as nothing committed and reported as an
            // update error.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Information));
            }
            
            return NoContent();
        }

        [HttpDelete(Name = "DeleteMessages")]
        public async Task<IActionResult> DeleteMessages([FromBody] string[] list)
        {
            if (list == null || !ModelState.IsValid)
			{
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // An empty array succeeds at once, with no repository call, log entry, or save.
            if (list.Length == 0)
            {
                return NoContent();
            }

            var user = ((UserPrincipal)HttpContext.User).Profile;
            // The caller's id is passed along with the message ids for the repository's delete.
            await _repository.DeleteMessageAsync(user.Id, list);

            await _repository.AddSystemLog(new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Information)
            });

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Information));
            }
            
            return NoContent();
        }
        
        [HttpGet("{id}/output", Name = "GetMessageOutput")]
        public async Task<IActionResult> GetMessageOutput(string id)
        {
            var user = ((UserPrincipal)HttpContext.User).Profile;
            var message = await _repository.GetMessageAsync(id);

            if (message == null || message.Receiver != user.Id)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Information));
            }

            // The export data is fetched for the owned message using the caller's full profile,
            // not just its id.
            var table = await _repository.GetMessageDataAsync(message, user);
            
            // DateFormatString takes effect in place of the ISO setting, so dates are written as
            // year/month/day hours:minutes, with no seconds or offset.
            var setting = new JsonSerializerSettings()
            {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd HH:mm"
            };
            
            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            
            // The table is serialized by hand with these settings instead of going through the MVC
            // output formatters.
            return Content(JsonConvert.SerializeObject(table, setting));
        }

        [HttpPost("mark")]
        public async Task<IActionResult> MarkMessage([FromBody] string[] notifications, [FromQuery] int mark_all)
        {
            var user = ((UserPrincipal)HttpContext.User).Profile;
            
            // mark_all is reduced to a flag: any positive value gives true, while zero, negatives,
            // or an absent parameter give false.
            await _repository.MarkMessageAsync(user.Id, notifications, mark_all > 0);

            // Unlike the other write actions, the save result is not checked here, so the response
            // is Ok whatever count SaveAsync returns.
            await _repository.SaveAsync();
            
            return Ok();
        }
    }
}
