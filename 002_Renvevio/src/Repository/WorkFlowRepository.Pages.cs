using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zennemex.Renvevio.Sql;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Renvevio.Resources;

namespace Renvevio.Repository
{
    internal partial class WorkFlowRepository : RepositoryBase, IWorkFlowRepository
    {
        public async Task<PagingResult<WorkFlowTaskEntity>> GetWorkFlowTaskPageAsync(WorkflowTaskPagingRequest request, System.Linq.Expressions.Expression<Func<WorkFlowTaskEntity, bool>> predicate)
        {
            var q = EntityQuery<WorkFlowTaskEntity>()
                .Where(predicate);

            if (request.Owner > 0)
            {
                int wid = request.Owner;
                q = q.Where(e => e.WorkFlowId == wid);
            }

            // On a failed parse, type holds the enum's zero value, so each narrowing case also
            // checks parsed. The reminder step further down tests type alone.
            bool parsed = Enum.TryParse(request.Type, true, out WorkflowTaskType type);

            switch (type)
            {
                case WorkflowTaskType.outbox:
                    if (parsed)
                    {
                        if (request.SubType == 1)
                        {
                            q = q.Where(e => e.LastUrge != null);
                        }
                        else if (request.SubType == 2)
                        {
                            q = q.Where(e => e.LastPrompt != null);
                        }
                    }

                    break;

                case WorkflowTaskType.inbox:
                    break;

                case WorkflowTaskType.todo:
#if FOREIGN_DATA_LAYER // a successor's state named in a status enum that exists nowhere; the todo list is the user's own tasks
                    if (parsed)
                    {
                        q = q.Join(EntityQuery<WorkFlowTaskEntity>().Where(e => e.Type != (int)WorkflowTaskType.circulation && e.State == (int)WorkflowTaskStatus.Normal),
                            m => m.Id, p => p.PrevId, (m, p) => m);
                    }
#endif
                    break;

                case WorkflowTaskType.completed:
                    break;

                case WorkflowTaskType.draft:
                    break;

                case WorkflowTaskType.initiated:
                    if (parsed)
                    {
                        // Keeps tasks of running instances started by request.Uid. The anonymous
                        // pair is only there to filter on the instance, and the task is then
                        // projected back out.
                        q = q.Join(
                            EntityQuery<WorkFlowInstanceEntity>(),
                            e => e.InstanceId,
                            t => t.Id,
                            (e, t) => new
                            {
                                e,
                                t
                            }).Where(e => e.t.Status == (int)WorkflowInstanceState.Running && e.t.StartUser == request.Uid).Select(e => e.e);
                    }

                    break;
            }

            // Query filters are ignored so that creators hidden by those filters still match.
            // Because this is an inner join, a task whose CreateUser has no user row at all is
            // dropped.
            var userQ = EntityQuery<UserEntity>().IgnoreQueryFilters();

            // Only the fields listed here survive the projection. Handler is always empty, and
            // IsUrge stays unset until the reminder step below.
            q = q.Join(userQ,
                m => m.CreateUser,
                u => u.Id,
                (m, u) => new WorkFlowTaskEntity
                {
                    Id = m.Id,
                    Name = m.Name,
                    InstanceId = m.InstanceId,
                    ActivityId = m.ActivityId,
                    State = m.State,
                    ExecUser = m.ExecUser,
                    CreateUser = m.CreateUser,
                    Creator = u.Name,
                    CreateDate = m.CreateDate,
                    DealDate = m.DealDate,
                    DealUser = m.DealUser,
                    Handler = string.Empty,
                    SubmitDate = m.SubmitDate,
                    ReportId = m.ReportId,
                    Note = m.Note,
                    PrevId = m.PrevId,
                    NextId = m.NextId,
                    Lock = m.Lock,
                    TemplateId = m.TemplateId,
                    BackMsg = m.BackMsg,
                    Type = m.Type,
                    WorkFlowId = m.WorkFlowId,
                    LastUrge = m.LastUrge,
                    IsExpired = m.IsExpired
                });

            // This runs after the user join so that Creator (the user's name) can be searched
            // along with Name and Note.
            if (!String.IsNullOrEmpty(request.Filter))
            {
                var filter = request.Filter;
                q = q.Where(e => e.Name.Contains(filter) || e.Note.Contains(filter) || e.Creator.Contains(filter));
            }
            
            var filters = _sqlTranslator.ParseQueryProperties(request.ClassFilters);
            if (filters.Any())
            {

                // Each ">=" filter adds its own Where, so several are ANDed. A single filter
                // passes if either DealDate or CreateDate satisfies it. A Value that
                // DateTime.Parse cannot read throws FormatException.
                q = filters.Where(e => e.OperatorString.Equals(">=", StringComparison.InvariantCultureIgnoreCase))
                    .Aggregate(q, (current, param) => current.Where(e => e.DealDate >= DateTime.Parse(param.Value) || e.CreateDate >= DateTime.Parse(param.Value)));

                q = filters.Where(e => e.OperatorString.Equals("<=", StringComparison.InvariantCultureIgnoreCase))
                    .Aggregate(q, (current, param) => current.Where(e => e.DealDate <= DateTime.Parse(param.Value) || e.CreateDate <= DateTime.Parse(param.Value)));
            }

            var sort = String.IsNullOrWhiteSpace(request.Sort) ? "createdate|desc" : request.Sort;

            q = q.ApplySort(sort, _mappingContainer.Resolve<WorkFlowTaskResource, WorkFlowTaskEntity>());

            // The count is taken on the fully filtered query, before Skip/Take, so it is the total
            // across all pages.
            int count = await q.CountAsync();

            // PageIndex is 1-based. For example, PageIndex 3 with PageSize 20 skips 40 rows. A
            // PageIndex of 0 or less is clamped to a skip of 0.
            int skipCount = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            var result = await q.Skip(skipCount).Take(request.PageSize).ToListAsync();

            // Only pages of initiated tasks get the reminder flag. It is resolved with one query
            // over the distinct activity ids on this page, not per row.
            if (result.Any() && type == WorkflowTaskType.initiated)
            {
                var limit = result.Select(e => e.ActivityId).Distinct().ToList();
                var urgeLimit = await EntityQuery<WorkFlowActivityEntity>().Where(e => limit.Contains(e.Id) && e.IsUrge).Select(e => e.Id).ToListAsync();

                if (urgeLimit.Any())
                {
                    // All is used only to visit each row. The lambda always returns true, so every
                    // matching task is flagged.
                    result.Where(e => urgeLimit.Contains(e.ActivityId)).All(e =>
                    {
                        e.IsUrge = true;
                        return true;
                    });
                }
            }

            var p = new PagingResult<WorkFlowTaskEntity>(request.PageIndex, request.PageSize, count, result);
            return p;
        }

