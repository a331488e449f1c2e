/*
 * Manages persistence for scheduled cron jobs, including their child nodes, triggers, execution
 * logs and the write-formula records that write-formula nodes point to. Reads left-join each job
 * to its executor user. Writes assign ids to a job and its new children from one generator sized
 * to the number of rows needed. Node payloads pass through a per-type converter: the Request
 * object becomes the binary Body on write, and Body becomes Request again on read. It also
 * schedules Quartz jobs for nodes and records each run in a log that also updates the job's
 * last-execution columns.
 */
using LiteDB;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Z.EntityFramework.Plus;

namespace Renvevio.Repository
{
    /// <summary>
    /// Repository for cron jobs; the context, id generators and the add, update and remove helpers
    /// it uses all come from RepositoryBase.
    /// </summary>
    public class CronJobRepository : RepositoryBase, ICronJobRepository
    {
        public CronJobRepository(ILogger<RepositoryBase> logger, IDbContextProvider provider) : base(logger, provider)
        {
        }

        /// <summary>
        /// 获取分页列表
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<PagingResult<CronJobEntity>> GetCronJobListAsync(CronJobPagingRequest request)
        {
            // The GroupJoin plus SelectMany with DefaultIfEmpty forms a left outer join, so jobs
            // with no matching executor user still appear. Only the seven projected fields are
            // filled, and Nodes and Triggers stay unset.
            var query = CurrentContext.Set<CronJobEntity>().AsNoTracking()
                .GroupJoin(CurrentContext.Set<UserEntity>(), m => m.Executor, u => u.Id, (m, tmp) => new { m, tmp })
                .SelectMany(h => h.tmp.DefaultIfEmpty(), (h, e) => new CronJobEntity()
                {
                    Id = h.m.Id,
                    Name = h.m.Name,
                    State = h.m.State,
                    Type = h.m.Type,
                    Seq = h.m.Seq,
                    Executor = h.m.Executor,
                    ExecutorName = e.Name
                });

            // The total is counted over the whole joined query before paging, so it reflects every
            // job and not just the current page.
            var total = await query.CountAsync();
            // Converts the 1-based page number to a row offset: PageIndex 3 with PageSize 20 skips
            // 40 rows. PageIndex 0 would give -20, which Math.Max clamps to 0.
            var idx = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var items = await query.Skip(idx).Take(request.PageSize).ToListAsync();
            return new PagingResult<CronJobEntity>(request.PageIndex, request.PageSize, total, items);
        }

        /// <summary>
        /// 获取Cron job
        /// </summary>
        /// <param name="id"></param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        public async Task<CronJobEntity> GetCronJobEntityAsync(int id, bool tracking = false)
        {
            // Same left join as the list query, and it is always untracked. The tracking flag only
            // affects the node and trigger queries below.
            var query = CurrentContext.Set<CronJobEntity>().AsNoTracking()
                .GroupJoin(CurrentContext.Set<UserEntity>(), m => m.Executor, u => u.Id, (m, tmp) => new { m, tmp })
                .SelectMany(h => h.tmp.DefaultIfEmpty(), (h, e) => new CronJobEntity()
                {
                    Id = h.m.Id,
                    Name = h.m.Name,
                    State = h.m.State,
                    Type = h.m.Type,
                    Seq = h.m.Seq,
                    Executor = h.m.Executor,
                    ExecutorName = e.Name
                });

            // Returns null when no job has this id, and then no children are loaded.
            var item = await query.FirstOrDefaultAsync(e => e.Id == id);

            if (item != null)
            {
                // Nodes are ordered by Seq, which fixes the order callers see the job's steps in.
                item.Nodes = await EntityQuery<CronJobNodeEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync();
                foreach (var node in item.Nodes)
                {
                    var converter = CreateConverter(_logger, (CronJobType)node.Type);
                    // Only department-sync node types have a converter. For every other type the
                    // converter is null, so Request stays null, and a Body that fails to convert
                    // also yields null.
                    node.Request = (DepartmentSyncRequest)converter?.FromEntity(node);
                }
                item.Triggers = await EntityQuery<CronJobTriggerEntity>(tracking).Where(e => e.Owner == id).ToListAsync();
            }

            return item;
        }

