/*
 * Loads, deletes and updates check settings together with their ordered check nodes, builds serial
 * codes and period signatures from serial settings, reserves and releases pooled serial numbers,
 * and parses a combo's filter into a syntax tree. Check changes go through the base Remove,
 * RemoveRange, Update, UpdateRange and AddRangeAsync helpers. Serial set rows move between state
 * 0, state 1 and state 2. A reservation sets a 12-hour expiry, and UpdateSerialSetState puts
 * expired state-1 rows back to state 0. Each serial row update matches Id, UpateDate and Version
 * and raises Version, so a row that another caller changed after it was read is skipped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Z.EntityFramework.Plus;

namespace Renvevio.Repository
{
    /// <summary>
    /// Provides an implemention of signature table  to access resourdata signature entities like selects, creattable, combotrees, combos, crosstables and aggregatetables.
    /// </summary>

    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {

        /// <summary>
        /// 取得运算设定元实体详情
        /// </summary>
        public async Task<DataSpecCheckEntity> GetCheckEntityAsync(int id, bool related, bool designMode = true)
        {
            // The query has no AsNoTracking, so the returned entity is tracked by the context. An
            // unknown id gives null.
            var entity = await CurrentContext.Set<DataSpecCheckEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity == null)
            {
                return default;
            }
            // The table display name is resolved only in design mode.
            if (designMode)
            {
                if (entity.TableId != null)
                {
                    entity.NativeTable = await CurrentContext.Set<DataSheetEntity>().Where(t => t.Id == entity.TableId).Select(t => t.Name).AsNoTracking().FirstOrDefaultAsync();
                }
            }

            // By operator precedence a SortFieldId alone is enough to enter this block even
            // outside design mode. Both ids always go into the list, with null becoming 0. So with
            // designMode false, ValueFieldId 5 and SortFieldId 7, fields 5 and 7 are both read and
            // NativeValueField is filled as well.
            if ((designMode && entity.ValueFieldId != null) || entity.SortFieldId != null)
            {
                var fields = new List<int> { entity.ValueFieldId ?? default, entity.SortFieldId ?? default };
                var fieldEntities = await CurrentContext.Set<DataFieldEntity>().Where(f => fields.Contains(f.Id)).Select(f => new DataFieldEntity { Id = f.Id, Name = f.Name }).AsNoTracking().ToListAsync();
                entity.NativeValueField = fieldEntities.FirstOrDefault(f => f.Id == entity.ValueFieldId)?.Name;
                entity.NativeSortField = fieldEntities.FirstOrDefault(f => f.Id == entity.SortFieldId)?.Name;
            }

            // Nodes are attached only for SourceType 0 when related is requested, ordered by Seq.
            if (related && entity.SourceType == 0)
            {
                var checkNodes = await CurrentContext.Set<DataSpecCheckNodeEntity>().AsQueryable()
                    .Where(e => e.Owner == entity.Id).OrderBy(e => e.Seq).ToListAsync();
                entity.CheckNode = checkNodes;
            }
            return entity;
        }

        /// <summary>
        /// 删除运算设定实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task DeleteCheckEntityAsync(DataSpecCheckEntity entity)
        {
            
            // Summary rows are projected to Id-only stubs, which is enough to mark them for
            // removal by key.
            var listEntitey = await CurrentContext.Set<DataSpecSummaryEntity>().Where(p => p.Type == entity.Type && p.SpecId == entity.Id).Select(e => new DataSpecSummaryEntity { Id = e.Id }).ToListAsync();
            RemoveRange(listEntitey);

            // Nodes are removed only if the caller loaded them into CheckNode, for example through
            // GetCheckEntityAsync with related true.
            if (entity.CheckNode?.Any() == true)
            {
                RemoveRange(entity.CheckNode);
            }

            Remove(entity);
            _logger.LogInformation($"remove 1 entity {typeof(DataSpecCheckEntity)} ,identity =  {entity.Id}");
        }

        /// <summary>
        /// 修改运算设定元实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task UpdateCheck(DataSpecCheckEntity entity)
        {
            // A summary row with the same SpecId and Type must exist, because its Name is set on
            // the next line without a null check.
            var summary = await CurrentContext.Set<DataSpecSummaryEntity>().Where(p => p.SpecId == entity.Id && p.Type == entity.Type).FirstOrDefaultAsync();
             
            summary.Name = entity.Name;
            Update(summary);

            // This syncs stored nodes against the incoming CheckNode, which must not be null. With
            // stored ids {1,2,3} and incoming ids {2,3,0}, node 1 is removed, the node with id 0
            // is added and nodes 2 and 3 are updated.
            var nodeId = await CurrentContext.Set<DataSpecCheckNodeEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            var removeNode = nodeId.Except(entity.CheckNode.Select(e => e.Id).ToList()).ToList();

            if (removeNode.Any())
            {
                IQueryable<DataSpecCheckNodeEntity> queryable = CurrentContext.Set<DataSpecCheckNodeEntity>().AsQueryable();
                // Nodes to delete are projected to Id-only stubs so removal needs only their keys.
                queryable = queryable.Where(p => removeNode.Contains(p.Id)).Select(e => new DataSpecCheckNodeEntity { Id = e.Id});
                RemoveRange(queryable);
            }

            // An Id equal to default marks a new node. Each new node gets a generated id and is
            // linked to this entity through Owner.
            var newEntities = entity.CheckNode.Where(e => e.Id == default).ToList();
            if (newEntities.Any())
            {
                var generator = CreateGenerator<DataSpecCheckEntity>(newEntities.Count);
                newEntities.ForEach(e => { e.Id = generator.Next(); e.Owner = entity.Id; });
                await AddRangeAsync(newEntities);
            }

            // Only ids that already exist in the store are updated. An incoming non-zero id with
            // no stored row is neither added nor updated.
            var existingEntities = entity.CheckNode.Where(e => nodeId.Contains(e.Id)).ToList();
           
            UpdateRange(existingEntities);

            var entityEntry = Update(entity);
            // CreateUser and CreateDate are excluded from the update so the incoming entity cannot
            // overwrite the creation audit values.
            entityEntry.Property(e => e.CreateUser).IsModified = false;
            entityEntry.Property(e => e.CreateDate).IsModified = false;
            
        }
        /// <summary>
        /// 获取流水号的每个计算节点对应的计算结果
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        private static string GetSerialSignature(DataSpecSerialEntity entity, DateTime dateTime)
        {
            // The signature identifies a numbering period for one serial setting. Advanced rules
            // are applied in Seq order: type 0 appends a literal, type 1 appends the padded
            // SeqStart, type 2 appends the formatted date and type 3 appends nothing. For example,
            // entity Id 12 with a literal rule "PO" and a sequence rule with SeqStart 1 and
            // SeqLength 3 gives "12PO001".
            var signature = string.Empty;
            if (entity.Advanced)
            {
                var builder = new StringBuilder();
                foreach (var ruleEntity in entity.Rules.OrderBy(e => e.Seq))
                {
                    switch (ruleEntity.Type)
                    {
                        case 0:
                            builder.Append(ruleEntity.Value);
                            break;

                        case 1:
                            // SeqStart is used instead of a running number, so the signature does
                            // not change as numbers are issued within the period.
                            builder.Append(entity.SeqStart.ToString().PadLeft(ruleEntity.SeqLength, '0'));
                            break;

                        case 2:
                            var datetimeFormat = SerialDateTimeFormat(ruleEntity.DateType);
                            builder.Append(dateTime.ToString(datetimeFormat));
                            break;

                        case 3:
                            break;
                    }
                }
                signature = $"{entity.Id}{builder}";
            }
            else
            {
                // A null DateType becomes 0, which has no format, so the signature is just the Id
                // followed by the Prefix. With Id 12, Prefix "PO" and DateType 7, it is "12PO"
                // followed by the date as yyMM.
                var datetimeFormat = SerialDateTimeFormat(entity.DateType.GetValueOrDefault());
                signature = string.IsNullOrEmpty(datetimeFormat) ? string.Empty : dateTime.ToString(datetimeFormat);
                signature = $"{entity.Id}{entity.Prefix}{signature}";
            }
            return signature;
        }

        /// <summary>
        /// 获取流水号的计算结果
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        private static string GetSerialCode(DataSpecSerialEntity entity, int currentCode, DateTime dateTime)
        {
            // The rules are walked as in GetSerialSignature, but the running currentCode is
            // inserted and the entity Id is not prepended.
            var serialCode = string.Empty;
            if (entity.Advanced)
            {
                var builder = new StringBuilder();
                foreach (var ruleEntity in entity.Rules.OrderBy(e => e.Seq))
                {
                    switch (ruleEntity.Type)
                    {
                        case 0:
                            builder.Append(ruleEntity.Value);
                            break;

                        case 1:
                            // Padding uses the entity-level SeqLength here, whereas
                            // GetSerialSignature pads with the rule's SeqLength. PadLeft never
                            // truncates: code 7 with length 4 gives "0007", but 12345 stays
                            // "12345".
                            builder.Append(currentCode.ToString().PadLeft(entity.SeqLength, '0'));
                            break;

                        case 2:
                            var datetimeFormat = SerialDateTimeFormat(ruleEntity.DateType);
                            builder.Append(dateTime.ToString(datetimeFormat));
                            break;

                        case 3:
                            break;
                    }
                }
                serialCode = $"{builder}";
            }
            else
            {
                var datetimeFormat = SerialDateTimeFormat(entity.DateType.GetValueOrDefault());
                // With Prefix "INV", DateType 0, SeqLength 4 and code 7 the result is "INV0007".
                // With DateType 8 the yyMMdd date sits between the prefix and the number.
                serialCode = string.IsNullOrEmpty(datetimeFormat) ? $"{entity.Prefix}{currentCode.ToString().PadLeft(entity.SeqLength, '0')}" :
                   $"{entity.Prefix}{dateTime.ToString(datetimeFormat)}{currentCode.ToString().PadLeft(entity.SeqLength, '0')}";
            }
            return serialCode;
        }
        /// <summary>
        /// 修改序号状态为就绪
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        private async Task UpdateSerialSetState(DataSpecSerialEntity entity, DataSpecSerialRequest request)
        {
            try
            {
                // Rows in state 1 whose ExpiredDate has passed are returned to state 0. Their
                // template, field and record links are cleared, and ExpiredDate is moved to now.
                var datetime = DateTime.UtcNow;
                // Candidates are read without tracking. UpdateAsync from Z.EntityFramework.Plus
                // then writes each row in the database directly rather than through the change
                // tracker.
                var query = CurrentContext.Set<DataSpecSerialSetEntity>().AsNoTracking();
                query = query.Where(e => e.Owner == entity.Id && e.ExpiredDate < datetime && e.State == 1);
                var list = await query.ToListAsync();
                if (!list.Any())
                {
                    return;
                }
                foreach (var item in list)
                {
                    // If UpateDate or Version changed since the read, no row matches and that item
                    // is left as it is.
                    await query.Where(e => e.Id == item.Id && e.UpateDate == item.UpateDate && e.Version == item.Version)
                    .UpdateAsync(x => new DataSpecSerialSetEntity
                    {
                        TemplateId = default,
                        FieldId = default,
                        RecordId = default,
                        State = 0,
                        ExpiredDate = datetime,
                        UpateDate = DateTime.UtcNow,
                        Version = item.Version + 1
                    });
                }
            }
            catch (Exception exception)
            {
                // Failures are logged and swallowed, so callers get no error from this method.
                _logger?.LogError(exception, $"failed to update serial set number of {entity.Id}-{entity.Name}");
            }
        }

    /// <summary>
    /// 更新并获取流水号集合
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="currentCode"></param>
    /// <param name="uid"></param>
    /// <param name="request"></param>
    /// <returns></returns>
        private async Task<IList<DataSpecSerialSetEntity>> GetSerialListAsync(DataSpecSerialEntity entity, string currentCode, int uid, DataSpecSerialRequest request)
        {
            try
            {
                DataSpecSerialSetEntity end = null;
                var query = CurrentContext.Set<DataSpecSerialSetEntity>().AsNoTracking();
                // When ReuseType is 0, the highest Seq already in state 2 for this period is
                // found. Only free numbers after it are offered, so free numbers below a used one
                // are not handed out again.
                if (entity.ReuseType == 0)
                {
                    end = await query.Where(e => e.Owner == entity.Id && e.PeriodicCode == currentCode && e.State == 2).OrderByDescending(e => e.Seq).FirstOrDefaultAsync();
                }
                // The later per-row updates are built on this query, so they also require State 0,
                // the same owner and period, and the Seq bound.
                query = query.Where(e => e.Owner == entity.Id && e.PeriodicCode == currentCode && e.State == 0);
                if (end != null)
                {
                    query = query.Where(e => e.Seq > end.Seq);
                }
                // At most request.Num rows are taken, in Seq order, and fewer may be returned.
                var entities = await query.OrderBy(e => e.Seq).Take(request.Num).ToListAsync();
                if (!entities.Any())
                {
                    // The method returns null, not an empty list, when no free number exists. The
                    // catch block below also returns null.
                    return null;
                }
                // Rows are claimed as state 2 only when the request asks for 2; any other
                // requested state becomes 1, which is held for 12 hours.
                var newState = request.State == 2 ? request.State : 1;
                var datetime = DateTime.UtcNow.AddHours(12);
                // The index advances only when exactly one row was updated. Lost rows are removed
                // from the list, so with three candidates where the second was taken by someone
                // else, two are returned. The returned objects still hold the values read before
                // the update, such as the old State and Version.
                for (int i = 0; i < entities.Count;)
                {
                    var item = entities[i];
                    var updateState = await query.Where(e => e.Id == item.Id && e.UpateDate == item.UpateDate && e.Version == item.Version)
                    .UpdateAsync(x => new DataSpecSerialSetEntity
                    {
                        UserId = uid,
                        RecordId = request.RecordId,
                        TemplateId = request.TemplateId,
                        FieldId = request.FieldId,
                        State = newState,
                        ExpiredDate = datetime,
                        UpateDate = DateTime.UtcNow,
                        Version = item.Version + 1
                    });
                    if (updateState == 1)
                    {
                        i++;
                    }
                    else
                    {
                        entities.RemoveAt(i);
                    }
                }
                return entities;
            }
            catch (Exception exception)
            {
                _logger?.LogError(exception, $"failed to get serial set number of {entity.Id}-{entity.Name}");
                return null;
            }
        }



        /// <summary>
        /// 获取流水号时间类型格式
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static string SerialDateTimeFormat(int type)
        {
            // Types 6 to 11 map to two- or four-digit year formats, for example 8 gives "yyMMdd".
            // Type 5 and any other value give an empty string, which callers read as no date part.
            var formatter = string.Empty;
            switch (type)
            {
                case 6:
                    formatter = "yy";
                    break;

                case 7:
                    formatter = "yyMM";
                    break;

                case 8:
                    formatter = "yyMMdd";
                    break;

                case 9:
                    formatter = "yyyy";
                    break;

                case 10:
                    formatter = "yyyyMM";
                    break;

                case 11:
                    formatter = "yyyyMMdd";
                    break;

                case 5:
                    break;
            }
            return formatter;
        }

        /// <summary>
        /// The method returns null on success and a localized error message when the filter cannot
        /// be parsed or names an unknown identifier. When SourceType is 0, the parsed parts and
        /// ReferenceFields are cleared and nothing is parsed.
        /// </summary>
        public async Task<string> ParseEntityAsync(DataSpecComboEntity entity)
        {
            if (entity.SourceType == 0)
            {
                entity.AstFilter = null;
                entity.AstQuery = null;
                entity.ReferenceFields = string.Empty;
                return null;
            }
            // The shared stopwatch is started but not reset, so costs are measured as differences
            // from timestart.
            _stopwatch.Start();
            var timestart = _stopwatch.ElapsedMilliseconds;
            var timecost = timestart;
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId
            };
            // The combo's table is loaded with only the listed sheet and field columns, to build
            // the context that identifiers are resolved against.
            var contextSheets = await GetTemplateSheetAndFields(e => e.Id == entity.TableId, sheetSelector, fieldSelector, true);
            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(contextSheets);
            entity.WithAttribute(context);
            timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Prepare datasheets data of context finished, count=[{contextSheets.Count}],timecost=[{timecost}ms]");

            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                var filter = _sqlAbstractSyntaxTree.Parser.Parse(entity.Filter, 2, _logger);
                if (filter == null)
                {
                    return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                }
                // Identifiers in the parsed filter are resolved against the context, and the first
                // unknown one is reported back to the caller.
                var fragments = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(filter));
                var unknownIdentifier = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(fragments);
                if (unknownIdentifier != null)
                {
                    return _localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", unknownIdentifier);
                }
                // The filter is stored only after both checks pass. On failure the method returns
                // before the query is built.
                entity.AstPackage().Where = filter;
            }

            // The query expression is built whether or not a filter was given.
            var query = BuildQueryExpression(entity);
            entity.AstPackage().Query = query;
            timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse combo entity finished, timecost=[{timecost}ms]");
            return null;
        }
    }
}