        public async Task<PagingResult<WorkFlowInstanceEntity>> GetWorkFlowInstancePageAsync(WorkflowInstancePagingRequest request)
        {
            var q = EntityQuery<WorkFlowInstanceEntity>();

            var bQ = EntityQuery<WorkFlowBackForwardEntity>();

            if (request.Owner > 0)
            {
                int wid = request.Owner;
                q = q.Where(e => e.Owner == wid);
            }

            // If both Owner and WorkFlowId are set, both conditions apply (ANDed).
            if (request.WorkFlowId > 0)
            {
                int wid = request.WorkFlowId;
                q = q.Where(e => e.Owner == wid);
            }

            if (!String.IsNullOrEmpty(request.Folder))
            {
                var folder = request.Folder;
                q = q.Where(e => e.Folder == folder);
            }

            // A non-null but empty Folders list matches no instances.
            if (request.Folders != null)
            {
                var folders = request.Folders;
                q = q.Where(e => folders.Contains(e.Folder));
            }

            var userQ = EntityQuery<UserEntity>().IgnoreQueryFilters();

            if (!String.IsNullOrEmpty(request.Creator))
            {
                var u = request.Creator;
                // Several users may share a name, so this is a subquery of ids rather than a
                // single id.
                var range = userQ.Where(e => e.Name == u).Select(e => e.Id);

                q = q.Where(e => range.Contains(e.StartUser));
            }

            // CreateUser is copied from StartUser, and EndUser receives the starter's name, not a
            // separate end user.
            q = q.Join(userQ,
                m => m.StartUser,
                u => u.Id,
                (m, u) => new WorkFlowInstanceEntity
                {
                    Id = m.Id,
                    TemplateId = m.TemplateId,
                    StartUser = m.StartUser,
                    CreateUser = m.StartUser,
                    Creator = u.Name,
                    StartDate = m.StartDate,
                    EndDate = m.EndDate,
                    Status = m.Status,
                    Workflow = m.Workflow,
                    Name = m.Name,
                    Folder = m.Folder,
                    DocName = m.DocName,
                    LastTask = m.LastTask,
                    NextTask = m.NextTask,
                    EndUser = u.Name,
                    Owner = m.Owner
                });


            var filter = request.Filter;
            if (!String.IsNullOrEmpty(filter))
            {
                // Joining to tasks repeats an instance once per matching task. Because the Uid
                // conditions are ORed in, any instance with a task the user created or executed
                // matches even when the filter text does not.
                q = from m in q
                    join p in EntityQuery<WorkFlowTaskEntity>()
                        on m.Id equals p.InstanceId
                    where m.Name.Contains(filter) || p.CreateUser == request.Uid || p.ExecUser.Contains("," + request.Uid + ",") || p.Note.Contains(filter) || m.StartUser == request.Uid
                    select m;
            }

            var filters = _sqlTranslator.ParseQueryProperties(request.ClassFilters);
            if (filters.Any())
            {
                // Instances have StartDate rather than CreateDate, so CreateDate filters are
                // renamed before translation. Only these date filters are passed to
                // SqlTranslation; any other parsed filters are not applied.
                var dateFilters = filters.Where(e => e.StringField == "CreateDate");

                var list = dateFilters.ToList();

                foreach (var e in list)
                {
                    e.StringField = "StartDate";
                }

                // Enum.Parse is case-sensitive and throws on a null or unknown Type. Both branches
                // parse it, so Type must always be a valid name.
                var type = Enum.Parse<WorkflowReqType>(request.Type);

                if (type == WorkflowReqType.circulatedfrom)
                {
                    // Each circulation join repeats an instance once per matching back-forward
                    // row.
                    q = from m in q
                        join p in bQ
                            on m.Id equals p.InstanceId
                        where p.ReceiveUid == request.Uid && p.ToUid != request.Uid
                        select m;
                }

                if (type == WorkflowReqType.circulatedto)
                {
                    q = from m in q
                        join p in bQ
                            on m.Id equals p.InstanceId
                        where p.ReceiveUid != request.Uid && p.ToUid != request.Uid
                        select m;
                }

                if (type == WorkflowReqType.circulated)
                {
                    q = from m in q
                        join p in bQ
                            on m.Id equals p.InstanceId
                        where p.ReceiveUid == request.Uid && p.ReceiveUid != p.ToUid
                        select m;
                }

                q = list.Where(e => e.OperatorString.Equals(">=", StringComparison.InvariantCultureIgnoreCase)).Aggregate(q, (current, param) => current.Where(e => e.StartDate >= DateTime.Parse(param.Value)));
                q = list.Where(e => e.OperatorString.Equals("<=", StringComparison.InvariantCultureIgnoreCase)).Aggregate(q, (current, param) => current.Where(e => e.StartDate <= DateTime.Parse(param.Value)));
            }
            else
            {
                // Same circulation narrowing as above, used when no class filters were given.
                var type = Enum.Parse<WorkflowReqType>(request.Type);

                if (type == WorkflowReqType.circulatedfrom)
                {
                    q = from m in q
                        join p in bQ
                            on m.Id equals p.InstanceId
                        where p.ReceiveUid == request.Uid && p.ToUid != request.Uid
                        select m;
                }

                if (type == WorkflowReqType.circulatedto)
                {
                    q = from m in q
                        join p in bQ
                            on m.Id equals p.InstanceId
                        where p.ReceiveUid != request.Uid && p.ToUid != request.Uid
                        select m;
                }

                if (type == WorkflowReqType.circulated)
                {
                    q = from m in q
                        join p in bQ
                            on m.Id equals p.InstanceId
                        where p.ReceiveUid == request.Uid && p.ReceiveUid != p.ToUid
                        select m;
                }
            }

            // Defaults to newest-started first when no sort is requested.
            var g = String.IsNullOrWhiteSpace(request.Sort) ? "startdate|desc" : request.Sort;

            q = q.ApplySort(g, _mappingContainer.Resolve<WorkFlowInstanceResource, WorkFlowInstanceEntity>());

            int count = await q.CountAsync();

            // Same 1-based paging as for tasks, with a negative skip clamped to 0.
            int skipCount = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            var result = await q.Skip(skipCount).Take(request.PageSize).ToListAsync();

            var page = new PagingResult<WorkFlowInstanceEntity>(request.PageIndex, request.PageSize, count, result);

            return page;
        }
    }
}
