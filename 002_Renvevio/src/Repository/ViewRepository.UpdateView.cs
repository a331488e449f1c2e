/*
 * Saves an edited view by reconciling its columns, sources and relations with the stored rows,
 * then marking the view row itself and its linked sheet and template names for update. Columns are
 * renumbered first, so every later step uses the new Seq values. Each column id is shared by a
 * view field row and a data field row, so deletes, renames and reorders touch both. Sources and
 * relations are diffed by id: stored ids missing from the entity are removed, stored ids still
 * present are updated, and rows with id 0 get generated ids and this view as owner before being
 * added.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using System.Threading.Tasks;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{      
    /// <summary>
    ///     视图数据仓库
    /// </summary>
    internal partial class ViewRepository : RepositoryBase, IViewRepository
    {      
        /// <summary>
        ///     异步更新视图
        /// </summary>
        /// <param name="entity">待更新视图</param>
        /// <param name="profile">登录用户配置</param>
        public async Task UpdateViewAsync(ViewEntity entity, object profile)
        {
            var dbContext = DbContextProvider.Context;

            TransformFieldTypeFromSchema(entity, entity.DataTable);

            var index = 0;
            // All is used as a loop here; the predicate is true for every column, so each column
            // is visited. Deleted columns are numbered too, e.g. three columns get Seq 0, 1, 2 in
            // list order.
            entity.Columns.All(e => { e.Seq = index++; return e.Seq >= 0; });

            // 删除已标记删除的列
            var removeColumns = entity.Columns.Where(e => e.Id > 0 && e.RowState == RowState.Deleted).ToList();
            if (removeColumns.Any())
            {
                // Stub entities carrying only the id are enough to delete. The same id removes the
                // view field and its data field.
                RemoveRange(removeColumns.Select(e => new ViewFieldEntity {Id = e.Id})); // 删除的是视图字段
                RemoveRange(removeColumns.Select(e => new DataFieldEntity {Id = e.Id})); // 删除的是数据集的字段
            }
            
            // 更新字段名和类型
            var updateColumns = entity.Columns.Where(e => e.Id > 0 && e.RowState == RowState.Modified).ToList();
            if (updateColumns.Any())
            {
                UpdateRange(updateColumns);

                // 更新数据集中相关字段
                var keys = updateColumns.Select(e => e.Id).ToList();

                // Only the id is loaded into new objects. Only Name, BaseType and Seq are then
                // flagged as modified, so the data field's other columns are left as stored.
                foreach (var field in await this.EntityQuery<DataFieldEntity>(true).Where(e => keys.Contains(e.Id)).Select(e => new DataFieldEntity { Id = e.Id }).ToListAsync())
                {
                    // Every key came from updateColumns, so a match always exists.
                    var column = updateColumns.First(e => e.Id == field.Id);

                    field.Name = column.Name;
                    field.BaseType = column.Type;
                    field.Seq = column.Seq;

                    var fieldEntry = dbContext.Entry(field);
                    fieldEntry.Property(e => e.Name).IsModified = true;
                    fieldEntry.Property(e => e.BaseType).IsModified = true;
                    fieldEntry.Property(e => e.Seq).IsModified = true;
                }
            }
            
            // 创建新字段
            var addColumns = entity.Columns.Where(e => e.Id == 0 && e.RowState == RowState.Added).ToList();
            if (addColumns.Any())
            {
                // The generator is sized to the number of new columns, and Next is called once per
                // column.
                var generator = CreateGenerator<DataFieldEntity>(addColumns.Count);
                var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();

                addColumns.All(e => { e.Id = generator.Next(); e.Owner = entity.Id; return true; });

                await AddRangeAsync(addColumns); // 添加视图的字段
                // The data field reuses the view field's generated id, which keeps the two rows
                // paired for later updates and deletes.
                await AddRangeAsync(addColumns.Select(e => new DataFieldEntity { Id = e.Id, Owner = entity.Id, Column = nameGenerator.GenerateNormalizedColumnName(3, e.Id), Name = e.Name, BaseType = e.Type, Seq = e.Seq }));
            }
            
            // 更新字段序号
            var unchangedColumns = entity.Columns.Where(e => e.Id > 0 && e.RowState == RowState.Unchanged).ToList();
            if (unchangedColumns.Any())
            {
                // 更新数据集中相关字段
                var keys = unchangedColumns.Select(e => e.Id).ToList();

                // Seq is loaded as well, so the stored order can be compared with the renumbered
                // one.
                foreach (var field in await this.EntityQuery<DataFieldEntity>(true).Where(e => keys.Contains(e.Id)).Select(e => new DataFieldEntity { Id = e.Id, Seq = e.Seq }).ToListAsync())
                {
                    var column = unchangedColumns.FirstOrDefault(e => e.Id == field.Id);

                    // Only changed positions are written. For example, a column stored at 2 that
                    // moved to 1 after an earlier deletion is updated; one still at 0 is skipped.
                    if (column != null && column.Seq != field.Seq)
                    {
                        field.Seq = column.Seq;

                        dbContext.Attach(field).Property(e => e.Seq).IsModified = true;
                        // The view field gets the same Seq as its data field.
                        dbContext.Attach(column).Property(e => e.Seq).IsModified = true;
                    }
                }
            }

            // 合并数据导出来源
            var originSources = await CurrentContext.Set<ViewSourceEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            // New sources (id 0) are excluded before the difference is taken. For example, stored
            // {5, 6, 7} against entity ids {5, 7} removes 6.
            var removeSources = originSources.Except(entity.Sources.Where(e => e.Id != 0).Select(e => e.Id));
            RemoveRange(removeSources.Select(id => new ViewSourceEntity { Id = id })); // 移除不存在的数据来源
            
            // 更新数据来源
            var updateSources = entity.Sources.Where(e => originSources.Contains(e.Id));
            UpdateRange(updateSources);

            // 增加新的数据来源
            var addSources = entity.Sources.Where(e => e.Id == 0).ToList();
            if (addSources.Any())
            {
                var generator = CreateGenerator<ViewSourceEntity>(addSources.Count);
                addSources.All(e => { e.Id = generator.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(addSources);
            }

            // 合并数据导出条件
            var originRelations = await CurrentContext.Set<ViewSourceRelationEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            // Same id difference as for sources: stored relation ids missing from the entity are
            // removed.
            var removeRelations = originRelations.Except(entity.Relations.Where(e => e.Id != 0).Select(e => e.Id));
            RemoveRange(removeRelations.Select(id => new ViewSourceRelationEntity { Id = id })); // 移除不存在的数据条件
            
            // 更新数据条件
            var updateRelations = entity.Relations.Where(e => originRelations.Contains(e.Id));
            UpdateRange(updateRelations);

            // 增加新的数据条件
            var addRelations = entity.Relations.Where(e => e.Id == 0).ToList();
            if (addRelations.Any())
            {
                var generator = CreateGenerator<ViewSourceRelationEntity>(addRelations.Count);
                addRelations.All(e => { e.Id = generator.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(addRelations);
            }

            // 不允许修改的字段状态
            var entry = Update(entity);
            // Update flags every property; these are reset so the id, type, reserve flag and
            // creation metadata keep their stored values.
            entry.Property(e => e.Id).IsModified = false;
            entry.Property(e => e.Type).IsModified = false;
            entry.Property(e => e.Reserve).IsModified = false;
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;

            // The data sheet shares the view's id; only its owner and name are read.
            var sheet = await CurrentContext.Set<DataSheetEntity>().Where(e => e.Id == entity.Id).Select(e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Name = e.Name }).FirstOrDefaultAsync();
            
            if (sheet != null)
            {
                entity.TemplateId = sheet.Owner;

                // 当本地名称被修改时，同步名称
                if (entity.NativeName != sheet.Name)
                {
                    sheet.Name = entity.NativeName;
                    // Only the name column of the sheet is written.
                    CurrentContext.Entry(sheet).Property(e => e.Name).IsModified = true;

                    // 根据父节点id，更新关联的模板名称
                    var template = new TemplateEntity {Id = sheet.Owner, Name = _localizer.GetString(CoreString.View) + "-" + entity.NativeName};
                    CurrentContext.Attach(template).Property(e => e.Name).IsModified = true;
                }
            }
        }
    }
}