        /// <summary>
        /// 新增Cron job
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task AddCronJobAsync(CronJobEntity entity)
        {
            // Starts at 1 for the job's own id and adds one per node and one per trigger. With 2
            // nodes and 1 trigger the generator is sized for 4 ids.
            var count = 1;
            if (entity.Nodes != null)
            {
                count += entity.Nodes.Count;
            }
            if (entity.Triggers != null)
            {
                count += entity.Triggers.Count;
            }

            var generator = CreateGenerator<CronJobEntity>(count);
            // The job id must be taken before the loops, because each child copies it into Owner.
            entity.Id = await generator.NextAsync();

            var nodes = entity.Nodes;
            if (nodes != null && nodes.Any())
            {
                foreach (var node in nodes)
                {
                    var converter = CreateConverter(_logger, (CronJobType)node.Type);
                    node.Id = generator.Next();
                    node.Owner = entity.Id;
                    // A node with no Request gets a null Body, and so does a node type with no
                    // converter.
                    node.Body = node.Request == null ? null : converter?.ToEntity(node.Request);
                }
                await AddRangeAsync(nodes);
            }

            var triggers = entity.Triggers;
            if (triggers != null && triggers.Any())
            {
                // All is used only to run the assignment on every trigger; the lambda always
                // returns true, so no element stops the loop.
                triggers.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(triggers);
            }
            // Puts the new job last. MaxAsync over int? gives null on an empty table, null + 1
            // stays null, and ?? turns it into 0. A current maximum of 7 gives 8.
            entity.Seq = await CurrentContext.Set<CronJobEntity>().MaxAsync(e => (int?)e.Seq) + 1 ?? 0;

            // cron job
            await AddAsync(entity);
        }

        /// <summary>
        /// 删除Cron job
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task DeleteCronJobAsync(CronJobEntity entity)
        {
            // Expects Nodes and Triggers to be loaded. Collects the TargetId of each write-formula
            // node so the linked formula rows are removed together with the job.
            var limit = entity.Nodes.Where(e => e.Type == (int)CronJobType.WriteFormula).Select(e => e.TargetId).ToHashSet();
            await DeleteCronJobWriteFormulaAsync(limit);

            RemoveRange(entity.Nodes);
            RemoveRange(entity.Triggers);
            Remove(entity);

            _logger.LogInformation("remove {0} entity {1},identitys = {2}", 1, nameof(CronJobEntity), entity.Id);
        }

