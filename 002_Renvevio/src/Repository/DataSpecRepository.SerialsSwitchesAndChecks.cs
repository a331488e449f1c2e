using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Z.EntityFramework.Plus;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        /// <summary>
        /// コンボボックスの更新方法
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task UpdateCombo(DataSpecComboEntity entity)
        {
            // This assumes a summary row exists for the spec id and type. A missing row makes
            // first null here.
            var first = await CurrentContext.Set<DataSpecSummaryEntity>().Where(p => p.SpecId == entity.Id && p.Type == entity.Type).FirstOrDefaultAsync();
            first.Name = entity.Name;
            Update(first);

            var nodeIds = await CurrentContext.Set<DataSpecComboNodeEntity>().Where(e => e.Owner == entity.Id)
                .Select(e => e.Id).ToListAsync();


            var removeNode = entity.ComboNode.Select(e => e.Id).ToList();

            // Stored nodes whose ids are absent from the incoming list are deleted, using stubs
            // that carry only the id.
            removeNode = nodeIds.Except(removeNode).ToList();
            if (removeNode.Any())
            {
                var removeNodes = CurrentContext.Set<DataSpecComboNodeEntity>().AsQueryable()
                                        .Where(p => removeNode.Contains(p.Id)).Select(e => new DataSpecComboNodeEntity() { Id = e.Id });

                RemoveRange(removeNodes);

            }

            // An id of 0 marks a new node. New nodes get generated ids and this combo as owner.
            var newNodes = entity.ComboNode.Where(e => e.Id == default).ToList();

            if (newNodes.Any())
            {
                var generator = CreateGenerator<DataSpecComboEntity>(newNodes.Count);

                newNodes.ForEach(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                });

                await AddRangeAsync(newNodes);
            }


            // Only incoming nodes whose ids were already stored are updated. Unknown nonzero ids
            // are ignored.
            var currentNodes = entity.ComboNode.Where(e => nodeIds.Contains(e.Id)).ToList();

            UpdateRange(currentNodes);

            var update = Update(entity);

            // The creation user and date are kept as stored when the combo is updated.
            update.Property(e => e.CreateUser).IsModified = false;

            update.Property(e => e.CreateDate).IsModified = false;
        }

        /// <summary>
        /// 流水号重置
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task<int> ResetSpecSerial(DataSpecSerialEntity entity)
        {
            // Only the current period's released numbers are removed, while every log row for the
            // owner is deleted. The return value is the number of log rows deleted.
            var now = DateTime.Now;

            var currentCode = GetSerialSignature(entity, now);

            //清除
            await CurrentContext.Set<DataSpecSerialSetEntity>()
                .Where(e => e.Owner == entity.Id && e.PeriodicCode == currentCode).DeleteAsync();

            return await CurrentContext.Set<DataSpecSerialLogEntity>().Where(p => p.Owner == entity.Id).DeleteAsync();
        }

        /// <summary>
        /// 找到编码规则所属节点
        /// </summary>
        /// <param name="entity">流水号主体</param>
        /// <returns></returns>
        public async Task<IList<DataSpecSerialRuleEntity>> GetDataSpecSerialNode(DataSpecSerialEntity entity)
        {
            return await CurrentContext.Set<DataSpecSerialRuleEntity>().AsQueryable()
                .Where(s => s.Owner == entity.Id).ToListAsync();
        }
