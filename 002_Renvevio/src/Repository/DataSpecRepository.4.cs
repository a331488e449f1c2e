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
            return await GetSwitchListAsync(request);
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
            var all = CurrentContext.Set<DataSpecComboEntity>().Where(e => e.Type == (int)type && list.Contains(e.Id));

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
            return await GetCheckListAsync(request);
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