        /// <summary>
        /// 更新Cron job
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task UpdateCronJobAsync(CronJobEntity entity)
        {
            // Only children with Id 0 are new and need ids. The job keeps its existing id, so the
            // generator is sized to the new children alone.
            var count = 0;
            count += entity.Nodes.Count(e => e.Id == 0);
            count += entity.Triggers.Count(e => e.Id == 0);

            var generator = CreateGenerator<CronJobEntity>(count);

            //两次循环，所以使用临时列表加速

            #region 构建子实体操作列表,删除/更新/添加

            var originNodes = await CurrentContext.Set<CronJobNodeEntity>().AsNoTracking().Where(e => e.Owner == entity.Id).ToListAsync();
            var originNodeIds = originNodes.Select(e => e.Id).ToList();
            // Nodes stored for this job whose ids are absent from the incoming non-zero ids are
            // deleted. For example, stored {5,6,7} and incoming {5,7,0} removes 6.
            var removeNodes = originNodeIds.Except(entity.Nodes.Where(e => e.Id != 0).Select(e => e.Id)).ToList();
            // Stub entities carrying only the key are enough to mark rows for removal, so the full
            // rows are not loaded.
            RemoveRange(removeNodes.Select(id => new CronJobNodeEntity() { Id = id }));
            // A removed write-formula node's TargetId is used to delete its salary write-formula and that
            // formula's fields, sources and relations.
            var writeFormulaNodeIds = originNodes.Where(e => removeNodes.Contains(e.Id) && e.Type == (int)CronJobType.WriteFormula).Select(e => e.TargetId).ToHashSet();
            await DeleteCronJobWriteFormulaAsync(writeFormulaNodeIds);

            // Only incoming nodes whose ids already belong to this job are treated as updates, and
            // their Body is rebuilt from Request.
            var updateNodes = entity.Nodes.Where(e => originNodeIds.Contains(e.Id)).ToList();
            if (updateNodes.Any())
            {
                foreach (var node in updateNodes)
                {
                    var converter = CreateConverter(_logger, (CronJobType)node.Type);
                    node.Body = node.Request == null ? null : converter?.ToEntity(node.Request);
                }
                UpdateRange(updateNodes);
            }

            // Id 0 marks a node added in this edit. It receives a fresh id and this job as its
            // Owner.
            var addNodes = entity.Nodes.Where(e => e.Id == 0).ToList();
            if (addNodes.Any())
            {
                foreach (var node in addNodes)
                {
                    var converter = CreateConverter(_logger, (CronJobType)node.Type);
                    node.Id = generator.Next();
                    node.Owner = entity.Id;
                    node.Body = node.Request == null ? null : converter?.ToEntity(node.Request);
                }
                await AddRangeAsync(addNodes);
            }

            #endregion

            #region 构建子实体操作列表,更新/添加

            // Projecting to ids keeps the original triggers untracked, so the incoming trigger
            // instances can be attached for update without key conflicts.
            var originTriggers = await CurrentContext.Set<CronJobTriggerEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            var removeTriggers = originTriggers.Except(entity.Triggers.Where(e => e.Id != 0).Select(e => e.Id));
            RemoveRange(removeTriggers.Select(id => new CronJobTriggerEntity() { Id = id }));

            var updateTriggers = entity.Triggers.Where(e => originTriggers.Contains(e.Id));
            UpdateRange(updateTriggers);
            var addTriggers = entity.Triggers.Where(e => e.Id == 0).ToList();
            if (addTriggers.Any())
            {
                addTriggers.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(addTriggers);
            }
            #endregion

            // Update marks every column modified. These exclusions keep the key, the ordering, the
            // creation data and the last-execution data the log writes, so a client payload cannot
            // overwrite them.
            var entry = Update(entity);
            entry.Property(e => e.Id).IsModified = false;
            entry.Property(e => e.Seq).IsModified = false;
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;
            entry.Property(e => e.LastExecutionState).IsModified = false;
            entry.Property(e => e.LastExecutionTime).IsModified = false;
        }

        /// <summary>
        /// 更新排序
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task UpdateCronJobSeqAsync(CronJobEntity entity)
        {
            // Loads every job's Id and Seq in Seq order; the moved job's new position is applied
            // against this full list.
            var entityList = await CurrentContext.Set<CronJobEntity>().AsQueryable().OrderBy(d => d.Seq)
                 .Select(e => new CronJobEntity
                 {
                     Id = e.Id,
                     Seq = e.Seq,
                 }).ToListAsync();

            var type = typeof(CronJobEntity);
            var keyProperty = type.GetProperty(nameof(CronJobEntity.Id));
            var seqProperty = type.GetProperty(nameof(CronJobEntity.Seq));

            // Callback that marks only the Seq column as modified on whichever job it is given, so
            // other columns are not written.
            Action<CronJobEntity> markSeqModified = e =>
            {
                CurrentContext.Entry(e).Property(p => p.Seq).IsModified = true;
            };

            // The Id and Seq properties are passed by reflection, which lets the shared base
            // routine work on this entity type.
            UpdateEntitySeq(entity, entityList, keyProperty, seqProperty, markSeqModified);
        }