#if FOREIGN_DATA_LAYER // written against serial columns and helpers that exist nowhere (RightVal, Format, SpecStates ...); GetSerialNumber stands in DataSpecRepository.SerialNumbersAndListParsing.cs
        /// <summary>
        /// 取得不重复的流水号
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="request"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public async Task<List<string>> GetSerialNumber(DataSpecSerialEntity entity, DataSpecSerialRequest request, object value)
        {
            var immutableNum = request.Num;
            var now = DateTime.Now;
            var utc = DateTime.UtcNow;
            // Zero stays the user id when value is not a UserContext, so later writes for this
            // request carry no caller identity.
            var uid = default(int);

            var recordId = request.RecordId.GetValueOrDefault();

            // A missing RecordId or int.MinValue both mean no record yet. A fresh id is drawn and
            // stored as a negative number, for example 57 becomes -57, so drawn ids keep apart
            // from positive record ids.
            if (!request.RecordId.HasValue || recordId == int.MinValue)
            {
                var lastValue = await CreateGenerator(GeneratorIdentity.FakeReport, 1).NextAsync();
                recordId = lastValue > 0 ? -lastValue : lastValue;
                // The chosen id is written back into the request, so a repeat call with the same
                // request reuses this record id.
                request.RecordId = recordId;
            }

            if (value is UserContext user)
            {
                uid = user.Id;
            }
            var updateOnce = false;

            var result = new List<string>();


            try
            {
                var currentCode = GetSerialSignature(entity, now);

                // The whole read, allocate and write-back block runs again up to three more times
                // on any exception. The result list, record id and requested amount are reset at
                // the start of each try; request flags are not cleared.
                var all = Policy.Handle<Exception>()
                    .RetryAsync(3, (e, i) =>
                    {
                        _logger.LogTrace("retry {0} to create new serial number of {1}-{2}",
                        i + 1, entity.Id, entity.Name);
                    });

                // Numbers are handed out as new only when reuse is off, or when an advanced rule
                // contains a 不重复 node. Otherwise released numbers still in the 启用 state are taken
                // first.
                var notReuse = !entity.Reuse || (entity.Advanced && entity.Rules.Any(e => e.Type == (int)SerialTypes.不重复));

                await all.ExecuteAsync(async () =>
                {
                    result.Clear();
                    recordId = request.RecordId.GetValueOrDefault();
                    immutableNum = request.Num;

                    var query = CurrentContext.Set<DataSpecSerialLogEntity>().AsQueryable();

                    // Counters and released numbers are kept per owner and per period code. A new
                    // period signature starts counting again from zero.
                    query = query.Where(e => e.Owner == entity.Id && e.PeriodicCode == currentCode);

                    var log = await query.FirstOrDefaultAsync();

                    var firstValue = default(int);

                    if (notReuse)
                    {
                        firstValue = log?.CurrentNo ?? default;

                        var setQuery = CurrentContext.Set<DataSpecSerialSetEntity>().AsQueryable()
                                                    .Where(e => e.Owner == entity.Id &&
                                                     e.PeriodicCode == currentCode &&
                                                     e.State == (int)SpecStates.启用);

                        var set = await setQuery.FirstOrDefaultAsync();

                        // With nothing released, counting continues from the value taken from
                        // the log just above.
                        if (set == null)
                        {
                            firstValue = log?.CurrentNo ?? default;
                        }
                        else
                        {
                            // The first released number fixes the record id. Every other released
                            // number under that record is then added after it.
                            recordId = set.RecordId;

                            result.Add(set.Value);

                            result.AddRange(await setQuery.Where(e => e.RecordId == recordId)
                                                             .Select(e => e.Value).ToListAsync());
                        }
                    }
                    else
                    {
                        var settings = await CurrentContext.Set<DataSpecSerialSetEntity>().AsQueryable()
                                                 .Where(e => e.Owner == entity.Id &&
                                                  e.PeriodicCode == currentCode &&
                                                  e.State == (int)SpecStates.启用)
                                                 .Select(e => new { e.Value, e.RecordId }).ToListAsync();

                        var setting = settings.FirstOrDefault();

                        if (setting != null)
                        {

                            recordId = setting.RecordId;

                            // Released numbers cover the whole request, so the ones for this
                            // record are returned and ComplateOther is set for the caller.
                            if (immutableNum <= settings.Count)
                            {
                                result.AddRange(settings.Where(e => e.RecordId == recordId)
                                                               .Select(e => e.Value).ToList());
                                  request.ComplateOther = true;
                            }
                            else
                            {
                                //不完整取用
                                if (request.ComplateOther)
                                {
                                    // Only part of the request can be covered. When the caller
                                    // marked the earlier part complete, every released number
                                    // except the first is used.
                                    if (settings.Count > 1)
                                    {
                                        result.AddRange(settings.Skip(1).Select(e => e.Value).ToList());
                                    }
                                }

                                //不完整或未成功取得的都要重置數量
                                if (!request.ComplateOther || !request.ComplateLog)
                                {
                                    var remove = CurrentContext.Set<DataSpecSerialSetEntity>().AsQueryable()
                                                 .Where(e => e.Owner == entity.Id &&
                                                  e.PeriodicCode == currentCode && e.RecordId == recordId).DeleteAsync();

                                    await remove;

                                    var update = query.Where(e => e.RecordId == recordId)
                                                 .UpdateAsync(p => new DataSpecSerialLogEntity { Quantity = 0 });

                                    await Task.WhenAll(remove, update);
                                }

                                //数量修正
                                immutableNum -= settings.Count;

                            }
                        }

                        firstValue = log?.CurrentNo ?? default;
                    }
                    var wirteBackNums = 0;

                    var reponseValue = new List<string>();

                    // Nothing new is made once the counter reaches RightVal, which serves as an
                    // exclusive upper bound on numbers.
                    if (immutableNum > 0 && firstValue < entity.RightVal)
                    {
                        var preFix = string.Empty;
                        var suffix = string.Empty;

                        var numValue = firstValue;

                        if (entity.Advanced)
                        {
                            foreach (var node in entity.Rules.OrderBy(s => s.Seq))
                            {
                                switch (node.Type)
                                {
                                    case (int)SerialTypes.自定义符号:
                                        // A custom symbol with Value 0 is added to the end of the
                                        // prefix. Any other value puts it in front of the suffix
                                        // collected so far.
                                        if (node.Value == 0)
                                        {
                                            preFix += node.Value;

                                        }
                                        else
                                        {
                                            suffix = node.Value + suffix;

                                        }
                                        break;
                                    case (int)SerialTypes.顺序:
                                        // The "10" string is parsed and divided by 10, which gives
                                        // the step added to the counter. For example, Number 3
                                        // gives "102", then 102 / 10 = 10.
                                        var specifiyNumber = $"10{node.SeqLength - 1}".ToInt32(default) / 10;

                                        // When NumDigits is greater than the node's Number, the
                                        // padded counter replaces the suffix. Otherwise it is
                                        // added to the prefix. In both cases the counter moves
                                        // forward by the step.
                                        if (entity.SeqLength > node.SeqLength)
                                        {
                                            suffix = GetNumberFormatByLength(numValue + specifiyNumber, entity.SeqLength);
                                            numValue += specifiyNumber;
                                        }
                                        else
                                        {
                                            preFix += GetNumberFormatByLength(numValue + specifiyNumber, entity.SeqLength);
                                            numValue += specifiyNumber;
                                        }

                                        break;
                                    case (int)SerialTypes.不重复:



                                        // A 不重复 node with Number above 1 builds period digits from
                                        // freshly generated widths, writes that set row at once
                                        // and skips the rest of the switch.
                                        if (node.SeqLength > 1)
                                        {

                                            var nowDate = DateTime.Now;
                                            var nextPeriodic = DataSpecRepositoryExtension.GetNextPeriodic(entity.DateType, nowDate);
                                            var periodicGap = 0;

                                            // With a prefix or suffix already built, one serial is
                                            // recorded in the log and the set and returned before
                                            // the period digits are added.
                                            if (preFix.Length > 0 || suffix.Length > 0)
                                            {
                                                var valueInPeriodic = $"{preFix}{numValue}{suffix}";

                                                var addLog = AddAsync(DataSpecRepositoryExtension.NewSerialLog(entity, now, numValue, 1, currentCode, recordId));

                                                var addSet = AddAsync(DataSpecRepositoryExtension.NewSerialSet(entity, now, valueInPeriodic, 1, currentCode, (node.SeqLength - 1), recordId));

                                                wirteBackNums = (node.SeqLength - 1) - 1;

                                                numValue += 1;

                                                reponseValue.Add(valueInPeriodic);

                                                await Task.WhenAll(addLog, addSet);

                                            }

                                            var generator = CreateGenerator(GeneratorIdentity.FakeReport, node.SeqLength + 1);

                                            var intArray = await generator.NextArrayAsync(node.SeqLength + 1);


                                            for (var i = 0; i < node.SeqLength; ++i)
                                            {
                                                // Each generated integer gives a period date. One
                                                // that lies before both now and the next period
                                                // boundary is moved on to the next period.
                                                var periodic = DataSpecRepositoryExtension.GetPeriodicDateByInt(entity.DateType, intArray[i]);

                                                if (periodic < now && periodic < nextPeriodic)
                                                {
                                                    periodic = DataSpecRepositoryExtension.GetNextPeriodic(entity.DateType, now, true);
                                                }

                                                var gap = now.GetPeriodicGap(periodic, entity.DateType);

                                                // The gap only ever grows over the loop. Each step
                                                // adds it zero-padded to the width of that generated
                                                // integer.
                                                if (gap > periodicGap)
                                                {
                                                    periodicGap = gap;

                                                }

                                                preFix += periodicGap.ToString(new string('0', intArray[i]));
                                            }

                                            var addSetNotReuse = AddAsync(DataSpecRepositoryExtension.NewSerialSet(entity, now, $"{preFix}{numValue}{suffix}", 1, currentCode, -1, recordId));

                                            wirteBackNums -= 1;

                                            numValue += 1;



                                            await addSetNotReuse;

                                            continue;
                                        }

                                        // With Number 1 or less, the node's Value gives both the
                                        // period date and the zero-padded width of the gap text.
                                        var pGap = now.GetPeriodicGap(
                                            DataSpecRepositoryExtension.GetPeriodicDateByInt(entity.DateType, node.Value), entity.DateType);

                                        preFix += pGap.ToString(new string('0', node.Value));

                                        break;

                                    default:
                                        preFix += node.Value;

                                        break;
                                }

                            }
                        }
                        else
                        {
                            // In simple mode the prefix is Initial plus the year when the 启用年份
                            // flag bit is set, and the suffix is the periodic signature.
                            preFix = $"{entity.Prefix}{((entity.Format & (int)DataSpecFormats.启用年份) == (int)DataSpecFormats.启用年份 ? now.Year.ToString() : "")}";

                            suffix = GetSerialSignature(entity, now);
                        }

                        // Reuse asks the generator for two header ids, otherwise one.
                        var setHeaderNum = entity.Reuse ? 2 : 1;

                        var generatorHeader = CreateGenerator(GeneratorIdentity.FakeReport, setHeaderNum);
                        if (notReuse)
                        {
                            var logs = await query.ToListAsync();

                            var editNotReuse = new List<Task>();

                            recordId = logs.FirstOrDefault()?.RecordId ?? await generatorHeader.NextAsync();

                            foreach (var logItem in logs)
                            {
                                // Log rows with a value of zero or less are deleted. The others
                                // are moved onto the shared record id, and each one counts against
                                // the requested amount.
                                if (logItem.CurrentNo <= 0)
                                {
                                    await CurrentContext.Set<DataSpecSerialLogEntity>()
                                                               .Where(e => e.Id == logItem.Id).DeleteAsync();
                                    continue;
                                }
                                editNotReuse.Add(UpdateAsync(DataSpecRepositoryExtension.NewSerialLog(logItem, 0, recordId)));

                                if ((immutableNum - 1) < 0)
                                {
                                    break;
                                }

                                immutableNum -= 1;
                            }

                            // Each new serial is the prefix, the plain counter and the suffix. No
                            // padding is applied here.
                            while (immutableNum > 0 && numValue < entity.RightVal)
                            {
                                var serial = $"{preFix}{numValue}{suffix}";

                                reponseValue.Add(serial);

                                editNotReuse.Add(AddAsync(DataSpecRepositoryExtension.NewSerialSet(entity, now, serial, 1, currentCode, -1, recordId)));

                                wirteBackNums += 1;

                                numValue += 1;

                                immutableNum -= 1;
                            }

                            // The final counter is written back to the log so that the next call
                            // continues after the last number given.
                            editNotReuse.Add(UpdateAsync(DataSpecRepositoryExtension.NewSerialLog(entity, now, numValue, 1, currentCode, recordId)));

                            await Task.WhenAll(editNotReuse);
                        }
                        else
                        {
                            var generatorFooter = default(IValueGenerator<int>);

                            // Without a log for this period a new record id is drawn. Otherwise
                            // other records' logs and sets are cleared and the existing record's
                            // quantity grows by the amount requested.
                            var recordChange = log == null;

                            if (recordChange)
                            {
                                recordId = await generatorHeader.NextAsync();

                                // With reuse the footer generator reserves one id more than the
                                // count requested.
                                generatorFooter = CreateGenerator<DataSpecSerialSetEntity>(entity.Reuse ? immutableNum + 1 : immutableNum);
                            }
                            else
                            {
                                var all1 = query.Where(p => p.RecordId != log.RecordId).DeleteAsync();

                                await all1;

                                var all2 = query.Where(p => p.RecordId == log.RecordId).UpdateAsync(p => new DataSpecSerialLogEntity { Quantity = p.Quantity + immutableNum });

                                await all2;

                                var all3 = CurrentContext.Set<DataSpecSerialSetEntity>()
                                                        .AsQueryable().Where(e => e.Owner == entity.Id &&
                                                         e.PeriodicCode == currentCode && e.RecordId != log.RecordId).DeleteAsync();

                                await Task.WhenAll(all1, all2, all3);


                                recordId = log.RecordId;

                                generatorFooter = CreateGenerator<DataSpecSerialSetEntity>(entity.Reuse ? immutableNum + 1 : immutableNum);
                            }

                            while (immutableNum > 0 && numValue < entity.RightVal)
                            {
                                var serial = $"{preFix}{numValue}{suffix}";

                                reponseValue.Add(serial);

                                // AddAsync is not awaited here, and the set row takes its id from
                                // the footer generator.
                                AddAsync(DataSpecRepositoryExtension.NewSerialSet(entity, now, serial, 1, currentCode, await generatorFooter.NextAsync(), recordId));

                                wirteBackNums += 1;

                                numValue += 1;

                                immutableNum -= 1;
                            }

                            if (recordChange)
                            {
                                AddAsync(DataSpecRepositoryExtension.NewSerialLog(entity, utc, numValue, 1, currentCode, recordId));
                            }
                            else
                            {
                                CurrentContext.Set<DataSpecSerialSetEntity>().AsQueryable()
                                          .Where(e => e.Owner == entity.Id && e.PeriodicCode == currentCode && e.RecordId == log.RecordId)
                                          .Update(p => new DataSpecSerialSetEntity { RecordId = recordId });
                            }
                        }

                        // Write-back runs only when this call created numbers. An empty rule
                        // condition ends the block early with the result count.
                        if (wirteBackNums > 0)
                        {
                            //start wirte back
                            var condition = CreateCodeRuleCondition(new DataSpecSerialEntity
                            {
                                Id = entity.Id,
                                RecordId = recordId
                            });

                            if (condition.IsEmpty())
                            {
                                return result.Count;
                            }

                            // The partition index of the new values decides where the interval
                            // read of enabled sets starts skipping.
                            var index = QuickSortPartition(reponseValue, 0, reponseValue.Count - 1);

                            // Older sets that match the rule condition in this period are set to
                            // 停用 before the matching rows are deleted.
                            var wirteBackUpdate = await CurrentContext.Set<DataSpecSerialSetEntity>().Where(condition)
                                                .Where(p => p.PeriodicCode == currentCode && p.CreateDate < now)
                                                .UpdateAsync(p => new DataSpecSerialSetEntity { State = (int)SpecStates.停用, UpateDate = utc });

                            _logger.LogTrace($"write back {wirteBackUpdate} lines ...");

                            var wirteBackDelete = await CurrentContext.Set<DataSpecSerialSetEntity>().Where(condition)
                                                                       .DeleteIfExpressionAsync(condition);
                            _logger.LogTrace($"write back {wirteBackDelete} lines in right");

                            var writeBackList = await condition.CreateDynamicExpressionSql(CurrentContext.Set<DataSpecSerialSetEntity>()
                                                                                 .Where(p => p.PeriodicCode == currentCode && p.State == (int)SpecStates.启用)
                                                                                 .AsNoTracking())
                                                                 .OrderBy(e => e.Value)
                                                                 .SkipWhileIntervalAsync(0, wirteBackNums + result.Count - 1, index);

                            _logger.LogTrace($"write back state count is {writeBackList.Count}");

                            //執行批次更新

                            await Task.WhenAll(writeBackList.Where(c => (recordId != 0 && c.RecordId != recordId) || c.State != result.Count).OrderBy(e => e.RecordId)
                                                .Select(e => UpdateAsync(new DataSpecSerialSetEntity
                                                {
                                                    Id = e.Id,
                                                    RecordId = recordId,
                                                    PeriodicCode = currentCode,
                                                    Owner = entity.Id,
                                                    State = result.Count,
                                                    UpateDate = utc

                                                })));
                        }
                    }

                    result.AddRange(reponseValue);

                    return result.Count;
                });

            }
            catch (Exception err)
            {
                _logger.LogError(err, "failed to create new serial number of {0}-{1}", entity.Id, entity.Name);

                // Any failure after retries is logged and gives back the default value, not a
                // partial list.
                return default;
            }

            return result;
        }
