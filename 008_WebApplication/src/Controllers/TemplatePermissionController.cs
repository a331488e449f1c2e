/*
 * Copies and deletes template permissions. Creation copies from either a source permission or a
 * source template onto the entries of the request list, depending on which source id is positive.
 * Deletion removes one permission by id. Both actions end with SaveAsync, and its affected-row
 * count picks the response.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApplication.Filters;
using WebApplication.ResourcesRequest;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace WebApplication.Controllers
{
    /// <inheritdoc/>
    [Route("api/v1/templatepermissions")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class TemplatePermissionController : ControllerBase
    {
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly ITemplatePermissionRepository _repository;

        ///<inheritdoc/>
        public TemplatePermissionController(ITemplatePermissionRepository repository, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _mapper = mapper;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
        }
        /// <summary>
        /// 创建模板权限列表
        /// </summary>
        /// <remarks>创建模板权限列表</remarks>
        /// <param name="request">ims或者模板权限编号 列表</param>
        /// <returns></returns>
        /// <response code="200">创建成功</response>
        /// <response code="409">创建失败</response>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> CreateTemplatePermission([FromBody] TemplatePermissionCreateRequest request)
        {
            var id = request.FromPermission;
            var templateId = request.FromTemplate;
            var list = request.List;
     
            // Either source id must be positive and the list must be non-empty; a null list is
            // treated the same as an empty one.
            if ((templateId <= 0 && id <= 0) || (list == null || !list.Any()))
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // FromPermission takes precedence when both ids are positive. For example,
            // FromPermission 4 with FromTemplate 9 copies from permission 4 only.
            if (id > 0)
            {
                await _repository.DuplicatePermissionAsync(id, list);
            }
            else if(templateId > 0)
            {
                await _repository.DuplicateTemplatePermissionAsync(templateId, list);
            }

            // When nothing was saved, the result is 409 with the copy-without-permission message
            // rather than a server error.
            if (await _repository.SaveAsync() <= 0)
                return Conflict(_stringLocalizer.GetString(LoggingEvents.CopyWithoutPermission));

            return Ok();
        }

        /// <summary>
        /// 删除模板权限
        /// </summary>
        /// <remarks>删除指定编号的模板权限</remarks>
        /// <param name="id">模板权限编号</param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeletePermission(int id)
        {
            // One predicate is reused for the existence test and the delete, so both target the
            // same row.
            Expression<System.Func<TemplatePermissionEntity, bool>> where = e => e.Id == id;

            if (!await _repository.CheckConflictAsync(where))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Permission));

            await _repository.DeleteTemplatePermissionAsync(where, null);

            // A save affecting no rows returns 204; otherwise the result is 200.
            if (await _repository.SaveAsync() <= 0)
                return NoContent();

            return Ok();
        }
    }
}
