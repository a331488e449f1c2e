/*
 * Saves and deletes drop-down (combo) and auto-numbering (serial) specifications along with the
 * rows that depend on them: a summary row matched by type and spec id, combo nodes, serial rules
 * and serial logs. Most removals and all additions are staged on the shared CurrentContext through
 * the base helpers Remove, RemoveRange, AddAsync and Update. Serial logs are instead deleted at
 * once with the Z.EntityFramework.Plus DeleteAsync batch call. New ids come from generators made
 * by CreateGenerator, each sized to the number of rows about to be inserted.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Z.EntityFramework.Plus;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        #region 操作单据数据结构

        public async Task DeleteSpecSerial(DataSpecSerialEntity entity)
        {
            // This batch delete runs against the database straight away, unlike the staged
            // removals below, so the logs are gone even if the later changes are never saved.
            await CurrentContext.Set<DataSpecSerialLogEntity>().Where(p => p.Owner == entity.Id).DeleteAsync();
            // Only Id is projected, since a stub carrying the key is all RemoveRange needs to mark
            // a row deleted.
            var summaryEntities = await CurrentContext.Set<DataSpecSummaryEntity>().Where(p => p.Type == entity.Type && p.SpecId == entity.Id).Select(p => new DataSpecSummaryEntity() { Id = p.Id }).ToListAsync();
            var rulesEntities = await CurrentContext.Set<DataSpecSerialRuleEntity>().Where(p => p.Owner == entity.Id).Select(p => new DataSpecSerialRuleEntity() { Id = p.Id }).ToListAsync();

            RemoveRange(summaryEntities);
            RemoveRange(rulesEntities);

            Remove(entity);
            _logger.LogInformation($"remove 1 entity {typeof(DataSpecSerialEntity)} ,identity =  {entity.Id}");
        }

        public async Task<DataSpecComboEntity> GetComboEntityAsync(int id, bool related, bool designMode)
        {
            var entity = await CurrentContext.Set<DataSpecComboEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
            // Returns null when no combo has this id, so callers must check the result.
            if (entity == null) return null;

            // In design mode the table name is looked up for display, read without tracking.
            if (designMode && entity.TableId != null) entity.NativeTable = await CurrentContext.Set<DataSheetEntity>().Where(t => t.Id == entity.TableId).Select(t => t.Name).AsNoTracking().FirstOrDefaultAsync();

            // The value field is looked up only in design mode, but the sort field whenever it is
            // set; a null id becomes 0 in the list so both lookups share one query.
            if ((designMode && (entity.ValueFieldId != null)) || entity.SortFieldId != null)
            {
                var ids = new List<int>();
                ids.Add(entity.ValueFieldId ?? 0);
                ids.Add(entity.SortFieldId ?? 0);
                var fields = await CurrentContext.Set<DataFieldEntity>().Where(f => ids.Contains(f.Id)).Select(f => new DataFieldEntity() { Id = f.Id, Name = f.Name }).AsNoTracking().ToListAsync();
                entity.NativeValueField = fields.FirstOrDefault(f => f.Id == entity.ValueFieldId)?.Name;
                entity.NativeSortField = fields.FirstOrDefault(f => f.Id == entity.SortFieldId)?.Name;
            }

            // Nodes are loaded only for fixed-source combos, ordered by Seq.
            if (related && entity.SourceType == (int)DataSourceType.Fixed)
                entity.ComboNode = await CurrentContext.Set<DataSpecComboNodeEntity>().Where(e => e.Owner == entity.Id).OrderBy(e => e.Seq).ToListAsync();

            return entity;
        }

        public async Task AddComboEntityAsync(DataSpecComboEntity entity)
        {
            // One id for the combo plus one per node, so a combo with 3 nodes sizes the generator
            // for 4 ids.
            var count = 1;
            if (entity.ComboNode != null)
                count += entity.ComboNode.Count;

            var summary = CreateGenerator<DataSpecSummaryEntity>(1);
            var generator = CreateGenerator<DataSpecComboEntity>(count);

            // The combo takes the first id, and the nodes take the rest in list order.
            entity.Id = await generator.NextAsync();

            // The summary row copies type, spec id and name, which later deletes and updates use
            // to find it.
            var summaryEntity = new DataSpecSummaryEntity();
            summaryEntity.Id = await summary.NextAsync();
            summaryEntity.Type = entity.Type;
            summaryEntity.SpecId = entity.Id;
            summaryEntity.Name = entity.Name;
            await AddAsync(summaryEntity);

            if (entity.ComboNode?.Count > 0)
            {
                var seq = 0;
                // All is used as a loop: the lambda always returns true, so every node is visited
                // and gets Seq 0, 1, 2 and so on in list order.
                entity.ComboNode.All(e =>
                {
                    e.Id = generator.Next();
                    e.Seq = seq++;
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(entity.ComboNode);
            }

            await AddAsync(entity);
        }

        public async Task DeleteComboEntityAsync(DataSpecComboEntity entity)
        {
            var summaryEntities = await CurrentContext.Set<DataSpecSummaryEntity>().Where(p => p.Type == entity.Type && p.SpecId == entity.Id).Select(e => new DataSpecSummaryEntity() { Id = e.Id }).ToListAsync();

            RemoveRange(summaryEntities);
            // Nodes are removed only when they are loaded on the entity; if ComboNode is null, no
            // node rows are staged for removal here.
            if (entity.ComboNode?.Any() == true)
                RemoveRange(entity.ComboNode);

            Remove(entity);
            _logger.LogInformation($"remove 1 entity {typeof(DataSpecComboEntity)} ,identity =  {entity.Id}");
        }

        public async Task DeleteSpecSerialList(IList<int> list)
        {
            // Summary rows are limited to the AutoNumbering type, so a drop-down summary with the
            // same spec id is left alone.
            IQueryable<DataSpecSummaryEntity> summaryEntities = CurrentContext.Set<DataSpecSummaryEntity>().Where(s => list.Contains(s.SpecId) && s.Type == (int)DataSpecification.AutoNumbering).Select(s => new DataSpecSummaryEntity() { Id = s.Id });

            IQueryable<DataSpecSerialRuleEntity> ruleEntities = CurrentContext.Set<DataSpecSerialRuleEntity>().Where(s => list.Contains(s.Owner)).Select(s => new DataSpecSerialRuleEntity() { Id = s.Id });

            IQueryable<DataSpecSerialEntity> entities = CurrentContext.Set<DataSpecSerialEntity>().Where(s => list.Contains(s.Id)).Select(s => new DataSpecSerialEntity() { Id = s.Id });

            RemoveRange(summaryEntities);
            RemoveRange(ruleEntities);
            RemoveRange(entities);

            // As in DeleteSpecSerial, the logs are batch-deleted immediately rather than staged.
            await CurrentContext.Set<DataSpecSerialLogEntity>().Where(s => list.Contains(s.Owner)).DeleteAsync();
            _logger.LogInformation($"remove {list.Count} entity {typeof(DataSpecSerialEntity)} ,identity =  {string.Join<int>(',', list)}");
        }

        public async Task DeleteComboListAsync(IList<int> list)
        {
            // Here only DropDown summaries match the given ids.
            IQueryable<DataSpecSummaryEntity> summaryEntities = CurrentContext.Set<DataSpecSummaryEntity>().Where(p => list.Contains(p.SpecId) && p.Type == (int)DataSpecification.DropDown).Select(s => new DataSpecSummaryEntity() { Id = s.Id });

            IQueryable<DataSpecComboNodeEntity> comboNodeEntities = CurrentContext.Set<DataSpecComboNodeEntity>().Where(u => list.Contains(u.Owner)).Select(s => new DataSpecComboNodeEntity() { Id = s.Id });

            IQueryable<DataSpecComboEntity> entities = CurrentContext.Set<DataSpecComboEntity>().Where(d => list.Contains(d.Id)).Select(s => new DataSpecComboEntity() { Id = s.Id });

            RemoveRange(summaryEntities);
            RemoveRange(comboNodeEntities);
            RemoveRange(entities);

            _logger.LogInformation($"remove {list.Count()} entity {typeof(DataSpecComboEntity)} ,identity =  {string.Join<int>(',',list)}");
            // Nothing is awaited above, so this keeps the method a valid async Task.
            await Task.CompletedTask;
        }
        #endregion

        #region 组合规则
        public async Task UpdateSerial(DataSpecSerialEntity entity)
        {
            // FirstOrDefaultAsync returns null if no summary exists, and the next line would then
            // throw.
            var summary = await CurrentContext.Set<DataSpecSummaryEntity>().Where(p => p.SpecId == entity.Id && p.Type == entity.Type).FirstOrDefaultAsync();
            summary.Name = entity.Name;

            // Rules with Id 0 are new, so the generator is sized to the count of new rules.
            var newItemCount = entity.Rules.Count(e => e.Id == 0);
            var ruleGenerator = CreateGenerator<DataSpecSerialEntity>(newItemCount);

            #region 更新Rule
            List<int> originItems = await CurrentContext.Set<DataSpecSerialRuleEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();

            // Stored rule ids missing from the incoming list are removed. For example, with stored
            // ids {1,2,3} and incoming ids {2,3,0}, rule 1 is removed, rules 2 and 3 are updated,
            // and one rule is added.
            var removeItems = originItems.Except(entity.Rules.Where(e => e.Id != 0).Select(e => e.Id).ToList());
            RemoveRange(removeItems.Select(id => new DataSpecSerialRuleEntity() { Id = id }));

            // Only ids already owned by this serial are updated; a nonzero id that is not stored
            // is neither updated nor added.
            UpdateRange(entity.Rules.Where(e => originItems.Contains(e.Id)).ToList());

            var newRules = entity.Rules.Where(e => e.Id == 0).ToList();
            if (newRules.Any())
            {
                newRules.ForEach(e =>
                {
                    e.Id = ruleGenerator.Next();
                    e.Owner = entity.Id;
                });

                await AddRangeAsync(newRules);
            }
            #endregion

            #region 更新统计
            // In advanced mode, the serial's SeqLength is taken from the first Sequence rule.
            var snoRule = entity.Rules.FirstOrDefault(e => e.Type == (int)SerialRuleType.Sequence);
            if (entity.Advanced && snoRule != null)
                entity.SeqLength = snoRule.SeqLength;
            //没有更新统计对象的必要，执行下列指令只是为了在计算字段改变时更新时间戳
            var entry = Update(entity);
            // Create user and date are excluded from the update so their stored values are kept.
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;

            // The summary is updated to carry the new name set above.
            Update(summary);
            #endregion
        }
        #endregion
    }
}