#endif
        public async Task RemoveOtherSerialCycle(DataSpecSerialEntity entity)
        {
            var currentCode = GetSerialSignature(entity, DateTime.Now);

            await CurrentContext.Set<DataSpecSerialLogEntity>()
                .Where(e => e.Owner == entity.Id && e.PeriodicCode != currentCode).DeleteAsync();

            // Period logs outside the current cycle are always removed. Without reuse, every set
            // row for the owner is removed as well, including the current period.
            if (!entity.Reuse)
            {
                await CurrentContext.Set<DataSpecSerialSetEntity>()
                    .Where(e => e.Owner == entity.Id).DeleteAsync();
            }
        }
        /// <summary>
        /// 批量变更编号状态
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <param name="state">新的状态</param>
        /// <returns></returns>
        public async Task UpdateSerialCodeStateAsync(Expression<Func<DataSpecSerialSetEntity, bool>> expression, int state)
        {
            var affectSerialRows = await CurrentContext.Set<DataSpecSerialSetEntity>()
                                     .Where(expression).UpdateAsync(e => new DataSpecSerialSetEntity
                                     { State = state });

            // The message is built only when debug logging is on.
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug($"update serial code state to {state}, affect {affectSerialRows} rows");
            }
        }

        public async Task<PagingResult<DataSpecSwitchEntity>> GetDataSpecSwitchListAsync(DataSpecPagingRequest request)
        {
            var query = EntityQuery<DataSpecSwitchEntity>(false).OrderBy(e => e.Id);
            return new PagingResult<DataSpecSwitchEntity>(request.PageIndex, request.PageSize, await query.CountAsync(), await query.PagingQuery(request.PageIndex, request.PageSize).ToListAsync());
        }
        /// <summary>
        /// 按条件查找单笔开关
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public async Task<DataSpecSwitchEntity> GetSwitchEntityAsync(Expression<Func<DataSpecSwitchEntity, bool>> predicate)
        {
            return await CurrentContext.Set<DataSpecSwitchEntity>().AsQueryable().FirstOrDefaultAsync(predicate);
        }

        public async Task AddSwitchEntityAsync(DataSpecSwitchEntity entity)
        {
            var identifier = CreateGenerator<DataSpecSummaryEntity>(1);

            var generator = CreateGenerator<DataSpecSwitchEntity>(1);

            entity.Id = await generator.NextAsync();

            var summary = new DataSpecSummaryEntity
            {
                Id = await identifier.NextAsync(),
                Type = entity.Type,
                SpecId = entity.Id,
                Name = entity.Name,

            };

            Add(entity);
            Add(summary);
        }

        public async Task DeleteSwitchEntityAsync(DataSpecSwitchEntity entity)
        {
            var list = CurrentContext.Set<DataSpecSummaryEntity>().Where(e => e.SpecId == entity.Id && e.Type == entity.Type).Select(e => new DataSpecSummaryEntity() { Id = e.Id });

            RemoveRange(list);

            Remove(entity);

            _logger.LogInformation("remove 1 entity {0} ,identity =  {1}", typeof(DataSpecSwitchEntity),
               entity.Id);

            await Task.CompletedTask;
        }


        public async Task UpdateSwitchEntityAsync(DataSpecSwitchEntity entity)
        {
            // The summary name follows the switch name, and only the Name column is marked as
            // changed. A missing summary is skipped.
            var first = await CurrentContext.Set<DataSpecSummaryEntity>().Where(e => e.SpecId == entity.Id && e.Type == entity.Type).FirstOrDefaultAsync();

            if (first != null)
            {
                first.Name = entity.Name;

                var entry = CurrentContext.Entry(first);

                var update = entry.Property(e => e.Name);
                update.IsModified = true;
            }

            var sopEntry = Update(entity);

            // Id and creation fields are left unchanged on update.
            var sop = sopEntry.Property(e => e.Id);
            sop.IsModified = false;
            var user = sopEntry.Property(e => e.CreateUser);
            user.IsModified = false;
            var date = sopEntry.Property(e => e.CreateDate);
            date.IsModified = false;
        }

        public async Task DeleteSwitchListAsync(IList<int> list)
        {
            // Type 5 is taken to be the switch summary type. Deletion goes through id-only stubs.
            var detail = CurrentContext.Set<DataSpecSummaryEntity>().Where(e => e.Type == 5 && list.Contains(e.SpecId));

            RemoveRange(list.Select(e => new DataSpecSwitchEntity { Id = e }));
            RemoveRange(detail.Select(e => new DataSpecSummaryEntity() { Id = e.Id }));

            _logger.LogInformation("remove {0} entity {1} ,identity =  {2}", list.Count, typeof(DataSpecSwitchEntity),
               string.Join(',', list));

            await Task.CompletedTask;

        }


        public async Task<PagingResult<DataSpecReference>> GetDataSpecReferenceListAsync(DataSpecPagingRequest request)
        {
            return await GetReferenceListAsync(request);
        }

        public async Task<DataSpecReference> CheckDataSpecReferenceAsync(IList<int> list, DataSpecification type)
        {
            var typeValue = (int)type;
            var all = CurrentContext.Set<DataSpecComboEntity>().Where(e => e.Type == typeValue && list.Contains(e.Id));

            // A combo with no nodes fails first, and the message reports how many combos matched.
            var check = all.AsEnumerable().FirstOrDefault(e => e.ComboNode == null || !e.ComboNode.Any());

            if (check != null)
            {
                return new DataSpecReference() { Id = check.Id, Message = string.Format(GlobalConstant.EMPTY_HAS_LINE, all.Count()) };
            }

            var check2 = await CurrentContext.Set<DataSpecSerialEntity>().AsQueryable().FirstOrDefaultAsync(e => list.Contains(e.Id) && !e.State);

            if (check2 != null)
            {
                return new DataSpecReference() { Id = check2.Id, Message = string.Format(GlobalConstant.SERIAL_UNUSE, check2.Name) };
            }

            // Each combo's node owners must equal the requested id set exactly, duplicates
            // ignored. Otherwise the serial names are listed.
            var check3 = all.AsEnumerable().FirstOrDefault(e => !new HashSet<int>(e.ComboNode.Select(p => p.Owner)).SetEquals(list));

            if (check3 != null)
            {
                var query = CurrentContext.Set<DataSpecSerialEntity>().Where(p => list.Contains(p.Id)).Select(p => $"-{p.Name}-");

                var names = await query.ToListAsync();


                return new DataSpecReference() { Id = check3.Id, Message = string.Format(GlobalConstant.NODE_CHILD_ERROR, check3.Name, string.Join('、', names)) };
            }

            return null;
        }

        #region 核查单

        public async Task<PagingResult<DataSpecCheckEntity>> GetDataSpecCheckList(DataSpecPagingRequest request)
        {
            var query = EntityQuery<DataSpecCheckEntity>(false).OrderBy(e => e.Id);
            return new PagingResult<DataSpecCheckEntity>(request.PageIndex, request.PageSize, await query.CountAsync(), await query.PagingQuery(request.PageIndex, request.PageSize).ToListAsync());
        }

        public async Task AddCheckEntityAsync(DataSpecCheckEntity entity)
        {
            // One id for the check entity plus one per node. The nodes take ids after the entity's
            // id and get Seq values from 0.
            var length = 1;

            if (entity.CheckNode != null)
            {
                length += entity.CheckNode.Count;
            }

            var identifier = CreateGenerator<DataSpecSummaryEntity>(1);

            var generator = CreateGenerator<DataSpecCheckEntity>(length);

            entity.Id = await generator.NextAsync();

            var summary = new DataSpecSummaryEntity
            {
                Id = await identifier.NextAsync(),
                Type = entity.Type,
                SpecId = entity.Id,
                Name = entity.Name,

            };

            await AddAsync(summary);

            int seq;

            if (entity.CheckNode?.Count > 0)
            {
                seq = default;
                // All is used only to run the lambda on every node, which always returns true.
                entity.CheckNode.All(e =>
                {
                    e.Id = generator.Next();
                    e.Seq = seq++;
                    e.Owner = entity.Id;
                    return true;
                });

                await AddRangeAsync(entity.CheckNode);
            }

            await AddAsync(entity);
        }

        public async Task DeleteCheckListAsync(IList<int> list)
        {
            var all = CurrentContext.Set<DataSpecSummaryEntity>()
                .Where(p => list.Contains(p.SpecId)
                && p.Type == (int)DataSpecification.Check).Select(s => new DataSpecSummaryEntity { Id = s.Id });

            var nodeList = CurrentContext.Set<DataSpecCheckNodeEntity>().Where(u => list.Contains(u.Owner))
                .Select(s => new DataSpecCheckNodeEntity() { Id = s.Id });

            var rootList = CurrentContext.Set<DataSpecCheckEntity>().Where(d => list.Contains(d.Id))
                .Select(s => new DataSpecCheckEntity() { Id = s.Id });

            RemoveRange(all);
            RemoveRange(nodeList);
            RemoveRange(rootList);

            _logger.LogInformation("remove {0} entity {1} ,identity =  {2}", list.Count, typeof(DataSpecCheckEntity),
               string.Join(',', list));

            await Task.CompletedTask;
        }

        #endregion

    }
}
