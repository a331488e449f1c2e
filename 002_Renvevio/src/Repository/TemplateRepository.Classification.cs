/*
 * Reads and changes template data: categories, sheet fields, style and connection rows, the rows
 * in the form's own tables, and classifications with their ordered nodes. A classification's nodes
 * point to it through Owner and are numbered by Seq. Adding and updating both pass through
 * AddClassificationNodesAsync, which gives every node its id, owner and position. Form data is
 * deleted with raw SQL, which runs at once; the other writes go through the repository's Add,
 * Update and Remove helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    public partial class TemplateRepository
    {
        public async Task AddTemplateCategory(CategoryEntity entity)
        {
            await DbContextProvider.GetService<ICategoryRepository>().AddCategoryAsync(entity);
        }

        /// <summary>
        /// The fields of all sheets of the template, in sheet and field order.
        /// </summary>
        public async Task<IList<DataFieldEntity>> GetTemplateFields(int id)
        {
            // A sheet whose Children is null adds no fields, and it does not cause an error.
            var sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == id);
            return sheets.SelectMany(e => e.Children ?? Enumerable.Empty<DataFieldEntity>()).ToList();
        }

        public async Task<IList<TemplateStyleActionEntity>> GetTemplateFormatAsync(int uid, Expression<Func<TemplateStyleActionEntity, bool>> predicate)
        {
            // Rows are ordered by Owner and then Seq, so the rows of one owner stay together and
            // in their stored order.
            return await EntityQuery<TemplateStyleActionEntity>().Where(predicate)
                .OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
        }

        public async Task<IList<TemplateConnectEntity>> GetTemplateConnectAsync(int uid, Expression<Func<TemplateConnectEntity, bool>> predicate)
        {
            return await EntityQuery<TemplateConnectEntity>().Where(predicate)
                .OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
        }

        /// <summary>
        /// Removes every record of the form's sheets; returns the rows removed.
        /// </summary>
        public async Task<int> DeleteTemplateFormDataAsync(IList<DataSheetEntity> template)
        {
            var helper = DbContextProvider.RuntimeSqlGenerationHelper;
            var count = 0;
            // Detail sheets first, the master last.
            foreach (var sheet in template.OrderBy(e => e.Type == (int)DataSheetType.Master ? 1 : 0))
            {
                // A sheet with no table name has no table to empty, so it is skipped.
                if (string.IsNullOrEmpty(sheet.TableName))
                {
                    continue;
                }
                // The table name is delimited by the provider's helper, so names that need quoting
                // still work. The statement runs directly against the database, not through change
                // tracking, and its row count is added to the total.
                count += await CurrentContext.Database.ExecuteSqlRawAsync("DELETE FROM " + helper.DelimitIdentifier(sheet.TableName));
            }
            return count;
        }

        #region classification
        /// <summary>
        /// A classification with its nodes in order.
        /// </summary>
        public async Task<ClassificationEntity> GetTemplateClassificationAsync(Expression<Func<ClassificationEntity, bool>> predicate)
        {
            // Only the first match is used, and its nodes are loaded by a separate query. When
            // nothing matches, the result is null.
            var entity = await EntityQuery<ClassificationEntity>().Where(predicate).FirstOrDefaultAsync();
            if (entity != null)
            {
                entity.Nodes = await EntityQuery<ClassificationNodeEntity>().Where(e => e.Owner == entity.Id)
                    .OrderBy(e => e.Seq).ToListAsync();
            }
            return entity;
        }

        public async Task AddTemplateClassificationAsync(ClassificationEntity entity)
        {
            // The id is assigned before the nodes are added, because each node takes it as its
            // Owner.
            entity.Id = await CreateGenerator<ClassificationEntity>(1).NextAsync();
            // Seq is one past the highest of the template's classifications, 0 for the first.
            entity.Seq = ((await CurrentContext.Set<ClassificationEntity>().Where(e => e.Owner == entity.Owner)
                .MaxAsync(e => (int?)e.Seq)) ?? -1) + 1;
            await AddAsync(entity);
            await AddClassificationNodesAsync(entity);
        }

        /// <summary>
        /// Updates the classification and replaces its nodes by the given ones.
        /// </summary>
        public async Task UpdateTemplateClassificationAsync(ClassificationEntity entity)
        {
            var entry = Update(entity);
            // Id, Owner and Seq are excluded from the update, so a caller's values cannot move the
            // classification to another template or change its place. Seq changes only in
            // UpdateClassificationSeqAsync.
            entry.Property(e => e.Id).IsModified = false;
            entry.Property(e => e.Owner).IsModified = false;
            entry.Property(e => e.Seq).IsModified = false;

            // The old nodes are removed and the given ones are added as new rows with fresh ids.
            // Node ids therefore change on every update.
            var nodes = await CurrentContext.Set<ClassificationNodeEntity>().Where(e => e.Owner == entity.Id).ToListAsync();
            RemoveRange(nodes);
            await AddClassificationNodesAsync(entity);
        }

        public async Task DeleteClassificationAsync(ClassificationEntity entity)
        {
            // The nodes are removed together with their classification, so none are left pointing
            // to a deleted owner.
            var nodes = await CurrentContext.Set<ClassificationNodeEntity>().Where(e => e.Owner == entity.Id).ToListAsync();
            RemoveRange(nodes);
            Remove(entity);
        }

        public async Task UpdateClassificationSeqAsync(ClassificationEntity entity)
        {
            // Only Id and Seq of the sibling classifications are projected, in Seq order, as the
            // input for renumbering.
            var list = await CurrentContext.Set<ClassificationEntity>().AsQueryable()
                .Where(e => e.Owner == entity.Owner)
                .OrderBy(e => e.Seq)
                .Select(e => new ClassificationEntity { Id = e.Id, Seq = e.Seq })
                .ToListAsync();

            var type = typeof(ClassificationEntity);
            UpdateEntitySeq(entity, list, type.GetProperty("Id"), type.GetProperty("Seq"), e =>
            {
                // On each entity passed in, only Seq is marked as modified, so the other columns
                // are not written.
                CurrentContext.Entry(e).Property(p => p.Seq).IsModified = true;
            });
        }

        public async Task PatchClassificationAsync(int id, int state)
        {
            // An unknown id does nothing.
            var entity = await CurrentContext.Set<ClassificationEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity != null)
            {
                // Any non-zero state enables the classification.
                entity.State = state != 0;
                Update(entity).Property(e => e.State).IsModified = true;
            }
        }

        private async Task AddClassificationNodesAsync(ClassificationEntity entity)
        {
            if (entity.Nodes == null || entity.Nodes.Count == 0)
            {
                return;
            }
            // The generator is sized for all the nodes. Seq follows the list order, so three nodes
            // get 0, 1 and 2.
            var generator = CreateGenerator<ClassificationNodeEntity>(entity.Nodes.Count);
            var seq = 0;
            foreach (var node in entity.Nodes)
            {
                node.Id = await generator.NextAsync();
                node.Owner = entity.Id;
                node.Seq = seq++;
            }
            await AddRangeAsync(entity.Nodes);
        }
        #endregion
    }
}
