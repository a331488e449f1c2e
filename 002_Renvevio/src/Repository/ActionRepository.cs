/*
 * Reads, creates, updates and deletes template actions. Each action is a TemplateActionEntity that
 * owns an ordered list of nodes, and this code keeps the stored procedures that Procedure-type
 * nodes point at in step with those nodes. Reads load the action with its nodes and copy each
 * referenced procedure's parameters onto its node. Writes give new rows ids from generators sized
 * up front, turn parameter expressions into a JSON InputParam through the SQL command translator,
 * and register adds, updates and removals with the base repository; the update path is driven by
 * each node's RowState. GetTemplateActionParamAsync turns an action's nodes and their query, write
 * and procedure records into JSON objects, rewriting node conditions from table and field names
 * into id references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository;

/// <summary>
/// 定义模板业务逻辑的仓储实现。它允许应用程序管理模板动作信息。
/// </summary>
public class ActionRepository : RepositoryBase, IActionRepository
{
    #region 字段

    /// <summary>
    /// Translator whose ParseSqlCommandParameter turns parameter expressions into items with child
    /// ids, and which rewrites condition text in GetTemplateActionParamAsync.
    /// </summary>
    private readonly ISqlCommandTranslator _translator;

    #endregion 字段

    #region 构造器

    /// <summary>
    /// 初始化 ActionRepository 类的实例。
    /// ActionRepository 继承自 RepositoryBase，并在构造过程中将 provider 传递给基类。
    /// </summary>
    /// <param name="logger">记录器 Logger。</param>
    /// <param name="provider">执行与 provider 相关的特定于数据库操作的对象。</param>
    /// <param name="translator">Sql 命令转换器。</param>
    public ActionRepository(
        ILogger<ActionRepository> logger,
        IDbContextProvider provider,
        ISqlCommandTranslator translator)
        : base(logger, provider)
    {
        _translator = translator;
    }

    #endregion 构造器

    #region 模板动作

    /// <summary>
    /// 获取模板动作实体。
    /// </summary>
    /// <param name="predicate">过滤实体的方法。</param>
    /// <param name="tracking">启用跟踪模式。</param>
    /// <returns>模板动作实体。</returns>
    public async Task<TemplateActionEntity?> GetTemplateActionAsync(Expression<Func<TemplateActionEntity, bool>> predicate, bool tracking = false)
    {
        // 1.读取
        IQueryable<TemplateActionEntity> query = CurrentContext.Set<TemplateActionEntity>()
            .AsQueryable()
            .Where(predicate);

        // Tracking is off by default, so the returned graph is not tracked by the context unless
        // the caller asks for it.
        if (!tracking)
            query = query.AsNoTracking();

        // Nodes are eager-loaded in the same query; their database order is not relied on, since
        // they are re-sorted by Seq below.
        query = query.Include(e => e.Nodes);
        var entity = await query.FirstOrDefaultAsync();
        // No matching action returns null before any parameter lookup.
        if (entity is null)
            return null;

        // 排序
        entity.Nodes = [.. entity.Nodes.OrderBy(e => e.Seq)];

        // 读取引用的存储过程。
        var procedures = entity.Nodes
            .Where(e => e.Type == (int)TemplateActionType.Procedure)
            .Select(e => e.ActionId)
            .ToList();
        // Parameter rows are fetched only when at least one node is a Procedure; procedures holds
        // those nodes' ActionId values, which are stored procedure ids.
        if (procedures.Any())
        {
            var paramQuery = CurrentContext.Set<StoredProcedureParamEntity>()
                .AsQueryable();

            // Parameters follow the same tracking choice as the action.
            if (!tracking)
                paramQuery = paramQuery.AsNoTracking();

            // Ordering by Owner then Seq keeps each procedure's parameters contiguous and in
            // position order, which the SkipWhile/TakeWhile slicing below depends on. Rows are
            // projected into node parameter entities, so nodes carry new objects rather than the
            // stored procedure parameter rows.
            var paramEntities = await paramQuery
                .Where(e => procedures.Contains(e.Owner))
                .OrderBy(e => e.Owner)
                .ThenBy(e => e.Seq)
                .Select(e => new TemplateActionNodeParamEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Name = e.Name,
                    Type = e.Type,
                    Length = e.Length,
                    Seq = e.Seq,
                    Expression = e.Expression,
                    RawExpression = e.RawExpression,
                })
                .ToListAsync();

            // Walks each procedure id that has at least one parameter; a procedure with none
            // leaves its node's Parameters as loaded.
            foreach (var id in paramEntities.Select(e => e.Owner).Distinct())
            {
                // If several Procedure nodes share an ActionId, only the first one found receives
                // the list.
                var node = entity.Nodes.FirstOrDefault(e => e.Type == (int)TemplateActionType.Procedure && e.ActionId == id);
                if (node is not null)
                {
                    // Example: rows ordered with owners 4, 4, 9 give owner 9 a slice that skips
                    // the two 4 rows and takes the single 9 row; this works only because the list
                    // is grouped by Owner.
                    node.Parameters = paramEntities
                        .SkipWhile(e => e.Owner != node.ActionId)
                        .TakeWhile(e => e.Owner == node.ActionId)
                        .ToList();
                }
            }
        }

        return entity;
    }

    /// <summary>
    /// 添加模板动作。
    /// </summary>
    /// <param name="entity">模板动作实体。</param>
    public async Task AddTemplateActionAsync(TemplateActionEntity entity)
    {
        // 1.读取包含存储过程
        int seq = 0;
        int maxId = 0;
        // Procedure nodes need a new StoredProcedureEntity and parameter rows before the action
        // itself is stored.
        var procedureNodes = entity.Nodes.Where(e => e.Type == (int)TemplateActionType.Procedure).ToList();
        if (procedureNodes.Any())
        {
            // One generator serves both procedure ids and parameter ids, so it is sized for every
            // procedure plus every parameter: two procedures with 3 and 1 parameters ask for 2 + 4
            // = 6 ids.
            maxId = procedureNodes.Count;
            maxId += procedureNodes.Sum(e => e.Parameters.Count);
            var entityId = CreateGenerator<StoredProcedureEntity>(maxId);

            foreach (var node in procedureNodes)
            {
                // seq restarts for each node, so each procedure numbers its parameters 0, 1, 2 and
                // so on independently of the others.
                seq = 0;
                // The node's ActionId becomes the new stored procedure id; later reads, updates
                // and deletes follow this link.
                node.ActionId = await entityId.NextAsync();
                node.Parameters.ForEach((e) =>
                {
                    // Parameter ids come from the same generator right after their procedure's id,
                    // and Owner and Seq are overwritten whatever the caller supplied.
                    e.Id = entityId.Next();
                    e.Owner = node.ActionId!.Value;
                    e.Seq = seq++;
                });
            }

            // 定义参数和数据表字段类型相同匿名方法表达式
            Expression<Func<DataSheetEntity, DataSheetEntity>> dataSheetSelect = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };

            // The two projections limit sheets and fields to the columns the translator needs;
            // both are passed to GetTemplateSheetAndFields with a filter on the template owner.
            Expression<Func<DataFieldEntity, DataFieldEntity>> dataFieldSelect = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name
            };

            // 解析Sql表达式
            var dataSheets = await GetTemplateSheetAndFields(e => e.Owner == entity.Owner, dataSheetSelect, dataFieldSelect, false);

            var procedureEntities = new List<StoredProcedureEntity>(procedureNodes.Count);

            // One StoredProcedureEntity is built per procedure node; the ActionId pattern check
            // always passes here because every node received an id above.
            foreach (var node in procedureNodes)
            {
                if (node.ActionId is { } actionId)
                {
                    // New procedures are enabled, asynchronous and run on manual execution, with
                    // Owner 0 and Seq 0 rather than the template's values; Name and Alias both
                    // take the node's ActionName.
                    var proc = new StoredProcedureEntity
                    {
                        Id = actionId,
                        Owner = 0,
                        Name = node.ActionName,
                        Alias = node.ActionName,
                        Timing = (int)ApplyTiming.ManualExecute,
                        Async = true,
                        State = true,
                        Seq = 0
                    };

                    // Parameter rows reuse the ids, Seq and Owner already set on the node
                    // parameters, so node parameters and stored rows match one to one.
                    proc.StoredProcedureParams = node.Parameters
                        .Select(e => new StoredProcedureParamEntity
                        {
                            Id = e.Id,
                            Owner = proc.Id,
                            Name = e.Name,
                            Type = e.Type,
                            Length = e.Length,
                            Seq = e.Seq,
                            Expression = e.Expression,
                            RawExpression = e.RawExpression,
                        })
                        .ToList();

                    // 输入参数
                    var dict = _translator.ParseSqlCommandParameter(proc.StoredProcedureParams?.Select(e => e.Expression) ?? [], dataSheets)
                        .ToDictionary(t => t.Id, t => t.Children.Select(f => f.Id));
                    // InputParam is a compact JSON object mapping each parsed item's Id to the ids
                    // of its children, for example {"3":[17,18]}; GetTemplateActionParamAsync
                    // later parses it back as actionParam.
                    proc.InputParam = JsonConvert.SerializeObject(dict, Formatting.None);

                    procedureEntities.Add(proc);
                }
            }

            // Procedures are registered before their parameters, and both before the template rows
            // in step 2.
            AddRange(procedureEntities);
            AddRange(procedureEntities.SelectMany(e => e.StoredProcedureParams));
        }

        // 2.模板主表
        maxId = 1 + entity.Nodes.Count;
        // A separate generator for template rows is sized for the action plus one id per node;
        // three nodes ask for four ids, the first going to the action and the rest to the nodes in
        // list order.
        var generator = CreateGenerator<TemplateActionEntity>(maxId);

        seq = 0;
        entity.Id = await generator.NextAsync();
        entity.Nodes.ForEach((e) =>
        {
            e.Id = generator.Next();
            // Nodes take the new action's Id as Owner, and Seq is renumbered from 0 in list order.
            e.Owner = entity.Id;
            e.Seq = seq++;
        });

        // When ApplyTiming shares no bit with the mask 5 it is set to AfterSaving; a value with
        // either of those bits set is kept as given.
        if ((entity.ApplyTiming & 5) is 0)
            entity.ApplyTiming = (int)ApplyTiming.AfterSaving;

        // Nodes are registered before the action row.
        await AddRangeAsync(entity.Nodes);
        await AddAsync(entity);
    }

    /// <summary>
    /// 删除模板动作。
    /// </summary>
    /// <param name="entity">模板动作实体。</param>
    public async Task DeleteTemplateActionAsync(TemplateActionEntity entity)
    {
        // 1.删除模板关联的存储过程
        var procedures = entity.Nodes
            .Where(e => e.Type == (int)TemplateActionType.Procedure && e.ActionId > 0)
            .Select(e => e.ActionId.GetValueOrDefault()).Distinct().ToList();

        // Only positive ActionId values are kept, and they are de-duplicated, so nodes without a
        // procedure and repeated references are skipped.
        if (procedures.Any())
        {
            var paramQuery = CurrentContext.Set<StoredProcedureParamEntity>().Where(e => procedures.Contains(e.Owner));
            // Parameters are removed through stub entities carrying only Id, projected from a
            // query by owner, so full rows are not materialized; procedures are removed the same
            // way from their ids.
            RemoveRange(paramQuery.Select(e => new StoredProcedureParamEntity { Id = e.Id }));

            RemoveRange(procedures.Select(e => new StoredProcedureEntity { Id = e }));
        }

        // 2.删除模板动作节点 
        RemoveRange(entity.Nodes);

        // 3.删除模板
        Remove(entity);
        // The log reports the one removed action by its Id; nodes and procedures are not counted.
        _logger.LogInformation($"remove 1 entity {typeof(TemplateActionEntity)} ,identity =  {entity.Id}");

        // Nothing above is awaited, so this keeps the Task-returning signature without extra work.
        await Task.CompletedTask;
    }

    /// <summary>
    /// 更新模板动作。
    /// </summary>
    /// <param name="entity">模板动作实体。</param>
    public async Task UpdateTemplateActionAsync(TemplateActionEntity entity)
    {
        // 保存存储过程关联的节点
        int maxId = 0;
        // Procedure nodes are split by RowState, read as System.Data.DataRowState values: Added
        // with Id 0 are new, Modified with a nonzero Id are changed, and Deleted with a nonzero Id
        // are dropped; other nodes are left alone here.
        var procedureNodes = entity.Nodes.Where(e => e.Type == (int)TemplateActionType.Procedure).ToList();

        if (procedureNodes.Any())
        {
            // 新增存储过程
            List<TemplateActionNodeEntity> addProcedures = procedureNodes.Where(e => e.Id == 0 && e.RowState == (int)System.Data.DataRowState.Added).ToList();

            // 修改存储过程
            List<TemplateActionNodeEntity> modProcedures = procedureNodes.Where(e => e.Id != 0 && e.RowState == (int)System.Data.DataRowState.Modified).ToList();

            // Sheets and fields are loaded only when some procedure must be re-parsed; otherwise
            // dataSheets stays null and no translator call is made.
            IList<DataSheetEntity>? dataSheets = null;
            if (addProcedures.Any() ||
                modProcedures.Any())
            {
                // 定义参数和数据表字段类型相同匿名方法表达式
                Expression<Func<DataSheetEntity, DataSheetEntity>> dataSheetSelect = e => new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name
                };

                Expression<Func<DataFieldEntity, DataFieldEntity>> dataFieldSelect = e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name
                };

                // 解析Sql表达式
                dataSheets = await GetTemplateSheetAndFields(e => e.Owner == entity.Owner, dataSheetSelect, dataFieldSelect, false);
            }

            var procedureEntities = new List<StoredProcedureEntity>(procedureNodes.Count);

            if (addProcedures.Any())
            {
                // 新增存储过程
                maxId = addProcedures.Count;
                // The generator covers the new procedures plus all their parameters, as in
                // AddTemplateActionAsync.
                maxId += addProcedures.Sum(e => e.Parameters.Count);
                var generator = CreateGenerator<StoredProcedureEntity>(maxId);

                procedureEntities.Clear();
                foreach (var node in addProcedures)
                {
                    // ActionId is written back onto the node so the node row points at the new
                    // procedure.
                    node.ActionId = await generator.NextAsync();

                    var proc = new StoredProcedureEntity
                    {
                        Id = node.ActionId.Value,
                        Owner = 0,
                        Name = node.ActionName,
                        Alias = node.ActionName,
                        Timing = (int)ApplyTiming.ManualExecute,
                        Async = true,
                        State = true,
                        Seq = 0
                    };

                    // Unlike the add path, parameter Seq is copied from the node as given; ids are
                    // drawn while ToList runs, the procedure first and then its parameters in
                    // order, and the node parameters themselves get no id.
                    proc.StoredProcedureParams = node.Parameters
                        .Select(e => new StoredProcedureParamEntity
                        {
                            Id = generator.Next(),
                            Owner = proc.Id,
                            Name = e.Name,
                            Type = e.Type,
                            Length = e.Length,
                            Seq = e.Seq,
                            Expression = e.Expression,
                            RawExpression = e.RawExpression,
                        })
                        .ToList();

                    // 输入参数
                    var dict = _translator.ParseSqlCommandParameter(proc.StoredProcedureParams?.Select(e => e.Expression) ?? [], dataSheets)
                        .ToDictionary(t => t.Id, t => t.Children.Select(f => f.Id));
                    proc.InputParam = JsonConvert.SerializeObject(dict, Formatting.None);

                    procedureEntities.Add(proc);
                }

                AddRange(procedureEntities);
                AddRange(procedureEntities.SelectMany(e => e.StoredProcedureParams));
            }

            if (modProcedures.Any())
            {
                // 修改存储过程
                procedureEntities.Clear();
                // ActionId values of modified nodes select the existing procedures; a node without
                // ActionId contributes 0.
                var propertyIds = modProcedures.Select(e => e.ActionId.GetValueOrDefault()).ToList();

                // 查询修改前的数据
                procedureEntities = await CurrentContext.Set<StoredProcedureEntity>()
                    .Where(e => propertyIds.Contains(e.Id))
                    .ToListAsync();

                // Ordering by Owner then Seq keeps each procedure's parameters contiguous for the
                // slicing that follows.
                var paramEntities = await CurrentContext.Set<StoredProcedureParamEntity>()
                    .Where(e => propertyIds.Contains(e.Owner))
                    .OrderBy(e => e.Owner)
                    .ThenBy(e => e.Seq)
                    .ToListAsync();

                // Aggregate is used as a loop: the seed list is returned unchanged each time, and
                // each procedure receives the slice of parameters it owns.
                procedureEntities.Aggregate(paramEntities, (paramEntities, proc) =>
                {
                    proc.StoredProcedureParams = paramEntities
                        .SkipWhile(e => e.Owner != proc.Id)
                        .TakeWhile(e => e.Owner == proc.Id)
                        .ToList();
                    return paramEntities;
                });

                // Ids are needed only for parameters the client sends beyond the stored count: a
                // node with 5 parameters against 3 stored needs 2, and one with fewer needs 0; the
                // generator is asked for at least one.
                maxId = procedureEntities.Sum(e =>
                {
                    return Math.Max(0, (modProcedures.FirstOrDefault(p => p.ActionId == e.Id)?.Parameters.Count ?? 0) - e.StoredProcedureParams.Count);
                });

                var generator = CreateGenerator<StoredProcedureEntity>(Math.Max(1, maxId));
                foreach (var node in modProcedures)
                {
                    // A modified node whose procedure was not found is skipped.
                    var proc = procedureEntities.FirstOrDefault(p => p.Id == node.ActionId);
                    if (proc is not null)
                    {
                        int index = 0;
                        // Parameters are matched by position, not by id: the first min(stored,
                        // sent) stored rows are overwritten field by field with the client's
                        // values and marked for update.
                        while (index < proc.StoredProcedureParams.Count && index < node.Parameters.Count)
                        {
                            var param = proc.StoredProcedureParams[index];
                            var nodeParam = node.Parameters[index];

                            param.Name = nodeParam.Name;
                            param.Type = nodeParam.Type;
                            param.Length = nodeParam.Length;
                            param.Seq = nodeParam.Seq;
                            param.Expression = nodeParam.Expression;
                            param.RawExpression = nodeParam.RawExpression;
                            Update(param);

                            index++;
                        }

                        // After the loop, exactly one case holds: stored rows remain past index,
                        // client parameters remain past index, or the counts were equal and
                        // nothing more happens.
                        if (index < proc.StoredProcedureParams.Count)
                        {
                            // 删除客户端多余的参数
                            var removeParams = proc.StoredProcedureParams;
                            // Rows from position index onward are removed, and the procedure keeps
                            // only its first index rows, so InputParam is rebuilt from the
                            // survivors.
                            RemoveRange(removeParams.Where((_, idx) => idx >= index));
                            proc.StoredProcedureParams = [.. removeParams.TakeWhile((_, idx) => idx < index)];
                        }
                        else if (index < node.Parameters.Count)
                        {
                            // 增加客户端多余的参数
                            var add = node.Parameters;
                            // Each extra client parameter becomes a new row with a fresh id and
                            // this procedure as Owner.
                            foreach (var p in add.Where((_, idx) => idx >= index))
                            {
                                var addParam = new StoredProcedureParamEntity
                                {
                                    Id = await generator.NextAsync(),
                                    Owner = proc.Id,
                                    Name = p.Name,
                                    Type = p.Type,
                                    Length = p.Length,
                                    Seq = p.Seq,
                                    Expression = p.Expression,
                                    RawExpression = p.RawExpression,
                                };

                                // The new row is both registered for insert and appended to the
                                // procedure's list, so the InputParam below includes it.
                                Add(addParam);
                                proc.StoredProcedureParams.Add(addParam);
                            }
                        }

                        // 输入参数
                        var dict = _translator.ParseSqlCommandParameter(proc.StoredProcedureParams?.Select(e => e.Expression) ?? [], dataSheets)
                            .ToDictionary(t => t.Id, t => t.Children.Select(f => f.Id));
                        // InputParam is rebuilt from the reconciled parameter list, and the
                        // procedure row is marked updated.
                        proc.InputParam = JsonConvert.SerializeObject(dict, Formatting.None);
                        Update(proc);
                    }
                }
            }

            // Deleted procedure nodes drop their procedures and parameters as
            // DeleteTemplateActionAsync does, through stub entities keyed by id.
            var removeProcedures = procedureNodes.Where(e => e.Id != 0 && e.RowState == (int)System.Data.DataRowState.Deleted).ToList();
            if (removeProcedures.Any())
            {
                // 删除存储过程
                var procedures = removeProcedures.Select(e => e.ActionId.GetValueOrDefault()).ToList();

                // 删除参数
                var paramQuery = CurrentContext.Set<StoredProcedureParamEntity>().Where(e => procedures.Contains(e.Owner));
                RemoveRange(paramQuery.Select(e => new StoredProcedureParamEntity { Id = e.Id }));

                RemoveRange(procedures.Select(e => new StoredProcedureEntity { Id = e }));
                _logger.LogInformation($"remove {procedures.Count()} entity {typeof(StoredProcedureEntity)} ,identity =  {string.Join(',', procedures)}");
            }
        }

        // Node rows of every type are then reconciled from RowState; rows with Id 0 are skipped
        // for remove and update.
        var removes = entity.Nodes.Where(e => e.RowState == (int)System.Data.DataRowState.Deleted && e.Id > 0);
        RemoveRange(removes);

        var updates = entity.Nodes.Where(e => e.RowState == (int)System.Data.DataRowState.Modified && e.Id > 0);
        UpdateRange(updates);

        // 保存模板动作节点
        var addNodes = entity.Nodes.Where(e => e.RowState == (int)System.Data.DataRowState.Added && e.Id == 0).ToList();
        // New nodes get ids from a template generator and the action's Id as Owner; their Seq
        // stays as sent, unlike AddTemplateActionAsync, which renumbers it.
        if (addNodes.Any())
        {
            var generator = CreateGenerator<TemplateActionEntity>(addNodes.Count);
            addNodes.ForEach((e) =>
            {
                e.Id = generator.Next();
                e.Owner = entity.Id;
            });

            await AddRangeAsync(addNodes);
        }

        // Same timing rule as on add: no bit shared with the mask 5 means AfterSaving.
        if ((entity.ApplyTiming & 5) is 0)
            entity.ApplyTiming = (int)ApplyTiming.AfterSaving;

        // 保存模板动作信息
        var entry = Update(entity);
        // Id, Owner, Seq and Reserve are excluded from the update, so an edit never moves the
        // action to another owner or changes its position; Seq has its own method below.
        entry.Property(e => e.Id).IsModified = false;
        entry.Property(e => e.Owner).IsModified = false;
        entry.Property(e => e.Seq).IsModified = false;
        entry.Property(e => e.Reserve).IsModified = false;
    }

    /// <summary>
    /// 更新模板动作序列。
    /// </summary>
    /// <param name="entity">模板动作实体。</param>
    public async Task UpdateTemplateActionSeqAsync(TemplateActionEntity entity)
    {
        // Loads every action of the same owner in Seq order, projected to Id and Seq only, as the
        // current ordering to work from.
        var lhs = await this.EntityQuery<TemplateActionEntity>(true)
            .Where(e => e.Owner == entity.Owner)
            .OrderBy(d => d.Seq)
            .Select(e => new TemplateActionEntity
            {
                Id = e.Id,
                Seq = e.Seq
            })
            .ToListAsync();

        var type = typeof(TemplateActionEntity);
        // Id and Seq are passed to UpdateEntitySeq as PropertyInfo objects, together with a
        // callback that marks only Seq as modified on the entry of the entity it receives.
        PropertyInfo idPropertyInfo = type.GetProperty("Id")!;
        PropertyInfo seqPropertyInfo = type.GetProperty("Seq")!;

        Action<TemplateActionEntity> seqFunc = (e) => CurrentContext.Entry(e).Property(p => p.Seq).IsModified = true;

        UpdateEntitySeq(entity, lhs, idPropertyInfo, seqPropertyInfo, seqFunc);
    }

    /// <summary>
    /// 更新状态。
    /// </summary>
    /// <param name="id">id。</param>
    /// <param name="state">状态。</param>
    public async Task UpdateTemplateActionStateAsync(int id, int state)
    {
        // 状态信息
        var entity = await CurrentContext.Set<TemplateActionEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
        // An unknown id leaves nothing to update; any nonzero state becomes true, for example 2 or
        // -1, and 0 becomes false.
        if (entity is not null)
        {
            entity.State = state is not 0;
            Update(entity).Property(e => e.State).IsModified = true;
        }
    }

    /// <summary>
    /// 获取模板动作的参数配置。
    /// </summary>
    /// <param name="entity">模板动作实体.</param>
    /// <param name="dataSheets">模板数据表实体。</param>
    /// <returns>模板主动作的参数配置。</returns>
    public async Task<object> GetTemplateActionParamAsync(TemplateActionEntity entity, IList<DataSheetEntity> dataSheets)
    {
        // 查询函数型动作
        var limit = new List<int>();
        IQueryable<QueryFormulaEntity>? queryFormulaQuery;
        // Query formulas are always filtered to the action's owner.
        queryFormulaQuery = CurrentContext.Set<QueryFormulaEntity>().AsNoTracking().Where(e => e.Owner == entity.Owner);
        // A Reserve action takes every enabled query formula of the owner whose ApplyTime has the
        // ManualExecute flag, not only the ones its nodes name.
        if (entity.Reserve)
        {
            queryFormulaQuery = queryFormulaQuery.Where(e => e.State && (e.ApplyTime & (int)ApplyTiming.ManualExecute) != 0);
        }
        else
        {
            // Otherwise only formulas named by Query nodes are used; with no such node the query
            // becomes null, queryActions stays null, and no Query node produces output.
            limit.Clear();
            limit.AddRange(
                entity.Nodes
                    .Where(e => e.Type == (int)TemplateActionType.Query && e.ActionId > 0)
                    .Select(e => e.ActionId.GetValueOrDefault())
            );
            queryFormulaQuery = limit.Any() ? queryFormulaQuery.Where(e => limit.Contains(e.Id)) : null;
        }

        List<QueryFormulaEntity>? queryActions = null;
        if (queryFormulaQuery is not null)
        {
            queryActions = await queryFormulaQuery.OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
            if (queryActions.Any())
            {
                limit.Clear();
                limit.AddRange(queryActions.Select(e => e.Id));
                // Only fields with an AstExpression are loaded, ordered by Owner then Seq and
                // projected to the columns the parameter builder reads.
                var queryFormulaFields = await CurrentContext.Set<QueryFormulaFieldEntity>()
              .AsNoTracking()
              .Where(e => limit.Contains(e.Owner) && e.AstExpression != null)
              .OrderBy(e => e.Owner)
              .ThenBy(e => e.Seq)
              .Select(e => new QueryFormulaFieldEntity
              {
                  Id = e.Id,
                  Owner = e.Owner,
                  Expression = e.Expression,
                  FieldId = e.FieldId,
                  Operator = e.Operator
              })
              .ToListAsync();

                // 表头数据
                foreach (var formulaEntity in queryActions)
                {
                    // The slicing relies on the Owner ordering above; a formula with no loaded
                    // field gets an empty Columns list.
                    formulaEntity.Columns = [.. queryFormulaFields.SkipWhile(e => e.Owner != formulaEntity.Id).TakeWhile(e => e.Owner == formulaEntity.Id)];
                }
            }
        }

        // 查询覆盖型动作
        List<WriteFormulaEntity>? writeActions = null;
        limit.Clear();
        limit.AddRange(
            entity.Nodes
                .Where(e => e.Type == (int)TemplateActionType.Update && e.ActionId > 0)
                .Select(e => e.ActionId.GetValueOrDefault()));
        // Write formulas are looked up only when an Update node references one, and they must also
        // belong to the action's owner.
        if (limit.Any())
        {
            writeActions = await CurrentContext.Set<WriteFormulaEntity>()
                                .AsNoTracking()
                                .Where(e => e.Owner == entity.Owner && limit.Contains(e.Id))
                                .ToListAsync();
        }

        // 查询存储过程动作
        List<StoredProcedureEntity>? procedureActions = null;
        limit.Clear();
        limit.AddRange(
            entity.Nodes
                .Where(e => e.Type == (int)TemplateActionType.Procedure && e.ActionId > 0)
                .Select(e => e.ActionId.GetValueOrDefault()));
        // Procedures are matched by id alone; their InputParam is the JSON that the add and update
        // paths serialized.
        if (limit.Any())
        {
            procedureActions = await CurrentContext.Set<StoredProcedureEntity>()
                                .AsNoTracking()
                                .Where(e => limit.Contains(e.Id))
                                .ToListAsync();
        }

        // The result is a list of JSON objects, one per formula in the Reserve case and one per
        // recognised node otherwise, returned as object.
        var items = new List<JObject>();
        if (entity.Reserve)
        {
            if (queryActions is not null)
            {
                // 表头数据
                foreach (var q in queryActions)
                {
                    // Reserve items get the Query type and null tooltip and condition; no node
                    // data is involved.
                    var jObject = BuildQueryFormulaActionParam(q, dataSheets);
                    jObject.Add("type", (int)TemplateActionType.Query);
                    jObject.Add("tooltip", null);
                    jObject.Add("condition", null);
                    items.Add(jObject);
                }
            }
        }
        else
        {
            // One builder is shared: the two callbacks below capture it and edit whatever
            // condition text it holds when they run, so each condition must be appended before
            // TranslateTableFieldName is called.
            var builder = new StringBuilder(256);
            // A field reference written as [table name].[field name] becomes @r plus the field's
            // NormalizedId when that is positive, and [table id].[field id] otherwise;
            // [Orders].[Amount] with ids 3 and 17 becomes [3].[17].
            Action<DataSheetEntity, DataFieldEntity> action = (table, field) =>
            {
                if (field.NormalizedId > 0)
                {
                    // 兼容 旧的标准化数据
                    builder.Replace($"[{table.Name}].[{field.Name}]", $"@r{field.NormalizedId}");
                }
                else
                {
                    // 表名和字段名使用id标识
                    builder.Replace($"[{table.Name}].[{field.Name}]", $"[{table.Id}].[{field.Id}]");
                }
            };

            // A bare [table name] becomes [table id].
            Action<DataSheetEntity> detectAction = (table) =>
            {
                // 表名和字段名使用id标识
                builder.Replace($"[{table.Name}]", $"[{table.Id}]");
            };

            var funcs = _translator.GetDbFunctions();
            // Only non-null function entries with both element 1 and element 2 non-empty are kept,
            // because element 2 is replaced by element 1 in each condition.
            List<string[]> validFuncs = [.. funcs.Where(para => para is not null && para[1] != "" && para[2] != "")];

            // Nodes are processed in list order, so the output keeps node order; a node of an
            // unhandled type, or whose referenced record was not loaded, yields null and is left
            // out.
            foreach (var node in entity.Nodes)
            {
                JObject? jObject = null;
                switch ((TemplateActionType)node.Type)
                {
                    case TemplateActionType.Query:
                        {
                            // In the non-Reserve branch, queryActions holds only the formulas
                            // named by Query nodes.
                            var queryFormula = queryActions?.FirstOrDefault(e => e.Id == node.ActionId);
                            if (queryFormula is not null)
                            {
                                jObject = BuildQueryFormulaActionParam(queryFormula, dataSheets);
                            }
                            break;
                        }
                    case TemplateActionType.Update:
                        {
                            var writeFormula = writeActions?.FirstOrDefault(e => e.Id == node.ActionId);
                            if (writeFormula is not null)
                            {
                                jObject = BuildWriteFormulaActionParam(writeFormula);
                            }
                            break;
                        }
                    case TemplateActionType.Procedure:
                        {
                            var procedure = procedureActions?.FirstOrDefault(e => e.Id == node.ActionId);
                            // The procedure's stored InputParam JSON is parsed back into an object
                            // for actionParam.
                            jObject = procedure is not null
                                ? new JObject
                                {
                                    ["actionId"] = procedure.Id,
                                    ["actionParam"] = JObject.Parse(procedure.InputParam),
                                }
                                : null;
                            break;
                        }
                    case TemplateActionType.Jump:
                        {
                            jObject = new JObject
                            {
                                ["setting"] = node.Setting
                            };
                            break;
                        }
                    // These types need only the node's ActionId, which may be null.
                    case TemplateActionType.ShowTip:
                    case TemplateActionType.ShareTemplate:
                    case TemplateActionType.CreateFile:
                    case TemplateActionType.ReadOnly:
                        {
                            jObject = new JObject
                            {
                                ["actionId"] = node.ActionId
                            };
                            break;
                        }
                    case TemplateActionType.ShareReserve:
                        {
                            jObject = new JObject
                            {
                                ["actionId"] = node.ActionId,
                                ["actionName"] = node.ActionName,
                                ["setting"] = node.Setting,
                            };
                            break;
                        }
                    case TemplateActionType.Exchange:
                    case TemplateActionType.ExportReserve:
                        {
                            jObject = new JObject
                            {
                                ["actionId"] = node.ActionId,
                                ["setting"] = node.Setting,
                            };
                            break;
                        }
                }

                // JObject.Add throws on an existing key, so the builders above must not already
                // set type, tooltip, nonexectip or condition.
                if (jObject is not null)
                {
                    jObject.Add("type", node.Type);
                    jObject.Add("tooltip", node.Tooltip);
                    jObject.Add("nonexectip", node.NonExecTip);

                    if (!string.IsNullOrEmpty(node.Condition))
                    {
                        // Clear then Append loads this node's condition into the shared builder
                        // before any rewrite.
                        builder.Clear().Append(node.Condition);
                        _translator.TranslateTableFieldName(dataSheets, action, detectAction);
                        // After the table and field rewrite, the literal prefix 本报表. is removed
                        // wherever it appears.
                        builder.Replace("本报表.", string.Empty);

                        // 兼容函数替换其它合规化函数
                        builder = validFuncs.Aggregate(builder, (current, para) => current.Replace(para[2], para[1]));

                        // System symbols are translated after the function-name replacement.
                        // Aggregate leaves builder as the same instance because
                        // StringBuilder.Replace returns itself, so the captured callbacks keep
                        // working on later nodes.
                        _translator.TranslateSystemSymbol(builder);

                        jObject.Add("condition", builder.ToString());
                    }
                    else
                    {
                        // An empty or missing condition is sent as an explicit null.
                        jObject.Add("condition", null);
                    }

                    items.Add(jObject);
                }
            }
        }

        return items;
    }
    #endregion 模板动作

    #region 处理参数

    /// <summary>
    /// 构造 QueryFormulaEntity 的API接口参数。
    /// </summary>
    /// <param name="entity">查询实体。</param>
    /// <param name="dataSheets">模板数据表实体。</param>
    /// <returns>API接口参数。</returns>
    private JObject BuildQueryFormulaActionParam(QueryFormulaEntity entity, IList<DataSheetEntity> dataSheets)
    {
        // ActivityIdList is comma-separated; empty pieces and pieces that do not parse as int are
        // dropped, so "3,,x,7" gives [3, 7].
        var ids = new List<int>();
        if (!string.IsNullOrEmpty(entity.ActivityIdList))
        {
            foreach (var i in entity.ActivityIdList.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(i.AsSpan(), out var id))
                {
                    ids.Add(id);
                }
            }
        }
        // InputParam must hold JSON object text, because JObject.Parse throws otherwise.
        var jObject = new JObject
        {
            ["actionId"] = entity.Id,
            ["actionParam"] = JObject.Parse(entity.InputParam!),
            ["tableId"] = entity.TableId
        };
        // Flags are sent as 1 or 0 rather than JSON booleans; a missing WorkFlowId becomes 0.
        jObject["cleanPart"] = entity.CleanPart ? 1 : 0;
        jObject["cleanAll"] = entity.CleanAll ? 1 : 0;
        jObject["cleanTiming"] = entity.CleanTiming;
        jObject["cleanBlank"] = entity.CleanBlank ? 1 : 0;
        jObject["keepRowCol"] = entity.KeepRowCol ? 1 : 0;
        jObject["applyWorkFlow"] = entity.ApplyWorkFlow ? 1 : 0;
        jObject["workFlowId"] = entity.WorkFlowId.GetValueOrDefault();
        jObject["activityIdList"] = JArray.FromObject(ids);
        jObject["sort"] = TemplateRepository.GetFormulaSortInfo(entity);

        // The ids list is reused for match and filling, so it is cleared before each use.
        ids.Clear();

        // ID匹配字段
        if (entity.AutoMatch)
        {
            // With AutoMatch the match ids come from MatchFields, keeping only values above zero.
            ids.AddRange(entity.MatchFields.SplitAndParseNumber(e => e > 0));
        }
        else
        {
            // Without AutoMatch they come from columns with a non-blank expression and the Match
            // operator.
            ids.AddRange(
                entity.Columns
                    .Where(e => !string.IsNullOrWhiteSpace(e.Expression) && e.Operator == (int)ExpressionOperator.Match)
                    .Select(e => e.FieldId)
            );
        }
        jObject.Add("match", JArray.FromObject(ids));

        // 输出字段
        var dict = entity.Columns.ToDictionary(e => e.FieldId, e => e.Operator);
        // output maps every column's FieldId to its Operator; ToDictionary throws if two columns
        // share a FieldId.
        jObject.Add("output", JObject.FromObject(dict));

        // 填充字段
        ids.Clear();
        // filling takes the columns with a non-blank expression and any operator other than Match,
        // the opposite of the explicit match set.
        ids.AddRange(
            entity.Columns
                .Where(e => !string.IsNullOrWhiteSpace(e.Expression) && e.Operator != (int)ExpressionOperator.Match)
                .Select(e => e.FieldId)
        );
        jObject.Add("filling", JArray.FromObject(ids));

        // 1.引用字段， 函数参数
        var expressions = entity.Columns.Where(e => e.Operator == (int)ExpressionOperator.Match).Select(e => e.Expression);
        // trigger draws on the Filter plus every Match column's expression, blank ones included,
        // and flattens the child ids of all parsed items into one array.
        expressions = expressions.Prepend(entity.Filter);

        var dataList = _translator.ParseSqlCommandParameter(expressions, dataSheets);
        jObject.Add("trigger", JArray.FromObject(dataList.SelectMany(e => e.Children.Select(f => f.Id))));

        return jObject;
    }

    /// <summary>
    /// 构造 WriteFormulaEntity 的API接口参数。
    /// </summary>
    /// <param name="entity">查询实体。</param>
    /// <returns>API接口参数。</returns>
    private static JObject BuildWriteFormulaActionParam(WriteFormulaEntity entity)
    {
        // Parses ActivityIdList the same way as BuildQueryFormulaActionParam, and carries only the
        // action id, its parsed InputParam and the workflow fields.
        var ids = new List<int>();
        if (!string.IsNullOrEmpty(entity.ActivityIdList))
        {
            foreach (var i in entity.ActivityIdList.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(i.AsSpan(), out var id))
                {
                    ids.Add(id);
                }
            }
        }

        var jObject = new JObject
        {
            ["actionId"] = entity.Id,
            ["actionParam"] = JObject.Parse(entity.InputParam!),
            ["applyWorkFlow"] = entity.ApplyWorkFlow ? 1 : 0,
            ["workFlowId"] = entity.WorkFlowId.GetValueOrDefault(),
            ["activityIdList"] = JArray.FromObject(ids),
        };

        return jObject;
    }
    #endregion 处理参数
}
