/*
 * Reads and writes workflow data through Entity Framework: categories and workflow definitions
 * with their steps (activities), links (directions) and data transfers, the running instances, and
 * the tasks and task logs that move a record from one step to the next. Most methods add, flag or
 * remove entities on the shared CurrentContext. ChangeTaskStateAsync calls SaveChangesAsync
 * itself; the other methods below that change data do not. Several methods first look in the
 * change tracker for an attached entity with the same id, so the instance they change is the one
 * the context will save. Routing runs each link condition as SQL over the record's tables in
 * CheckWorkFlowCondition. Handlers stored on a task are a comma-wrapped id list such as ",3,7,",
 * read back by SplitUsers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;

namespace Renvevio.Repository
{
    partial class WorkFlowRepository : RepositoryBase, IWorkFlowRepository
    {
        /// <summary>
        /// Category rows of every kind share one set; each category query below filters on this
        /// Type value.
        /// </summary>
        private const int WorkFlowCategoryType = 2;
        private readonly ISqlCommandTranslator _sqlTranslator;
        private readonly IPropertyMappingContainer _mappingContainer;

        public WorkFlowRepository(ILogger<WorkFlowRepository> logger, IDbContextProvider provider, ISqlCommandTranslator sqlTranslator, IPropertyMappingContainer mappingContainer)
            : base(logger, provider)
        {
            _sqlTranslator = sqlTranslator;
            _mappingContainer = mappingContainer;
        }

        #region 工作流设计
        public async Task<IList<CategoryEntity>> GetWorkFlowCategorys()
        {
            return await EntityQuery<CategoryEntity>(false).Where(e => e.Type == WorkFlowCategoryType).OrderBy(e => e.Seq).ToListAsync();
        }

        public async Task<IList<WorkFlowEntity>> GetWorkFlows()
        {
            return await EntityQuery<WorkFlowEntity>(false).OrderBy(e => e.Seq).ThenBy(e => e.Id).ToListAsync();
        }

        public async Task<CategoryEntity> GetWorkFlowCategoryById(int id)
        {
            return await EntityQuery<CategoryEntity>(false).Where(e => e.Id == id && e.Type == WorkFlowCategoryType).FirstOrDefaultAsync();
        }

        /// <summary>
        /// GetWorkFlowList applies only the filters that are set: Cid above 0 limits to one
        /// category owner, a negative Type means any type, and an empty Filter matches every name
        /// and note.
        /// </summary>
        public async Task<PagingResult<WorkFlowEntity>> GetWorkFlowList(WorkFlowPagingRequest request)
        {
            var query = EntityQuery<WorkFlowEntity>(false);
            if (request.Cid > 0)
            {
                query = query.Where(e => e.Owner == request.Cid);
            }
            if (request.Type >= 0)
            {
                query = query.Where(e => e.Type == request.Type);
            }
            if (!string.IsNullOrEmpty(request.Filter))
            {
                // Copied to a local so the expression captures the string itself rather than the
                // request object.
                var filter = request.Filter;
                query = query.Where(e => e.Name.Contains(filter) || e.Note.Contains(filter));
            }
            // Counted before Skip and Take, so the total covers every matching row and not just
            // the returned page.
            var count = await query.CountAsync();
            // For example PageIndex 3 with PageSize 20 skips 40 rows; PageIndex 0 would give -20
            // and is clamped to 0, so it reads the first page.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            // ThenBy(Id) fixes the order of rows with equal Seq, so a row cannot show up on two
            // pages or on none between requests.
            var list = await query.OrderBy(e => e.Seq).ThenBy(e => e.Id).Skip(skip).Take(request.PageSize).ToListAsync();
            return new PagingResult<WorkFlowEntity>(request.PageIndex, request.PageSize, count, list);
        }

        /// <summary>
        /// Goes through GetWorkFlowStructureAsync, so the result carries its steps, links and
        /// transfers; GetWorkFlowAttribute below returns the bare row.
        /// </summary>
        public async Task<WorkFlowEntity> GetWorkFlowById(int id)
        {
            return await GetWorkFlowStructureAsync(e => e.Id == id);
        }

        public async Task<WorkFlowEntity> QueryWorkFlow(Expression<Func<WorkFlowEntity, bool>> predicate)
        {
            return await EntityQuery<WorkFlowEntity>(false).Where(predicate).FirstOrDefaultAsync();
        }

        public async Task<WorkFlowEntity> GetWorkFlowAttribute(int id)
        {
            return await EntityQuery<WorkFlowEntity>(false).Where(e => e.Id == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Nothing is written here: only these seven columns are flagged as modified, so a later
        /// save updates them and keeps every other column as stored.
        /// </summary>
        public Task UpdateWorkFlowAttribute(WorkFlowEntity entity)
        {
            var entry = CurrentContext.Entry(entity);
            entry.Property(e => e.Name).IsModified = true;
            entry.Property(e => e.Type).IsModified = true;
            entry.Property(e => e.TemplateId).IsModified = true;
            entry.Property(e => e.State).IsModified = true;
            entry.Property(e => e.Owner).IsModified = true;
            entry.Property(e => e.LastModUser).IsModified = true;
            entry.Property(e => e.LastModDate).IsModified = true;
            return Task.CompletedTask;
        }

        public Task UpdateWorkFlowName(WorkFlowEntity entity)
        {
            var entry = CurrentContext.Entry(entity);
            entry.Property(e => e.Name).IsModified = true;
            return Task.CompletedTask;
        }

        public async Task UpdateWorkFlowSeq(WorkFlowEntity entity)
        {
            // Only Id and Seq are loaded for the sibling rows under the same Owner, ordered by
            // their stored Seq.
            var list = await EntityQuery<WorkFlowEntity>(false).Where(e => e.Owner == entity.Owner).OrderBy(e => e.Seq)
                .Select(e => new WorkFlowEntity { Id = e.Id, Seq = e.Seq }).ToListAsync();
            // The row of the entity itself is replaced by the entity, so one instance per key is
            // attached.
            var index = list.FindIndex(e => e.Id == entity.Id);
            if (index >= 0)
            {
                var seq = entity.Seq;
                entity.Seq = list[index].Seq;
                // After these lines the entity stands in the list at its stored position while
                // carrying the requested Seq, which is what UpdateEntitySeq receives.
                list[index] = entity;
                entity.Seq = seq;
            }
            var type = typeof(WorkFlowEntity);
            // The callback flags only Seq on each row it is handed, so the rows built with just Id
            // and Seq update no other column.
            UpdateEntitySeq(entity, list, type.GetProperty(nameof(WorkFlowEntity.Id)), type.GetProperty(nameof(WorkFlowEntity.Seq)), e =>
            {
                CurrentContext.Entry(e).Property(p => p.Seq).IsModified = true;
            });
        }

        public async Task UpdateWorkFlowPosition(WorkFlowEntity entity)
        {
            var seqs = await EntityQuery<WorkFlowEntity>(false).Where(e => e.Owner == entity.Owner && e.Id != entity.Id).Select(e => e.Seq).ToListAsync();
            // The moved workflow goes after its new siblings: stored Seq values 0, 1 and 4 give 5;
            // an owner with no other workflow gives 0.
            entity.Seq = seqs.Any() ? seqs.Max() + 1 : 0;
            var entry = CurrentContext.Entry(entity);
            entry.Property(e => e.Owner).IsModified = true;
            entry.Property(e => e.Seq).IsModified = true;
        }

        public async Task DeleteWorkFlow(WorkFlowEntity entity)
        {
            var id = entity.Id;
            // Only Id and AutoCommandId are read; the removals below use key-only instances, so
            // the rows are deleted without loading their other columns.
            var activities = await EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.Owner == id).Select(e => new WorkFlowActivityEntity { Id = e.Id, AutoCommandId = e.AutoCommandId }).ToListAsync();
            // Steps with AutoCommandId 0 or less have no command, so only positive ids produce a
            // command to remove.
            RemoveRange(activities.Where(e => e.AutoCommandId > 0).Select(e => new CommandEntity { Id = e.AutoCommandId }));
            RemoveRange(activities.Select(e => new WorkFlowActivityEntity { Id = e.Id }));
            RemoveRange(await EntityQuery<WorkFlowDirectionEntity>(false).Where(e => e.Owner == id).Select(e => new WorkFlowDirectionEntity { Id = e.Id }).ToListAsync());
            RemoveRange(await EntityQuery<WorkFlowDataTransferEntity>(false).Where(e => e.Owner == id).Select(e => new WorkFlowDataTransferEntity { Id = e.Id }).ToListAsync());
            RemoveRange(await EntityQuery<WorkFlowPermissionEntity>(true).Where(e => e.WorkFlowId == id).ToListAsync());
            // If a workflow with this id is already tracked, that instance is removed instead of
            // the argument, since the context cannot track two instances with the same key.
            var tracked = CurrentContext.ChangeTracker.Entries<WorkFlowEntity>().FirstOrDefault(e => e.Entity.Id == id);
            Remove(tracked?.Entity ?? entity);
        }

        public async Task AddWorkFlow(WorkFlowEntity entity)
        {
            var generator = CreateGenerator<WorkFlowEntity>();
            entity.Id = await generator.NextAsync();
            var seqs = await EntityQuery<WorkFlowEntity>(false).Where(e => e.Owner == entity.Owner).Select(e => e.Seq).ToListAsync();
            // A new workflow is placed after its siblings under the same Owner, with Seq 0 when it
            // is the first.
            entity.Seq = seqs.Any() ? seqs.Max() + 1 : 0;
            await AddAsync(entity);
        }

        /// <summary>
        /// The reconciliation of steps, links and transfers stands in Add(WorkFlowEntity).
        /// </summary>
        public Task UpdateWorkFlow(WorkFlowEntity entity)
        {
            return Add(entity);
        }

        public Task<string> CheckWorkFlowDirectionCommand(WorkFlowDirectionEntity entity, object profile)
        {
            string message = null;
            if (!string.IsNullOrWhiteSpace(entity.Condition))
            {
                // The condition is only parsed here, never run; the result is null when there is
                // no condition or it parses, else a localized message that names the link, or
                // shows the condition text when the link has no name.
                var condition = SqlAbstractSyntaxTree.Parser.Parse(entity.Condition, e => e.search_condition(), _logger);
                if (condition == null)
                {
                    message = Localizer.GetString(LoggingEvents.ParseExpressionFailed, entity.Name ?? entity.Condition);
                }
            }
            return Task.FromResult(message);
        }

        public async Task<IList<int>> GetWorkFlowCategoryPath(int id)
        {
            var category = await EntityQuery<CategoryEntity>(false).Where(e => e.Id == id && e.Type == WorkFlowCategoryType).FirstOrDefaultAsync();
            // A path parsed as [1, 5] becomes [-1, 1, 5]; an unknown category or an empty FullPath
            // gives just [-1], so the list always starts with -1.
            var path = string.IsNullOrEmpty(category?.FullPath) ? new List<int>() : category.FullPath.SplitAndParseNumber();
            path.Insert(0, -1);
            return path;
        }

        public async Task<IList<WorkFlowActivityEntity>> GetWorkflowActivities(int id, Expression<Func<WorkFlowActivityEntity, WorkFlowActivityEntity>> selector = null)
        {
            var query = EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.Owner == id).OrderBy(e => e.Id);
            // With a selector only the projected shape comes back; either way steps are ordered by
            // Id.
            return selector == null ? await query.ToListAsync() : await query.Select(selector).ToListAsync();
        }

        public async Task<IList<WorkFlowActivityEntity>> QueryWorkFlowActivities(Expression<Func<WorkFlowActivityEntity, bool>> predicate)
        {
            return await EntityQuery<WorkFlowActivityEntity>(false).Where(predicate).ToListAsync();
        }

        public async Task<WorkFlowEntity> GetWorkFlowStructureAsync(Expression<Func<WorkFlowEntity, bool>> predicate)
        {
            // Without a match the method returns null and runs no further query.
            var entity = await EntityQuery<WorkFlowEntity>(false).Where(predicate).FirstOrDefaultAsync();
            if (entity == null)
            {
                return null;
            }
            var activities = await EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.Owner == entity.Id).OrderBy(e => e.Id).ToListAsync();
            var commandIds = activities.Where(e => e.AutoCommandId > 0).Select(e => e.AutoCommandId).ToList();
            if (commandIds.Any())
            {
                // All auto commands are read in one query and matched to their steps in memory;
                // steps with AutoCommandId 0 keep AutoCommand unset.
                var commands = await EntityQuery<CommandEntity>(false).Where(e => commandIds.Contains(e.Id)).ToListAsync();
                foreach (var activity in activities.Where(e => e.AutoCommandId > 0))
                {
                    activity.AutoCommand = commands.FirstOrDefault(e => e.Id == activity.AutoCommandId);
                }
            }
            var directions = await EntityQuery<WorkFlowDirectionEntity>(false).Where(e => e.Owner == entity.Id).OrderBy(e => e.Id).ToListAsync();
            // Transfers are read once for the workflow and split per link by DirectionId; a link
            // with none gets an empty list, not null.
            var transfers = await EntityQuery<WorkFlowDataTransferEntity>(false).Where(e => e.Owner == entity.Id).ToListAsync();
            foreach (var direction in directions)
            {
                direction.DataTransfers = transfers.Where(e => e.DirectionId == direction.Id).ToList();
            }
            // Steps become the node array and links the link array of the returned workflow.
            entity.NodeDataArray = activities;
            entity.LinkDataArray = directions;
            return entity;
        }
        #endregion

        #region 工作流实例
        public Task<PagingResult<WorkFlowInstanceEntity>> GetWorkflowInstanceList(WorkflowInstancePagingRequest request)
        {
            return GetWorkFlowInstancePagingListAsync(request);
        }

        public Task<PagingResult<WorkFlowInstanceEntity>> GetWorkFlowInstanceListAsync(WorkflowInstancePagingRequest request)
        {
            return GetWorkFlowInstancePageAsync(request);
        }

        public async Task<WorkFlowInstanceEntity> GetWorkFlowInstance(string id)
        {
            return await EntityQuery<WorkFlowInstanceEntity>(true).Where(e => e.Id == id).FirstOrDefaultAsync();
        }

        public async Task AddWorkFlowInstance(WorkFlowInstanceEntity entity)
        {
            if (string.IsNullOrEmpty(entity.Id))
            {
                // An Id given by the caller is kept; only a null or empty Id is replaced by a new
                // GUID string.
                entity.Id = Guid.NewGuid().ToString();
            }
            await AddAsync(entity);
        }

        [Obsolete]
        public Task UpdateWorkFlowInstance(WorkFlowInstanceEntity entity)
        {
            Update(entity);
            return Task.CompletedTask;
        }

        public Task DeleteWorkFlowInstance(WorkFlowInstanceEntity entity)
        {
            return DeleteWorkFlowDataAsync(new List<WorkFlowInstanceEntity> { entity });
        }

        public async Task DeleteWorkFlowDataAsync(IList<WorkFlowInstanceEntity> workFlowInstances)
        {
            // Instances whose Id is null are still passed on in the id list; an empty list returns
            // before any query.
            var ids = workFlowInstances.Select(e => e.Id).ToList();
            if (!ids.Any())
            {
                return;
            }
            // Logs first, then tasks, then the instances they point to, so every row is removed
            // along with those that refer to it.
            RemoveRange(await EntityQuery<WorkFlowTaskLogEntity>(true).Where(e => ids.Contains(e.InstanceId)).ToListAsync());
            RemoveRange(await EntityQuery<WorkFlowTaskEntity>(true).Where(e => ids.Contains(e.InstanceId)).ToListAsync());
            RemoveRange(await EntityQuery<WorkFlowInstanceEntity>(true).Where(e => ids.Contains(e.Id)).ToListAsync());
        }
        #endregion

        #region 工作流任务
        [Obsolete]
        public async Task<WorkFlowTaskEntity> QueryWorkflowTask(Expression<Func<WorkFlowTaskEntity, bool>> predicate)
        {
            return await EntityQuery<WorkFlowTaskEntity>(true).Where(predicate).FirstOrDefaultAsync();
        }

        public async Task AddWorkflowTask(WorkFlowTaskEntity entity)
        {
            if (string.IsNullOrEmpty(entity.Id))
            {
                entity.Id = Guid.NewGuid().ToString();
            }
            await AddAsync(entity);
        }

        public async Task AddWorkflowTaskLog(WorkFlowTaskLogEntity entity)
        {
            if (!string.IsNullOrEmpty(entity.Id))
            {
                // A stored log the caller reuses is updated in place.
                Update(entity);
                return;
            }
            // A log without an Id is new and gets a GUID before it is added.
            entity.Id = Guid.NewGuid().ToString();
            await AddAsync(entity);
        }

        [Obsolete]
        public Task UpdateWorkflowTask(WorkFlowTaskEntity entity)
        {
            Update(entity);
            return Task.CompletedTask;
        }

        public async Task<IList<WorkFlowTaskLogEntity>> GetWorkflowSchedule(Expression<Func<WorkFlowTaskLogEntity, bool>> predicate)
        {
            // IgnoreQueryFilters lets a log still find its user when global query filters would
            // hide that user row.
            var users = EntityQuery<UserEntity>(false).IgnoreQueryFilters();
            var latest = DateTime.MaxValue;
            // The GroupJoin with DefaultIfEmpty is a left join: a log with no matching user is
            // still returned, with Handler null.
            return await EntityQuery<WorkFlowTaskLogEntity>(false).Where(predicate)
                .GroupJoin(users, e => e.DealUser, u => u.Id, (e, u) => new { e, u })
                .SelectMany(h => h.u.DefaultIfEmpty(), (h, u) => new WorkFlowTaskLogEntity
                {
                    Id = h.e.Id,
                    Name = h.e.Name,
                    TaskId = h.e.TaskId,
                    InstanceId = h.e.InstanceId,
                    ActivityId = h.e.ActivityId,
                    ReportId = h.e.ReportId,
                    SubmitDate = h.e.SubmitDate,
                    DealType = h.e.DealType,
                    DealUser = h.e.DealUser,
                    Handler = u.Name,
                    DealDate = h.e.DealDate,
                    Description = h.e.Description,
                    SubmissionOpinion = h.e.SubmissionOpinion,
                    OpinionNote = h.e.OpinionNote
                })
                .OrderBy(e => e.DealDate ?? latest)
                .ToListAsync();
        }

        public async Task<object> GetWorkflowStepInfoAsync(Expression<Func<WorkFlowTaskEntity, bool>> predicate)
        {
            // Returns null without a task, the step of the task when it exists, and otherwise the
            // workflow row; callers have to check which type they got.
            var task = await EntityQuery<WorkFlowTaskEntity>(false).Where(predicate).FirstOrDefaultAsync();
            if (task == null)
            {
                return null;
            }
            var activity = await EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.Id == task.ActivityId).FirstOrDefaultAsync();
            if (activity != null)
            {
                return activity;
            }
            return await EntityQuery<WorkFlowEntity>(false).Where(e => e.Id == task.WorkFlowId).FirstOrDefaultAsync();
        }

        public async Task<IList<int>> GetWorkflowStep(Expression<Func<WorkFlowTaskEntity, bool>> predicate)
        {
            // Distinct, so a step holding several tasks for the same predicate is listed once.
            return await EntityQuery<WorkFlowTaskEntity>(false).Where(predicate).Select(e => e.ActivityId).Distinct().ToListAsync();
        }

        public Task<PagingResult<WorkFlowTaskEntity>> GetWorkflowTaskList(WorkflowTaskPagingRequest request)
        {
            var uid = request.Uid;
            // The wrapping commas keep ",5," from matching inside ",15," while still matching
            // ",3,5,7,".
            var suid = $",{uid},";
            // A task is listed for a user who may handle it, has handled it or created it.
            return GetWorkFlowTaskPageAsync(request, e => e.ExecUser.Contains(suid) || e.DealUser == uid || e.CreateUser == uid);
        }

        public Task<PagingResult<WorkFlowTaskEntity>> GetWorkFlowTaskListAsync(WorkflowTaskPagingRequest request, Expression<Func<WorkFlowTaskEntity, bool>> predicate)
        {
            return GetWorkFlowTaskPageAsync(request, predicate);
        }

        public async Task<IList<WorkFlowTaskEntity>> GetWorkflowTasks(string instanceId, Expression<Func<WorkFlowTaskEntity, WorkFlowTaskEntity>> taskSelector = null)
        {
            // Ordered by CreateDate, so the tasks come in the order the flow produced them.
            var query = EntityQuery<WorkFlowTaskEntity>(false).Where(e => e.InstanceId == instanceId).OrderBy(e => e.CreateDate);
            return taskSelector == null ? await query.ToListAsync() : await query.Select(taskSelector).ToListAsync();
        }

        /// <summary>
        /// Withdraws a submitted task: its successors still waiting are removed and the task is
        /// pending again.
        /// </summary>
        public async Task RollbackWorkflowTask(WorkFlowTaskEntity entity, int operation)
        {
            var id = entity.Id;
            // Only successors still Pending are withdrawn; a successor a user has taken or
            // finished stays, and the task below is reset anyway.
            var nexts = await EntityQuery<WorkFlowTaskEntity>(true).Where(e => e.PrevId == id && e.State == (int)WorkflowTaskState.Pending).ToListAsync();
            var nextIds = nexts.Select(e => e.Id).ToList();
            RemoveRange(await EntityQuery<WorkFlowTaskLogEntity>(true).Where(e => nextIds.Contains(e.TaskId)).ToListAsync());
            RemoveRange(nexts);
            // The tracked instance is preferred, so the reset lands on the object a pending save
            // will write.
            var task = CurrentContext.ChangeTracker.Entries<WorkFlowTaskEntity>().FirstOrDefault(e => e.Entity.Id == id)?.Entity
                ?? await EntityQuery<WorkFlowTaskEntity>(true).Where(e => e.Id == id).FirstOrDefaultAsync();
            if (task != null)
            {
                task.State = (int)WorkflowTaskState.Pending;
                task.NextId = null;
                task.DealDate = null;
                task.SubmitDate = null;
            }
            // The operation value is only logged; it does not change what is removed or reset.
            _logger.LogDebug("Workflow task {id} rollback with operation {operation}, {count} successors removed", id, operation, nextIds.Count);
        }

        /// <summary>
        /// Sends a task back to the step it came from: a new task for the previous step is created
        /// for the user who handled it, and the current task is finished.
        /// </summary>
        public async Task<WorkFlowTaskEntity> RollbackWorkflowTask(WorkFlowTaskEntity entity)
        {
            // A task without a previous task, or whose previous task or step is gone, is not sent
            // back and the result is null.
            var prev = await EntityQuery<WorkFlowTaskEntity>(false).Where(e => e.Id == entity.PrevId).FirstOrDefaultAsync();
            if (prev == null)
            {
                return null;
            }
            var activity = await EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.Id == prev.ActivityId).FirstOrDefaultAsync();
            if (activity == null)
            {
                return null;
            }
            var target = CreateNewWorkflowTask(entity, activity);
            // CreateNewWorkflowTask set PrevId to the current task; it is replaced so the new task
            // takes the place of the previous one in the chain.
            target.PrevId = prev.PrevId;
            target.TemplateId = prev.TemplateId;
            // The person who handled the previous step gets it again; if it was never dealt with
            // (DealUser 0), its creator gets it.
            target.ExecUser = $",{(prev.DealUser > 0 ? prev.DealUser : prev.CreateUser)},";
            target.CreateUser = entity.DealUser > 0 ? entity.DealUser : entity.CreateUser;
            entity.State = (int)WorkflowTaskState.Finished;
            entity.NextId = target.Id;
            // An existing DealDate is kept; only a task never dealt with is stamped now.
            entity.DealDate = entity.DealDate ?? DateTime.Now;
            await AddAsync(target);
            return target;
        }

        public async Task<List<string>> ChangeTaskStateAsync(int uid, WorkflowTaskState state, IList<string> list)
        {
            var failed = new List<string>();
            var suid = $",{uid},";
            // All requested tasks are read in one query and then matched in the order of the given
            // list.
            var tasks = await EntityQuery<WorkFlowTaskEntity>(true).Where(e => list.Contains(e.Id)).ToListAsync();
            foreach (var id in list)
            {
                var task = tasks.FirstOrDefault(e => e.Id == id);
                // A task that is missing, not in the state before this one (waiting before being
                // processed, processed before waiting again), or not given to the user is returned
                // as failed.
                if (task == null || task.State != (int)(state == WorkflowTaskState.Processing ? WorkflowTaskState.Pending : WorkflowTaskState.Processing) || task.ExecUser == null || !task.ExecUser.Contains(suid))
                {
                    failed.Add(id);
                    continue;
                }
                // Repeating an id fails the second time: with state Processing, the first pass
                // moves the task from Pending to Processing, so the second pass no longer finds
                // Pending.
                task.State = (int)state;
                // The user takes the task being processed, and gives it back when it waits again.
                task.DealUser = state == WorkflowTaskState.Processing ? uid : 0;
            }
            // The save runs even when every id failed; the list of failed ids is returned and
            // successful changes are kept.
            await CurrentContext.SaveChangesAsync();
            return failed;
        }

        public Task GetNextStepAsync(WorkflowTaskContext context, UserContext profile, bool unique)
        {
            return RouteToNext(context, profile, unique);
        }

        public Task GetCarbonCopyStepsAsync(WorkflowTaskContext context, UserContext profile)
        {
            // FilterCarbonCopyAsync sets context.CarbonCopys only when at least one copy link
            // leaves the current step.
            return FilterCarbonCopyAsync(context, profile);
        }

        public async Task<(WorkFlowActivityEntity nextActivity, IList<WorkFlowActivityEntity> ccActivities)> GetNextWorkFlowActivity(string taskId, int workflowId, JObject data, UserContext profile, bool carbonCopy = false)
        {
            var task = await EntityQuery<WorkFlowTaskEntity>(false).Where(e => e.Id == taskId).FirstOrDefaultAsync();
            // With no task the start is the Head step of the workflow, otherwise the step of the
            // task.
            var current = task == null
                ? await EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.Owner == workflowId && e.Type == (int)WorkflowActivityType.Head).FirstOrDefaultAsync()
                : await EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.Id == task.ActivityId).FirstOrDefaultAsync();
            if (current == null)
            {
                // The first item of the tuple is the current step, the second its following steps.
                return (null, new List<WorkFlowActivityEntity>());
            }
            var currentId = current.Id;
            // nextIds stays a query, so Contains below becomes a subquery and the next steps are
            // read in one round trip.
            var nextIds = EntityQuery<WorkFlowDirectionEntity>(false).Where(e => e.Owner == workflowId && e.PrevId == currentId).Select(e => e.NextId);
            var query = EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.Owner == workflowId && nextIds.Contains(e.Id));
            // carbonCopy chooses between the copy steps only and every step that is not a copy
            // step.
            query = carbonCopy
                ? query.Where(e => e.Type == (int)WorkflowActivityType.CarbonCopy)
                : query.Where(e => e.Type != (int)WorkflowActivityType.CarbonCopy);
            return (current, await query.OrderBy(e => e.Id).ToListAsync());
        }

        public async Task<IReadOnlyCollection<int>> PushWorkflowTaskAsync(WorkFlowTaskEntity entity)
        {
            var id = entity.Id;
            var now = DateTime.Now;
            // The tracked instance is preferred; otherwise the argument is used and only LastUrge
            // is flagged, so no other column is written.
            var task = CurrentContext.ChangeTracker.Entries<WorkFlowTaskEntity>().FirstOrDefault(e => e.Entity.Id == id)?.Entity ?? entity;
            task.LastUrge = now;
            CurrentContext.Entry(task).Property(e => e.LastUrge).IsModified = true;
            // The users urged are those holding the waiting successors of the task, or the task
            // itself when it is still waiting.
            var waiting = await EntityQuery<WorkFlowTaskEntity>(false)
                .Where(e => (e.PrevId == id || e.Id == id) && e.State == (int)WorkflowTaskState.Pending)
                .Select(e => e.ExecUser).ToListAsync();
            // ExecUser lists ",3,5," and ",5,9," give 3, 5 and 9; blank lists give no users.
            return waiting.SelectMany(SplitUsers).Distinct().ToList();
        }

        public async Task<bool> CanAutoForwardAsync(WorkFlowTaskEntity task, WorkFlowActivityEntity activity)
        {
            // A missing task or step, a step without Auto, a locked task or one not Pending never
            // forwards.
            if (task == null || activity == null || !activity.Auto || task.Lock || task.State != (int)WorkflowTaskState.Pending)
            {
                return false;
            }
            var id = task.Id;
            // A task whose step has a successor already waiting was forwarded before.
            return !await EntityQuery<WorkFlowTaskEntity>(false).AnyAsync(e => e.PrevId == id && e.State != (int)WorkflowTaskState.Finished);
        }

        public async Task<IReadOnlyDictionary<WorkFlowDirectionEntity, CommandEntity>> GetOutDirectionsAsync(WorkFlowActivityEntity start)
        {
            // Only links of the same workflow that leave the given step are read.
            var directions = await EntityQuery<WorkFlowDirectionEntity>(false).Where(e => e.Owner == start.Owner && e.PrevId == start.Id).ToListAsync();
            // A direction without a condition has no command and always passes.
            return directions.ToDictionary(e => e, e => string.IsNullOrWhiteSpace(e.Condition)
                ? null
                : new CommandEntity { Owner = e.Id, Filter = e.Condition, RawFilter = e.RawCondition });
        }

        public async Task<IReadOnlyCollection<WorkFlowActivityEntity>> GetNextWorkFlowActivity(IReadOnlyDictionary<WorkFlowDirectionEntity, CommandEntity> directions, int rid)
        {
            var passed = new List<int>();
            if (directions.Any())
            {
                // The step is taken from the first link's PrevId, so every link given is expected
                // to leave the same step, as GetOutDirectionsAsync returns them.
                var first = directions.Keys.First();
                var task = new WorkFlowTaskEntity { ReportId = rid };
                var activity = await EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.Id == first.PrevId).FirstOrDefaultAsync();
                // The task carries only ReportId, so CheckWorkFlowCondition falls back to the
                // step's TemplateId; with no DataSheets set, every checked condition loads the
                // template's sheets again.
                var context = new WorkflowTaskContext { WorkFlowTask = task, WorkFlowActivity = activity, RecordId = rid };
                // One command with one rid parameter serves every condition;
                // CheckWorkFlowCondition replaces only its text.
                using (var command = CurrentContext.Database.GetDbConnection().CreateCommand())
                {
                    var param = command.CreateParameter();
                    param.ParameterName = "rid";
                    param.Value = rid;
                    param.DbType = DbType.Int32;
                    command.Parameters.Add(param);
                    var sb = new StringBuilder(512);
                    foreach (var pair in directions)
                    {
                        // Cleared for each link, or the previous condition's SQL would precede the
                        // new one.
                        sb.Clear();
                        // A link without a command passes without a query; conditions run with no
                        // user profile.
                        if (pair.Value == null || await CheckWorkFlowCondition(command, sb, null, pair.Key, context))
                        {
                            passed.Add(pair.Key.NextId);
                        }
                    }
                }
            }
            // With no passing link, no step query is run and the list is empty.
            if (!passed.Any())
            {
                return new List<WorkFlowActivityEntity>();
            }
            return await EntityQuery<WorkFlowActivityEntity>(false).Where(e => passed.Contains(e.Id)).ToListAsync();
        }

        /// <summary>
        /// Handlers of a step as its permission settings give them: named users, departments or
        /// roles, roles within a department range, or the one who started the flow.
        /// </summary>
        public async Task<IReadOnlyCollection<int>> GetTaskHandlerFromStoreAsync(WorkFlowTaskEntity task, WorkFlowActivityEntity activity)
        {
            // ids holds the ids in the step's UserId list, read as user, department or permission
            // ids depending on the settings below.
            IEnumerable<int> users = new List<int>();
            var ids = SplitUsers(activity.UserId).ToList();
            switch ((WorkFlowExecutorType)activity.ExecRightType)
            {
                case WorkFlowExecutorType.Nominee:
                    switch ((WorkFlowNomineeType)activity.UserIdType)
                    {
                        case WorkFlowNomineeType.User:
                            // Named users are kept only when a user row with that id exists.
                            users = await EntityQuery<UserEntity>(false).Where(e => ids.Contains(e.Id)).Select(e => e.Id).ToListAsync();
                            break;
                        case WorkFlowNomineeType.Department:
                            users = await EntityQuery<UserOrgEntity>(false).Where(e => ids.Contains(e.DeptId)).Select(e => e.UserId).ToListAsync();
                            break;
                        default:
                            // Any other nominee type reads ids as permission ids and takes every
                            // user holding one.
                            users = await EntityQuery<UserPermissionEntity>(false).Where(e => ids.Contains(e.PermissionId)).Select(e => e.UserId).ToListAsync();
                            break;
                    }
                    break;
                case WorkFlowExecutorType.Role:
                    // Users come from GetWorkFlowLimitedUser with the step's RoleId and OrgType
                    // and a third argument of 0.
                    users = await GetWorkFlowLimitedUser(activity.RoleId, activity.OrgType, 0);
                    break;
                case WorkFlowExecutorType.Initiator:
                    var instanceId = task.InstanceId;
                    // The initiator is the StartUser of the task's instance; an unknown instance
                    // gives no user.
                    users = await EntityQuery<WorkFlowInstanceEntity>(false).Where(e => e.Id == instanceId).Select(e => e.StartUser).ToListAsync();
                    break;
                default:
                    // With no ids, an unknown executor type gives an empty result without a query.
                    if (ids.Any())
                    {
                        users = await EntityQuery<UserEntity>(false).Where(e => ids.Contains(e.Id)).Select(e => e.Id).ToListAsync();
                    }
                    break;
            }
            // A user reached through two departments or permissions is listed once.
            return users.Distinct().ToList();
        }

        public async Task<bool> UpdateWorkflowTaskStateAsync(string id, int uid, WorkflowTaskState from, WorkflowTaskState to)
        {
            var task = CurrentContext.ChangeTracker.Entries<WorkFlowTaskEntity>().FirstOrDefault(e => e.Entity.Id == id)?.Entity
                ?? await EntityQuery<WorkFlowTaskEntity>(true).Where(e => e.Id == id).FirstOrDefaultAsync();
            // The call is accepted when the task is in the from state or already in the to state,
            // so a repeated call succeeds and stamps uid again; a missing task or any other state
            // gives false.
            if (task == null || (task.State != (int)from && task.State != (int)to))
            {
                return false;
            }
            task.State = (int)to;
            task.DealUser = uid;
            // DealDate is stamped only on the first change and kept afterwards; nothing is saved
            // here.
            task.DealDate = task.DealDate ?? DateTime.Now;
            return true;
        }

        public WorkFlowTaskEntity CreateNewWorkflowTask(WorkFlowTaskEntity current, WorkFlowActivityEntity nextActivity)
        {
            // The new task is only built, not added to the context; the caller adds it. It starts
            // Pending, with PrevId pointing at the current task.
            return new WorkFlowTaskEntity
            {
                Id = Guid.NewGuid().ToString(),
                Type = nextActivity.Type,
                Name = nextActivity.Name,
                InstanceId = current.InstanceId,
                WorkFlowId = current.WorkFlowId,
                ActivityId = nextActivity.Id,
                ActivityType = nextActivity.Type,
                State = (int)WorkflowTaskState.Pending,
                CreateUser = current.DealUser,
                CreateDate = DateTime.Now,
                TemplateId = nextActivity.IsTemplate && nextActivity.TemplateId > 0 ? nextActivity.TemplateId : current.TemplateId,
                ReportId = current.ReportId,
                ForkTemplateId = current.ForkTemplateId,
                ForkReportId = current.ForkReportId,
                Note = current.Note,
                PrevId = current.Id,
                ReDo = nextActivity.ReDo,
                Cancel = nextActivity.Cancel,
                Back = nextActivity.Back,
                BatchSubmit = nextActivity.BatchSubmit,
                Message = nextActivity.IsMessage,
                BackMsg = nextActivity.BackMsg,
                BackStart = nextActivity.BackStart,
                AlertDay = nextActivity.AlertDay,
                DeadDay = nextActivity.DeadDay,
                AlertUnit = nextActivity.AlertUnit
            };
        }

        public async Task<string> BuildTaskNote(DataSheetEntity sheet, int recordId, int type, string fields)
        {
            // Without a sheet, a field list or a table name, the note is an empty string and no
            // query is run.
            if (sheet == null || string.IsNullOrWhiteSpace(fields) || string.IsNullOrEmpty(sheet.TableName))
            {
                return string.Empty;
            }
            var keys = fields.SplitAndParseNumber();
            var sheetId = sheet.Id;
            // Fields already loaded on the sheet are used; otherwise they are read by Owner.
            var all = sheet.Children?.ToList() ?? await EntityQuery<DataFieldEntity>(false).Where(e => e.Owner == sheetId).ToListAsync();
            all = all.OrderBy(e => e.Seq).ToList();
            // Type 0 gives field ids, type 1 positions in the sheet's field order.
            var columns = type == 1
                ? keys.Where(i => i >= 0 && i < all.Count).Select(i => all[i].Column).ToList()
                : keys.Select(k => all.FirstOrDefault(e => e.Id == k)?.Column).Where(e => e != null).ToList();
            if (!columns.Any())
            {
                return string.Empty;
            }
            var connection = CurrentContext.Database.GetDbConnection();
            // The connection is opened only when closed and closed again in finally only then, so
            // a connection the context already holds open stays open.
            var opened = connection.State != ConnectionState.Open;
            if (opened)
            {
                await connection.OpenAsync();
            }
            try
            {
                using var command = connection.CreateCommand();
                // The command joins the context's current transaction, if any, so it can run on a
                // connection that has one.
                command.Transaction = CurrentContext.Database.CurrentTransaction?.GetDbTransaction();
                command.CommandText = $"SELECT {string.Join(", ", columns)} FROM {sheet.TableName} WHERE RID = @rid";
                var param = command.CreateParameter();
                param.ParameterName = "rid";
                param.Value = recordId;
                command.Parameters.Add(param);
                using var reader = await command.ExecuteReaderAsync();
                var values = new List<string>();
                // Only the first row is read; null cells are skipped and blank text is removed
                // below, so values "A", null and "B" give "A B".
                if (await reader.ReadAsync())
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        if (!reader.IsDBNull(i))
                        {
                            values.Add(Convert.ToString(reader.GetValue(i)));
                        }
                    }
                }
                return string.Join(" ", values.Where(e => !string.IsNullOrWhiteSpace(e)));
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
        }

        public async Task<IDictionary<WorkFlowTaskEntity, WorkFlowTaskLogEntity>> CreateNextWorkflowTask(WorkFlowTaskEntity task, WorkFlowActivityEntity currentActivity, WorkFlowActivityEntity nextActivity, int uid, int recordId, IReadOnlyCollection<int> handlers, string note)
        {
            var result = new Dictionary<WorkFlowTaskEntity, WorkFlowTaskLogEntity>();
            // Without handlers no task is built, the result is empty and NextId of the current
            // task is unchanged.
            if (handlers == null || !handlers.Any())
            {
                return result;
            }
            // A preemptive step gets one task shared by every handler; concurrent and countersign
            // steps get one task per handler.
            var groups = nextActivity.DealType == (int)WorkflowActivityProcessType.Concurrent || nextActivity.DealType == (int)WorkflowActivityProcessType.Countersign
                ? handlers.Select(e => new[] { e }).ToList()
                : new List<int[]> { handlers.ToArray() };
            var now = DateTime.Now;
            foreach (var group in groups)
            {
                var next = CreateNewWorkflowTask(task, nextActivity);
                next.CreateUser = uid;
                next.CreateDate = now;
                // ReportId and CreateUser taken from the current task are replaced by the given
                // record and user.
                next.ReportId = recordId;
                next.Note = note;
                next.ExecUser = $",{string.Join(",", group)},";
                // Each new task gets its own log with no DealDate, which TryCreateWorkflowTaskLog
                // finds and completes once the task is dealt with.
                var log = new WorkFlowTaskLogEntity
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = currentActivity?.Name ?? task.Name,
                    TaskId = next.Id,
                    InstanceId = next.InstanceId,
                    ActivityId = nextActivity.Id,
                    ReportId = recordId,
                    Description = note
                };
                await AddAsync(next);
                await AddAsync(log);
                result.Add(next, log);
            }
            // NextId points only at the first new task, even when several were created.
            task.NextId = result.Keys.First().Id;
            return result;
        }

        public async Task<WorkFlowTaskLogEntity> TryCreateWorkflowTaskLog(WorkFlowTaskEntity task, WorkFlowActivityEntity activity, int uid, DateTime dealdate)
        {
            var id = task.Id;
            // The tracker is searched first, so a log added in the same unit of work and not yet
            // saved is reused instead of being added twice.
            var log = CurrentContext.ChangeTracker.Entries<WorkFlowTaskLogEntity>().Select(e => e.Entity).FirstOrDefault(e => e.TaskId == id && e.DealDate == null)
                ?? await EntityQuery<WorkFlowTaskLogEntity>(true).Where(e => e.TaskId == id && e.DealDate == null).FirstOrDefaultAsync();
            // Only when no open log exists is a new one created; either way the user and both
            // dates are stamped below.
            if (log == null)
            {
                log = new WorkFlowTaskLogEntity
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = activity?.Name ?? task.Name,
                    TaskId = id,
                    InstanceId = task.InstanceId,
                    ActivityId = task.ActivityId,
                    ReportId = task.ReportId
                };
                await AddAsync(log);
            }
            log.DealUser = uid;
            log.DealDate = dealdate;
            log.SubmitDate = dealdate;
            return log;
        }

        /// <summary>
        /// Leaves a message for each user who gets one of the new tasks; returns those users.
        /// </summary>
        public async Task<IReadOnlyList<int>> WorkFlowMsgAlertAsync(WorkFlowActivityEntity currentActivity, WorkFlowTaskEntity currentTask, List<WorkFlowTaskEntity> newTaskEntities, UserContext profile)
        {
            var receivers = new List<int>();
            // A null list returns an empty result; an empty one does too, after the loop.
            if (newTaskEntities == null)
            {
                return receivers;
            }
            var now = DateTime.Now;
            foreach (var task in newTaskEntities)
            {
                // A user named twice in one task gets one message, but a user on two tasks gets
                // two messages and is still listed once in the result.
                foreach (var user in SplitUsers(task.ExecUser).Distinct())
                {
                    await AddAsync(new MessageEntity
                    {
                        Id = Guid.NewGuid().ToString(),
                        Sender = profile?.Id ?? 0,
                        SenderName = profile?.Name,
                        Receiver = user,
                        SendTime = now,
                        TemplateId = task.TemplateId,
                        RecordId = task.ReportId,
                        Content = $"{currentActivity?.Name} {task.Name} {task.Note}".Trim(),
                        TaskId = task.Id
                    });
                    receivers.Add(user);
                }
            }
            return receivers.Distinct().ToList();
        }
        #endregion

        #region 辅助
        /// <summary>
        /// The user the request runs for.
        /// </summary>
        private (int UserId, string Name) WebUser
        {
            get
            {
                // With no accessor or no user context the result is (0, null).
                var user = DbContextProvider.GetService<IUserContextAccessor>()?.UserContext;
                return (user?.Id ?? 0, user?.Name);
            }
        }

        /// <summary>
        /// Runs a query with named parameters and returns its rows as one table of the given name.
        /// </summary>
        private async Task<DataSet> QueryCustomSqlDataSetAsync(string sql, string tableName, IDictionary<string, object> parameters)
        {
            var dataSet = new DataSet();
            var connection = CurrentContext.Database.GetDbConnection();
            // The connection is opened only when closed and closed again only then, leaving an
            // already open connection as it was.
            var opened = connection.State != ConnectionState.Open;
            if (opened)
            {
                await connection.OpenAsync();
            }
            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.Transaction = CurrentContext.Database.CurrentTransaction?.GetDbTransaction();
                // A null dictionary runs the query without parameters; null values are sent as
                // DBNull.
                foreach (var pair in parameters ?? new Dictionary<string, object>())
                {
                    var param = command.CreateParameter();
                    param.ParameterName = pair.Key;
                    param.Value = pair.Value ?? DBNull.Value;
                    command.Parameters.Add(param);
                }
                using var reader = await command.ExecuteReaderAsync();
                var table = new DataTable(tableName);
                // DataTable.Load reads the whole result into the table, so the reader is not
                // needed afterwards.
                table.Load(reader);
                dataSet.Tables.Add(table);
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
            return dataSet;
        }

        private static IEnumerable<int> SplitUsers(string users)
        {
            if (string.IsNullOrWhiteSpace(users))
            {
                return Enumerable.Empty<int>();
            }
            // ",3,,x,-2,5," gives 3 and 5: empty parts are dropped and non-numeric or non-positive
            // parts become 0 and are filtered out. The sequence is lazy and is split again on each
            // enumeration.
            return users.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => int.TryParse(e, out var v) ? v : 0).Where(e => e > 0);
        }

        /// <summary>
        /// Loads the permission rows of a workflow; false when the workflow does not exist.
        /// </summary>
        private bool SetWorkFlowPermission(int id, IList<IdNameUnitResource> list, out IList<WorkFlowPermissionEntity> entity)
        {
            entity = null;
            // A null list or an unknown workflow gives false with entity left null; these queries
            // run synchronously.
            if (list == null || !EntityQuery<WorkFlowEntity>(false).Any(e => e.Id == id))
            {
                return false;
            }
            entity = EntityQuery<WorkFlowPermissionEntity>(true).Where(e => e.WorkFlowId == id).ToList();
            return true;
        }

        /// <summary>
        /// Runs the condition of a direction against the record of the task: the condition names
        /// fields as [Sheet].[Field] of the task's form; it passes when the record meets it.
        /// </summary>
        private async Task<bool> CheckWorkFlowCondition(DbCommand command, StringBuilder sb, UserContext profile, WorkFlowDirectionEntity flow, WorkflowTaskContext context)
        {
            // The task's template is used when above 0, else the step's, else 0.
            var templateId = context.WorkFlowTask?.TemplateId > 0 ? context.WorkFlowTask.TemplateId : context.WorkFlowActivity?.TemplateId ?? 0;
            var sheets = context.DataSheets;
            if (sheets == null || !sheets.Any())
            {
                // Sheets carried in the context are reused; otherwise they are loaded for the
                // template on every call.
                sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == templateId);
            }
            var used = new List<DataSheetEntity>();
            var runtime = DbContextProvider.RuntimeSqlGenerationHelper;
            // Each [Sheet].[Field] naming a known field becomes its column qualified by the table
            // and quoted by the provider's helper; unknown names stay as written.
            var condition = Regex.Replace(flow.Condition, @"\[([^\]]+)\]\s*\.\s*\[([^\]]+)\]", m =>
            {
                var sheet = sheets.FirstOrDefault(e => e.Name == m.Groups[1].Value);
                var field = sheet?.Children?.FirstOrDefault(e => e.Name == m.Groups[2].Value);
                if (field == null)
                {
                    return m.Value;
                }
                if (!used.Contains(sheet))
                {
                    // Sheets are collected in order of first use, and the first one supplies the
                    // RID filter below.
                    used.Add(sheet);
                }
                return runtime.DelimitIdentifier(field.Column, sheet.TableName);
            });
            // A condition naming no known field is run against the first sheet; with no sheets at
            // all it fails without a query.
            if (!used.Any())
            {
                var main = sheets.FirstOrDefault();
                if (main == null)
                {
                    return false;
                }
                used.Add(main);
            }
            // The text built is SELECT COUNT(1) FROM A, B WHERE A.RID = @rid AND A.RID = B.RID AND
            // (condition), so the condition passes when the record has at least one matching row.
            sb.Append("SELECT COUNT(1) FROM ").AppendJoin(", ", used.Select(e => runtime.DelimitIdentifier(e.TableName)));
            sb.Append(" WHERE ").Append(runtime.DelimitIdentifier("RID", used[0].TableName)).Append(" = @rid");
            foreach (var other in used.Skip(1))
            {
                sb.Append(" AND ").Append(runtime.DelimitIdentifier("RID", used[0].TableName)).Append(" = ").Append(runtime.DelimitIdentifier("RID", other.TableName));
            }
            sb.Append(" AND (").Append(condition).Append(')');
            // The text is replaced on every call, so one command with its rid parameter can serve
            // many conditions, as long as the caller clears sb between calls.
            command.CommandText = sb.ToString();
            command.Transaction = CurrentContext.Database.CurrentTransaction?.GetDbTransaction();
            var connection = command.Connection;
            // The connection is opened only if closed and closed again in finally only then.
            var opened = connection.State != ConnectionState.Open;
            if (opened)
            {
                await connection.OpenAsync();
            }
            try
            {
                return Convert.ToInt32(await command.ExecuteScalarAsync()) > 0;
            }
            catch (DbException ex)
            {
                // A database error counts as a failed condition and is logged with the SQL; other
                // exceptions propagate.
                _logger.LogWarning(ex, "Workflow direction {id} condition failed: {sql}", flow.Id, command.CommandText);
                return false;
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Readers of the DataSet a custom query gives.
    /// </summary>
    internal static class WorkFlowDataSetExtensions
    {
        public static async Task<DataTable> GetFirstTableAsync(this Task<DataSet> dataSet)
        {
            var set = await dataSet;
            // A DataSet with no table gives an empty table, never null.
            return set.Tables.Count > 0 ? set.Tables[0] : new DataTable();
        }

        public static async Task<string> GetFirstStringAsync(this Task<DataSet> dataSet)
        {
            var table = await dataSet.GetFirstTableAsync();
            // The first cell of the first row as text; no row, no column or DBNull gives null.
            return table.Rows.Count > 0 && table.Columns.Count > 0 && table.Rows[0][0] != DBNull.Value ? Convert.ToString(table.Rows[0][0]) : null;
        }

        public static async Task<List<DataRow>> ToListAsync(this Task<DataSet> dataSet)
        {
            var table = await dataSet.GetFirstTableAsync();
            // All rows of the first table, or an empty list when the query returned none.
            return table.Rows.Cast<DataRow>().ToList();
        }
    }
}
