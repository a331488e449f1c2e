/*
 * Serves a template's mobile configuration, returning it in short or detailed form according to a
 * query value. It also replaces that configuration from a request body. The update maps the body
 * to an entity whose id comes from the route and stages the change plus a system log entry. One
 * SaveAsync call then covers both, and a count of zero or less is reported as a server error.
 */
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using WebApplication.Filters;
using WebApplication.Models;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Resources;

namespace WebApplication.Controllers
{
    /// <summary>
    /// 移动端控制器
    /// </summary>
    [ApiController]//强制使用模型验证
    [Route("api/v1/templatemobiles")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class TemplateMobileController : Controller
    {
        /// <summary>
        /// _credential is injected but not used by either action.
        /// </summary>
        private readonly ILogger                   _logger;
        private readonly ITemplateMobileRepository _repository;
        private readonly ICredentialRepository     _credential;
        private readonly IStringLocalizer          _localizer;
        private readonly IMapper                   _mapper;

        public TemplateMobileController(ILogger<TemplateMobileController> logger, ITemplateMobileRepository repository,
                                        ICredentialRepository credential, IStringLocalizer localizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _localizer = localizer;
            _mapper = mapper;
        }

        /// <summary>
        /// 获取移动端配置信息
        /// </summary>
        /// <remarks>返回指定编号的移动端配置信息</remarks>
        /// <param name="id">应用编号</param>
        /// <param name="type">输出详细程度 0=简单,1=详细</param>
        /// <returns>移动端配置信息</returns> 
        [HttpGet("{id}", Name = nameof(GetTemplateMobile))]
        public async Task<IActionResult> GetTemplateMobile(int id, [FromQuery] int type = 0)
        {
            // A zero or negative id is answered with 400 before the repository is called.
            if (id <= 0)
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));

            // type is passed to the repository as well as choosing the response shape below.
            var entity = await _repository.GetTemplateMobileAsync(id, type, true);

            // Only 1 selects the detailed resource. Any other value, including undocumented ones
            // such as 2, yields the short resource.
            if (type == 1)
            {
                var detailResource = _mapper.Map<TemplateMobileResource>(entity);

                return Ok(detailResource);
            }
            else
            {
                var plainResource = _mapper.Map<ShortTemplateMobileResource>(entity);

                return Ok(plainResource);
            }
        }

        /// <summary>
        /// 更新移动端配置信息
        /// </summary>
        /// <remarks>编辑一条移动端配置信息</remarks>
        /// <param name="id">应用编号</param>
        /// <param name="resource">移动端配置信息</param>
        /// <returns></returns> 
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = nameof(UpdateTemplateMobile))]
        public async Task<IActionResult> UpdateTemplateMobile(int id, [FromBody] ShortTemplateMobileResource resource)
        {
            // A missing body or failed model validation is answered with 400.
            if (resource == null || !ModelState.IsValid)
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<TemplateMobileEntity>(resource);
            // The route id overrides any id in the body.
            entity.Id = id;

            await _repository.UpdateTemplateMobileAsync(entity);

            LogEntity log;

            // This log entry carries only the object id, with no name.
            await _repository.AddSystemLog(log = new LogEntity
            {
                Operation = _localizer.GetString(CoreString.OpObjectUpdate, CoreString.TemplateMobile),
                ObjectId = id
            });

            // Zero or fewer affected rows becomes a server error, and the info log is skipped.
            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_localizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateMobile));

            _logger.LogInformation("template mobile {id} update by {uid} {username} in {solution}", id, profile.Id, profile.Name, profile.Solution);

            return Ok();
        }


    }
}
