/*
 * Serves a read-only endpoint that returns template categories as a flat list or a nested tree,
 * optionally with templates attached under their owning categories. The type query value picks
 * which category rows the repository loads, and tree decides whether they are nested. When
 * template is set, a breadth-first walk attaches each template to the node whose Id equals its
 * Owner. A last step moves negative-Id top-level nodes behind the positive ones before the list is
 * returned as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Data;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApplication.Filters;
using WebApplication.Models;
using Renvevio.DomainModels;
using Renvevio.Logging;
using Renvevio.Resources;
using Renvevio.Interfaces;
using AutoMapper;

namespace WebApplication.Controllers
{
    [ApiController]
    [Route("api/v1/templatecategorys")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class TemplateCategoryController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly Renvevio.Interfaces.IStringLocalizer _stringLocalizer;
        private readonly ITemplateRepository _repository;

        public TemplateCategoryController(ILogger<TemplateCategoryController> logger,
                                 ITemplateRepository repository,
                                 Renvevio.Interfaces.IStringLocalizer stringLocalizer,
                                 IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        // GET api/v1/templatecategorys?type={0|1|2}&tree={0|1}&template={0|1}
        [HttpGet]
        public async Task<IActionResult> Index(int type, int tree, int template)
        {
            // Stays null for any type other than 0, 1 or 2, and that null is passed unchanged to
            // the repository query.
            System.Linq.Expressions.Expression<Func<CategoryEntity, bool>> condition = null;

            switch (type)
            {
                case 0:
                    condition = e => e.Type == 0;
                    break;
                case 1:
                    condition = e => e.Type == 0 || e.Type == 1;
                    break;

                // 缺失类别(-1002)只放在最子级
                case 2:
                    // Because && binds tighter than ||, this reads Type == 0 || (Type == 1 && Id
                    // == -1002): with type=2 every Type 0 category is kept, but a Type 1 category
                    // only if its Id is -1002.
                    condition = e => e.Type == 0 || e.Type == 1 && e.Id == -1002;
                    break;
            }

            var categoryEntities = await _repository.GetTemplateCategoryAsync(condition);
            // tree=0 asks for the nested form; any other value returns the categories as loaded.
            if (tree == 0)
            {
                categoryEntities = _repository.BuildCategoryTree(categoryEntities);
            }

            var resources = _mapper.Map<IList<MixTreeNodeResource>>(categoryEntities);

            if (template != 0)
            {
                //加入模板列表
                var queue = new Queue<MixTreeNodeResource>();
                foreach (var item in resources)
                {
                    queue.Enqueue(item);
                }

                var templates = await _repository.GetTemplates();
                var templateResources = _mapper.Map<IList<MixTreeNodeResource>>(templates);

                while (queue.Any())
                {
                    var current = queue.Dequeue();

                    // Children are queued before templates are appended, so added templates are
                    // never visited as parents and only category nodes, at every depth, receive
                    // templates.
                    foreach (var item in current.Children)
                    {
                        queue.Enqueue(item);
                    }

                    // Matching templates go after any existing child categories, in ascending Seq
                    // order.
                    foreach (var item in templateResources.Where(t => t.Owner == current.Id).OrderBy(t => t.Seq))
                    {
                        current.Children.Add(item);
                    }

                }
            }

            //订单处理中心类别"按发货时间","未指定"放在最后
            if (resources.Any(e => e.Id < 0))
            {
                // Only the top level is reordered, and Where keeps the original order inside each
                // group, e.g. Ids 5,-1,3 become 5,3,-1.
                var tmp = new List<MixTreeNodeResource>(resources.Count);
                tmp.AddRange(resources.Where(e => e.Id > 0));
                tmp.AddRange(resources.Where(e => e.Id < 0));
                resources = tmp;
            }

            return Ok(resources);
        }

    }
}
