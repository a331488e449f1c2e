/*
 * Lists workflow categories mapped to MixTreeNodeResource, either as a tree built by the
 * repository or as a flat list. When workflow is non-zero, every workflow is also mapped to a node
 * and appended under the category node whose Id equals its Owner, ordered by Seq. The grafting
 * walks every category node breadth-first, including nested children, so workflows attach at any
 * depth.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.Exceptions;
using System.Linq;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Renvevio.Resources;
using Renvevio.Interfaces;
using Renvevio.DomainModels;
using Renvevio.Logging;
using WebApplication.Filters;
using System.Collections.Generic;

namespace WebApplication.Controllers
{
    #region WorkFlowCategoryController
    /// <summary>
    /// the workflow category controller.
    /// </summary>
    [ApiController]
    [Route("api/v1/workflowcategorys")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class WorkFlowCategoryController : Controller
    {
        #region fields
        private readonly ILogger _logger = null;
        private readonly IMapper _mapper = null;
        private readonly IWorkFlowRepository _repository = null;
        #endregion
        #region .ctor
        /// <summary>
        /// The constructor of WorkFlowCategoryController.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="mapper">The mapper.</param>
        /// <param name="repository">The workflow repository.</param>
        public WorkFlowCategoryController(ILogger<WorkFlowCategoryController> logger, IMapper mapper, IWorkFlowRepository repository)
        {
            _logger = logger;
            _mapper = mapper;
            _repository = repository;
        }
        #endregion

        /// <summary>
        /// The index method of WorkFlowCategoryController.
        /// </summary>
        /// <param name="type">
        /// The type of return values:
        /// 0: category tree
        /// otherwise: flat category list.
        /// </param>
        /// <param name="workflow">
        /// Non-zero to attach the workflows to their categories.
        /// </param>
        [HttpGet]
        public async Task<IActionResult> Index(int type, int workflow)
        {
            var categorys = await _repository.GetWorkFlowCategorys();

            if (type == 0)
            {
                // Only type 0 builds the tree; any other value, negative included, keeps the flat
                // list from the repository.
                categorys = _repository.BuildCategoryTree(categorys);
            }

            var categoryResults = _mapper.Map<IList<MixTreeNodeResource>>(categorys);

            if (workflow != 0)
            {
                // Seeded with the top-level nodes only; nested categories are reached as each
                // node's children are enqueued.
                var queue = new Queue<MixTreeNodeResource>();

                foreach (var c in categoryResults)
                {
                    queue.Enqueue(c);
                }

                var workflows = await _repository.GetWorkFlows();
                var workflowResults = _mapper.Map<IList<MixTreeNodeResource>>(workflows);

                while (queue.Any())
                {
                    var current = queue.Dequeue();

                    // Existing children are enqueued before workflows are appended, so workflow
                    // nodes are never queued and never get children of their own.
                    foreach(var option in current.Children)
                    {
                        queue.Enqueue(option);
                    }

                    // A workflow whose Owner matches no visited node appears nowhere in the
                    // result; within one category, workflows are added in ascending Seq.
                    foreach (var child in workflowResults.Where(t => t.Owner == current.Id).OrderBy(t => t.Seq))
                    {
                        current.Children.Add(child);
                    }
                }
            }

            // The whole serialized result is logged at Information level on each request.
            _logger.LogInformation("type {type} workflow {workflow}, result {result}", type, workflow, JsonConvert.SerializeObject(categoryResults));

            return Ok(categoryResults);
        }
    }
    #endregion
}