        /// <summary>
        /// 启用/禁用
        /// </summary>
        /// <param name="id"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public async Task PatchCronJobAsync(int id, int state)
        {
            var entity = await CurrentContext.Set<CronJobEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity != null)
            {
                // Any non-zero state enables the job, and 0 disables it.
                entity.State = state == 0 ? false : true;
                // Only State is flagged as modified. A missing id changes nothing.
                Update(entity).Property(e => e.State).IsModified = true;
            }
        }
        /// <summary>
        /// 更新执行日志状态
        /// </summary>
        /// <param name="id"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public async Task UpdateExecutionStateAsync(int id, int state)
        {
            var entity = await CurrentContext.Set<CronJobEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity != null)
            {
                entity.ExecutionState = state;
                Update(entity).Property(e => e.ExecutionState).IsModified = true;
            }

            // Unlike the other write methods here, this one calls SaveAsync itself, so the state
            // is persisted before it returns.
            await SaveAsync();
        }

        /// <summary>
        /// 构建Job
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="scheduler"></param>
        /// <param name="entity"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        public async Task BuildJobAsync<T>(IScheduler scheduler, CronJobEntity entity, CronJobNodeEntity node)
        {
            // Jobs are grouped by the job class name, and each node id is the key name within that
            // group.
            var entries = await scheduler.GetJobKeys(Quartz.Impl.Matchers.GroupMatcher<JobKey>.GroupEquals($"{typeof(T).Name}"));
            // Schedules only when no job with this node id exists yet in the group, so calling it
            // again for a running node does nothing.
            if (!entries.Any() || entries.All(e => e.Name != node.Id.ToString()))
            {
                // The job data carries the cron job id as "id" and the node id as "jobId", both as
                // strings.
                IJobDetail job = JobBuilder.Create(typeof(T))
                   .WithIdentity(node.Id.ToString(), typeof(T).Name)
                   .UsingJobData("id", entity.Id.ToString())
                   .UsingJobData("jobId", node.Id.ToString())
                   .Build();
                // With no schedule set, the trigger fires once, immediately.
                ITrigger trigger = TriggerBuilder.Create()
                   .WithIdentity(node.Id.ToString(), typeof(T).Name)
                   .StartNow()
                   .Build();

                await scheduler.ScheduleJob(job, trigger);
            }
        }

        /// <summary>
        /// 创建下一个任务
        /// </summary>
        /// <param name="scheduler"></param>
        /// <param name="entity"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        public async Task CreateNextJob(IScheduler scheduler, CronJobEntity entity, CronJobNodeEntity node)
        {
            // A null node means there is no next step, so nothing is scheduled.
            if (node == null)
            {
                return;
            }
            // Node types not listed here schedule nothing.
            switch (node.Type)
            {
                case (int)CronJobType.WriteFormula:
                    await BuildJobAsync<WriteFormulaJob>(scheduler, entity, node);
                    break;
                case (int)CronJobType.DepartmentSyncIxtetro:
                case (int)CronJobType.DepartmentSyncTalmeBex:
                case (int)CronJobType.DepartmentSyncBelle:
                    // 创建任务(异步执行，先执行write-formula操作记录日志，再执行转换操作)
                    await BuildJobAsync<DepartmentSyncJob>(scheduler, entity, node);
                    break;
            }
        }

        /// <summary>
        /// 添加任务历史日志
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public Task AddLogAsync(CronJobLogEntity entity)
        {
            // A generator sized for a single id, because only the log row needs one.
            var generator = CreateGenerator<CronJobLogEntity>(1);
            entity.Id = generator.Next();

            // Caps the stored description at 4000 characters: a 4500-character message keeps its
            // first 4000. A null description passes unchanged, because null is not greater than
            // 4000.
            if (entity.Description?.Length > 4000)
            {
                entity.Description = entity.Description.Substring(0, 4000);
            }
            Add(entity);
            // This Z.EntityFramework.Plus batch update runs directly against the database without
            // the change tracker. It copies the description and the local time into the owning
            // job's last-execution columns.
            CurrentContext.Set<CronJobEntity>().Where(e => e.Id == entity.Owner).Update(e => new CronJobEntity
            {
                LastExecutionState = entity.Description,
                LastExecutionTime = DateTime.Now
            });
            // Nothing here is awaited, so a completed task is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// 日志分页列表
        /// </summary>
        /// <param name="logPredicate"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<PagingResult<CronJobLogEntity>> GetCronJobLogListAsync(Expression<Func<CronJobLogEntity, bool>> logPredicate, CronJobPagingRequest request)
        {
            var query = CurrentContext.Set<CronJobLogEntity>().AsNoTracking().Where(logPredicate);
            // Newest logs come first, using the id as the ordering key.
            query = query.OrderByDescending(e => e.Id);
            var total = await query.CountAsync();
            // Same 1-based offset as the job list, clamped so page 0 or below starts at row 0.
            var idx = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var items = await query.Skip(idx).Take(request.PageSize).ToListAsync();
            return new PagingResult<CronJobLogEntity>(request.PageIndex, request.PageSize, total, items);
        }

        /// <summary>
        /// 清理日志
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task DeleteLog(int id, LogPagingRequest request)
        {
            Expression<Func<CronJobLogEntity, bool>> expression;
            // An id of 0 means clean by date. Any other id deletes every log of that job and
            // ignores the dates.
            if (id == 0)
            {
                // A range within a day of DateTime.MinValue to within a day of DateTime.MaxValue
                // means "all logs". For example, FromDate = MinValue and ToDate = MaxValue gives 0
                // days on both sides, so the whole table is truncated instead of deleted row by
                // row.
                if ((request.FromDate - DateTime.MinValue).Days == 0 && (request.ToDate - DateTime.MaxValue).Days == 0)
                {
                    // The table name comes from the EF model, so the command follows the
                    // configured mapping for the log entity.
                    var tableName = CurrentContext.Model.FindEntityType(typeof(CronJobLogEntity).FullName).GetTableName();
                    var sqlGenerator = CurrentContext.GetService<IConcreteSqlBuilder>();
                    var commandBuilder = CurrentContext.GetService<IRelationalCommandBuilderFactory>().Create();
                    sqlGenerator.BuildSafeTruncateTableCommand(DbContextProvider, new[] { tableName }, commandBuilder);
                    var command = commandBuilder.Build();
                    var parameterValues = DbContextProvider.CreateParameterObject(null);

                    // Runs the truncate immediately, outside the change tracker.
                    await command.ExecuteNonQueryAsync(parameterValues);

                    _logger.LogWarning("Executed clean table data command {command}", command.CommandText);
                    return;
                }
                else
                {
                    // Both ends of the date range are inclusive.
                    expression = e => e.LogDateTime >= request.FromDate && e.LogDateTime <= request.ToDate;
                }
            }
            else
            {
                expression = e => e.Owner == id;
            }

            // Z.EntityFramework.Plus DeleteAsync issues a set-based delete straight to the
            // database, without loading the rows.
            await CurrentContext.Set<CronJobLogEntity>().AsQueryable().Where(expression).DeleteAsync();

            _logger.LogInformation($"remove entity {typeof(CronJobLogEntity)} ,owner = {id},fromdate = {request.FromDate},todate = {request.ToDate}");
        }

        /// <summary>
        /// 取消离职计算
        /// </summary>
        /// <param name="limit"></param>
        /// <returns></returns>
        private async Task DeleteCronJobWriteFormulaAsync(HashSet<int> limit)
        {
            // Only formulas of the CronJob type are deleted, so a TargetId that matches a formula
            // of another type is left alone.
            var formulaType = (int)WriteFormulaType.CronJob;

            if (limit.Any())
            {
                var entities = await CurrentContext.Set<WriteFormulaEntity>().Where(e => e.Type == formulaType && limit.Contains(e.Id)).Select(e => new WriteFormulaEntity()
                {
                    Id = e.Id
                }).ToListAsync();
                // Narrows the ids to formulas that actually exist with the CronJob type before
                // removing their dependents.
                limit = entities.Select(e => e.Id).ToHashSet();

                if (limit.Any())
                {
                    RemoveRange(entities);
                    // Fields, sources and relations are matched by Owner against the narrowed ids,
                    // and only their keys are projected, which is all removal needs.
                    RemoveRange(CurrentContext.Set<WriteFormulaFieldEntity>().Where(e => limit.Contains(e.Owner)).Select(e => new WriteFormulaFieldEntity()
                    {
                        Id = e.Id,
                    }));
                    RemoveRange(CurrentContext.Set<WriteFormulaSourceEntity>().Where(e => limit.Contains(e.Owner)).Select(e => new WriteFormulaSourceEntity()
                    {
                        Id = e.Id,
                    }));
                    RemoveRange(CurrentContext.Set<WriteFormulaRelationEntity>().Where(e => limit.Contains(e.Owner)).Select(e => new WriteFormulaRelationEntity()
                    {
                        Id = e.Id,
                    }));

                    _logger.LogInformation("remove {0} entity {1},identitys = {2}", limit.Count, nameof(WriteFormulaEntity), string.Join(',', limit));
                }
            }
        }

        /// <summary>
        /// Converts a node's stored Body to its request object and back, so each node type can keep
        /// its own payload shape.
        /// </summary>
        private interface ICronJobConverter
        {
            object FromEntity(CronJobNodeEntity entity);
            byte[] ToEntity(object obj);
        }

        private class ObjectValueConverter<T> : ICronJobConverter where T : class
        {
            private readonly ILogger _logger;

            public ObjectValueConverter(ILogger logger)
            {
                _logger = logger;
            }
            /// <summary>
            /// Returns null for a missing node or Body. Otherwise it goes through the BsonToJToken
            /// extension to a JToken and then to T, and on failure it logs a warning and returns
            /// null.
            /// </summary>
            public object FromEntity(CronJobNodeEntity entity)
            {
                if (entity == null || entity.Body == null)
                {
                    return null;
                }
                try
                {
                    return entity.Body.BsonToJToken().ToObject<T>();
                }
                catch (Exception e)
                {
                    _logger?.LogWarning(e, $"Convert CronJobNode binary value to {typeof(T)} failed, CronJobNode.Id = {entity.Id} ");
                }
                return default;
            }

            /// <summary>
            /// Serializes only values that are of type T. Values of any other type are logged and
            /// give a null Body. Callers check Request for null before calling this.
            /// </summary>
            public byte[] ToEntity(object obj)
            {
                byte[] result = null;
                if (obj is T data)
                {
                    try
                    {
                        result = JToken.FromObject(data).ToBson();
                    }
                    catch (Exception e)
                    {
                        _logger?.LogWarning(e, $"Convert {typeof(T)} value to binary failed");
                    }
                }
                else
                {
                    _logger?.LogInformation($"Convert parameter {obj.GetType()} is not type of {typeof(T)}");
                }
                return result;
            }
        }

        /// <summary>
        /// Only the three department-sync types get a converter, and each uses
        /// DepartmentSyncRequest. Any other type gets null, which callers handle with ?.
        /// </summary>
        private static ICronJobConverter CreateConverter(ILogger logger, CronJobType cronJobType)
        {
            ICronJobConverter converter = null;
            switch (cronJobType)
            {
                case CronJobType.DepartmentSyncBelle:
                case CronJobType.DepartmentSyncTalmeBex:
                case CronJobType.DepartmentSyncIxtetro:
                    converter = new ObjectValueConverter<DepartmentSyncRequest>(logger);
                    break;
            }

            return converter;
        }
    }
}
