/*
 * Brings the stored combined view, its columns, sources, fills and sub-views into line with the
 * edited entity, and renames its data sheet and template when the name changed. Each group is
 * diffed against the database by id and row state, in this order: columns, combine sources, fills,
 * sub-views with their columns, sources and relations, then the combine row itself. Changes are
 * staged on the context through the base-class RemoveRange, UpdateRange and AddRangeAsync helpers
 * and through per-property modified flags. New column ids are given out and written into the fills
 * and sub-view columns that point at a column before later steps read them, so the steps must keep
 * this order.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    internal partial class ViewRepository : RepositoryBase, IViewRepository
    {
        public async Task UpdateCombineViewAsync(ViewCombineEntity entity, object profile)
        {
            var dbContext = DbContextProvider.Context;
            TransformFieldTypeFromSchema(entity, entity.DataTable);
            int seq = 0;
            // All is used only as a loop: seq++ is never negative, so the predicate holds for
            // every column and each gets its list position, including deleted ones; three columns
            // get Seq 0, 1 and 2.
            entity.Columns.All(e => (e.Seq = seq++) >= 0);
            // Only columns already stored (positive id) can be deleted; a combine field and its
            // data field share one id, so both rows are removed through id-only instances.
            var removeColumns = entity.Columns.Where(e => e.Id > 0 && e.RowState == RowState.Deleted).ToList();
            if (removeColumns.Any())
            {
                RemoveRange(removeColumns.Select(e => new ViewCombineFieldEntity { Id = e.Id }));
                RemoveRange(removeColumns.Select(e => new DataFieldEntity { Id = e.Id }));
            }
            // Modified columns are written whole, while their matching data-field rows get only
            // Name, BaseType and Seq, copied from the column.
            var updateColumns = entity.Columns.Where(e => e.Id > 0 && e.RowState == RowState.Modified).ToList();
            if (updateColumns.Any())
            {
                UpdateRange(updateColumns);
                var columnIds = updateColumns.Select(e => e.Id).ToList();
                // The query returns only ids for fields that exist, so a column whose data field
                // is missing is updated in the combine table alone.
                foreach (var field in await EntityQuery<DataFieldEntity>(true).Where(e => columnIds.Contains(e.Id)).Select(e => new DataFieldEntity { Id = e.Id }).ToListAsync())
                {
                    // First cannot miss, since every id queried was taken from updateColumns.
                    var combineField = updateColumns.First(e => e.Id == field.Id);
                    field.Name = combineField.Name;
                    field.BaseType = combineField.Type;
                    field.Seq = combineField.Seq;
                    var fieldItem = dbContext.Entry(field);
                    fieldItem.Property(e => e.Name).IsModified = true;
                    fieldItem.Property(e => e.BaseType).IsModified = true;
                    fieldItem.Property(e => e.Seq).IsModified = true;
                }
            }
            // New columns carry a temporary id of zero or below, which fills and sub-view columns
            // use to point at them until real ids are given.
            var addColumns = entity.Columns.Where(e => e.Id <= 0 && e.RowState == RowState.Added).ToList();
            if (addColumns.Any())
            {
                var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
                // The generator is sized to the number of new columns, and each NextAsync below
                // takes one id from it.
                var generator = CreateGenerator<DataFieldEntity>(addColumns.Count);
                foreach (var column in addColumns)
                {
                    int columnId = await generator.NextAsync();
                    // Aggregate is used as a loop and its seed and result are ignored: every fill
                    // whose FieldId equals the temporary id is pointed at the new id and takes the
                    // column's type, so a fill at -1 for a column given 500 ends at 500.
                    entity.Fills.Where(e => e.FieldId == column.Id).Aggregate(column.Id, (s, f) => {
                        f.FieldId = columnId;
                        f.Type = column.Type;
                        return s;
                    });
                    // The same rewrite runs over the columns of every sub-view; it must finish
                    // before the next line replaces column.Id, because both filters compare
                    // against the temporary id.
                    entity.Views.SelectMany(e => e.Columns).Where(e => e.FieldId == column.Id).Aggregate(column.Id, (s, f) => {
                        f.FieldId = columnId;
                        f.Type = column.Type;
                        return s;
                    });
                    column.Id = columnId;
                }
                await AddRangeAsync(addColumns);
                // Each new column also gets a data-field row with the same id, owned by the
                // combine, whose physical column name is built from the DataView sheet type and
                // that id.
                await AddRangeAsync(addColumns.Select(e => new DataFieldEntity { Id = e.Id, Owner = entity.Id, Column = nameGenerator.GenerateNormalizedColumnName((int)DataSheetType.DataView, e.Id), Name = e.Name, BaseType = e.Type, Seq = e.Seq }));
            }
            // Unchanged columns may still have moved after the renumbering above, so their stored
            // Seq is compared and only Seq is written when it differs; a column stored at 3 that
            // now sits at position 1 gets 1 in both tables.
            var unchangedColumns = entity.Columns.Where(e => e.Id > 0 && e.RowState == RowState.Unchanged).ToList();
            if (unchangedColumns.Any())
            {
                var columnIds = unchangedColumns.Select(e => e.Id).ToList();
                foreach (var field in await EntityQuery<DataFieldEntity>(true).Where(e => columnIds.Contains(e.Id)).Select(e => new DataFieldEntity { Id = e.Id, Seq = e.Seq }).ToListAsync())
                {
                    var column = unchangedColumns.FirstOrDefault(e => e.Id == field.Id);
                    if (column != null && column.Seq != field.Seq)
                    {
                        field.Seq = column.Seq;
                        dbContext.Attach(field).Property(e => e.Seq).IsModified = true;
                        dbContext.Attach(column).Property(e => e.Seq).IsModified = true;
                    }
                }
            }
            // Stored source ids minus the nonzero ids still in the entity are the ones deleted;
            // sources with id 0 are the new ones.
            var originSources = await CurrentContext.Set<ViewCombineSourceEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            var updateSourceIds = entity.Sources.Where(e => e.Id != 0).Select(e => e.Id);
            var removeSourceIds = originSources.Except(updateSourceIds);
            RemoveRange(removeSourceIds.Select(id => new ViewCombineSourceEntity { Id = id }));
            var updateSources = entity.Sources.Where(e => originSources.Contains(e.Id));
            UpdateRange(updateSources);
            var addSources = entity.Sources.Where(e => e.Id == 0).ToList();
            if (addSources.Any())
            {
                var generator = CreateGenerator<ViewCombineSourceEntity>(addSources.Count);
                addSources.All(e => {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(addSources);
            }
            // Fills differ from sources in that a fill marked Deleted drops out of the kept set,
            // so it is removed even though its id is still in the list.
            var originFills = await CurrentContext.Set<ViewCombineFillEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            var updateFillIds = entity.Fills.Where(e => e.Id > 0 && e.RowState != RowState.Deleted).Select(e => e.Id);
            var removeFillIds = originFills.Except(updateFillIds);
            RemoveRange(removeFillIds.Select(id => new ViewCombineFillEntity { Id = id }));
            var updateFills = entity.Fills.Where(e => originFills.Contains(e.Id) && e.RowState != RowState.Deleted);
            UpdateRange(updateFills);
            // A fill is inserted only when its id is 0 and its state is Added.
            var addFills = entity.Fills.Where(e => e.Id == 0 && e.RowState == RowState.Added).ToList();
            if (addFills.Any())
            {
                var generator = CreateGenerator<ViewCombineFieldEntity>(addFills.Count);
                addFills.All(e => {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(addFills);
            }
            // Sub-views and all their columns, sources and relations are read untracked in four
            // queries and serve only as the stored state to diff against.
            var originViews = await CurrentContext.Set<ViewEntity>().AsNoTracking().Where(e => e.Owner == entity.Id).ToListAsync();
            var viewIds = originViews.Select(e => e.Id).ToList();
            var viewColumns = await CurrentContext.Set<ViewFieldEntity>().AsNoTracking().Where(e => viewIds.Contains(e.Owner)).ToListAsync();
            var viewSources = await CurrentContext.Set<ViewSourceEntity>().AsNoTracking().Where(e => viewIds.Contains(e.Owner)).ToListAsync();
            var viewRelations = await CurrentContext.Set<ViewSourceRelationEntity>().AsNoTracking().Where(e => viewIds.Contains(e.Owner)).ToListAsync();
            // A sub-view with id 0 is new; one whose id is among the stored ids is updated, and
            // any other id falls into neither list.
            var addViews = entity.Views.Where(e => e.Id == 0).ToList();
            var updateViews = entity.Views.Where(e => viewIds.Contains(e.Id)).ToList();
            // Size of the id block for sub-view sources and relations: the count of new views plus
            // their sources and relations, plus the not-yet-stored ones of updated views; two new
            // views with one source and one relation each give 2+2+2 = 6.
            int count = addViews.Aggregate(addViews.Count, (n, e) => n + e.Sources.Count + e.Relations.Count);
            count = updateViews.Aggregate(count, (n, c) => n + c.Sources.Count(e => e.Id <= 0) + c.Relations.Count(e => e.Id <= 0));
            // Column ids are counted the same way: the count of new views plus all their columns,
            // plus the columns with id 0 or below in updated views.
            int fieldCount = addViews.Aggregate(addViews.Count, (n, e) => n + e.Columns.Count);
            fieldCount = updateViews.Aggregate(fieldCount, (n, c) => n + c.Columns.Count(e => e.Id <= 0));
            // Sub-view ids come from the data-sheet sequence, while their columns and their
            // sources and relations draw from two other generators.
            var sheetGenerator = CreateGenerator<DataSheetEntity>(addViews.Count);
            var fieldGenerator = CreateGenerator<DataFieldEntity>(fieldCount);
            var viewGenerator = CreateGenerator<ViewEntity>(count);
            if (addViews.Any())
            {
                // New sub-views are given a sheet id, owned by the combine and typed as DataView
                // before they are added.
                addViews.All(e => {
                    e.Id = sheetGenerator.Next();
                    e.Owner = entity.Id;
                    e.Type = (int)DataSheetType.DataView;
                    return true;
                });
                await AddRangeAsync(addViews);
                foreach (var addView in addViews)
                {
                    int viewId = addView.Id;
                    // Columns of a new sub-view are given ids and stored whenever it has any.
                    if (addView.Columns.Any())
                    {
                        foreach (var vnc in addView.Columns)
                        {
                            int id = fieldGenerator.Next();
                            vnc.Id = id;
                            vnc.Owner = viewId;
                        }
                        await AddRangeAsync(addView.Columns);
                    }
                    if (addView.Sources.Any())
                    {
                        addView.Sources.All(e => {
                            e.Id = viewGenerator.Next();
                            e.Owner = viewId;
                            return true;
                        });
                        await AddRangeAsync(addView.Sources);
                    }
                    if (addView.Relations.Any())
                    {
                        addView.Relations.All(e => {
                            e.Id = viewGenerator.Next();
                            e.Owner = viewId;
                            return true;
                        });
                        await AddRangeAsync(addView.Relations);
                    }
                    await AddAsync(addView);
                }
            }
            // Removals and updates for all updated sub-views are collected first and applied as
            // batches after the loop.
            var removeViewColumnList = new List<int>();
            var removeViewSourceList = new List<int>();
            var removeViewRelationList = new List<int>();
            var updateViewList = new List<ViewEntity>();
            var updateViewColumnList = new List<ViewFieldEntity>();
            var updateViewSourceList = new List<ViewSourceEntity>();
            var updateViewRelationList = new List<ViewSourceRelationEntity>();
            var updateViewIds = updateViews.Select(e => e.Id).ToList();
            var originViewColumnList = viewColumns.Where(e => updateViewIds.Contains(e.Owner)).ToList();
            var originViewSourceList = viewSources.Where(e => updateViewIds.Contains(e.Owner)).ToList();
            var originViewRelationList = viewRelations.Where(e => updateViewIds.Contains(e.Owner)).ToList();
            foreach (var updateView in updateViews)
            {
                int viewId = updateView.Id;
                updateView.Owner = entity.Id;
                updateView.Type = (int)DataSheetType.DataView;
                // New columns of an existing sub-view are chosen by id 0 or below, whereas its new
                // sources and relations need an id of exactly 0.
                var addViewColumns = updateView.Columns.Where(e => e.Id <= 0).ToList();
                if (addViewColumns.Any())
                {
                    foreach (var vnc in addViewColumns)
                    {
                        int id = fieldGenerator.Next();
                        vnc.Id = id;
                        vnc.Owner = viewId;
                    }
                    await AddRangeAsync(addViewColumns);
                }
                var addViewSources = updateView.Sources.Where(e => e.Id == 0).ToList();
                if (addViewSources.Any())
                {
                    addViewSources.All(e => {
                        e.Id = viewGenerator.Next();
                        e.Owner = viewId;
                        return true;
                    });
                    await AddRangeAsync(addViewSources);
                }
                var addRelations = updateView.Relations.Where(e => e.Id == 0).ToList();
                if (addRelations.Any())
                {
                    addRelations.All(e => {
                        e.Id = viewGenerator.Next();
                        e.Owner = viewId;
                        return true;
                    });
                    await AddRangeAsync(addRelations);
                }
                var originViewColumns = originViewColumnList.Where(e => e.Owner == viewId).Select(e => e.Id).ToList();
                var originViewSources = originViewSourceList.Where(e => e.Owner == viewId).Select(e => e.Id).ToList();
                var originViewRelations = originViewRelationList.Where(e => e.Owner == viewId).Select(e => e.Id).ToList();
                // A column is removed only when it is marked Deleted and owned by this view; one
                // simply left out of the list stays stored, unlike sources and relations, which
                // are removed when absent.
                var removeColumnIds = updateView.Columns.Where(e => e.Id != 0 && e.Owner == viewId && e.RowState == RowState.Deleted).Select(e => e.Id).ToList();
                removeViewColumnList.AddRange(removeColumnIds);
                updateViewColumnList.AddRange(updateView.Columns.Where(e => originViewColumns.Contains(e.Id) && e.RowState != RowState.Deleted));
                // A stored source or relation is removed when no nonzero-id entry owned by this
                // view still carries its id.
                var removeViewSourceIds = originViewSources.Except(updateView.Sources.Where(e => e.Id != 0 && e.Owner == viewId).Select(e => e.Id));
                removeViewSourceList.AddRange(removeViewSourceIds);
                updateViewSourceList.AddRange(updateView.Sources.Where(e => originViewSources.Contains(e.Id)));
                var removeRelationIds = originViewRelations.Except(updateView.Relations.Where(e => e.Id != 0 && e.Owner == viewId).Select(e => e.Id));
                removeViewRelationList.AddRange(removeRelationIds);
                updateViewRelationList.AddRange(updateView.Relations.Where(e => originViewRelations.Contains(e.Id)));
                updateViewList.Add(updateView);
            }
            UpdateRange(updateViewColumnList);
            UpdateRange(updateViewSourceList);
            UpdateRange(updateViewRelationList);
            UpdateRange(updateViewList);
            // Sub-views that are stored but no longer present with a nonzero id are removed
            // together with all their columns, sources and relations; the child rows are queued
            // before the views themselves.
            var removeViews = viewIds.Except(entity.Views.Where(e => e.Id != 0).Select(e => e.Id));
            var removeColumns1 = viewColumns.Where(e => removeViews.Contains(e.Owner)).ToList();
            var removeSources1 = viewSources.Where(e => removeViews.Contains(e.Owner)).ToList();
            var removeRelations1 = viewRelations.Where(e => removeViews.Contains(e.Owner)).ToList();
            removeViewColumnList.AddRange(removeColumns1.Select(e => e.Id));
            removeViewSourceList.AddRange(removeSources1.Select(e => e.Id));
            removeViewRelationList.AddRange(removeRelations1.Select(e => e.Id));
            RemoveRange(removeViewColumnList.Select(e => new ViewFieldEntity { Id = e }));
            RemoveRange(removeViewSourceList.Select(e => new ViewSourceEntity { Id = e }));
            RemoveRange(removeViewRelationList.Select(e => new ViewSourceRelationEntity { Id = e }));
            RemoveRange(removeViews.Select(e => new ViewEntity { Id = e }));
            // The combine row is written whole except for its id and creation user and date, which
            // keep their stored values.
            var item = Update(entity);
            item.Property(e => e.Id).IsModified = false;
            item.Property(e => e.CreateUser).IsModified = false;
            item.Property(e => e.CreateDate).IsModified = false;
            // The data sheet shares the combine's id; its owner is the template, which is copied
            // into TemplateId.
            var dataSheet = await CurrentContext.Set<DataSheetEntity>().Where(e => e.Id == entity.Id).Select(e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Name = e.Name }).FirstOrDefaultAsync();
            if (dataSheet != null)
            {
                entity.TemplateId = dataSheet.Owner;
                // On a rename only the Name column of the sheet and of the template is written; if
                // the localized view word is "View" and the new name is "Sales", the template
                // becomes "View-Sales".
                if (entity.NativeName != dataSheet.Name)
                {
                    dataSheet.Name = entity.NativeName;
                    CurrentContext.Entry(dataSheet).Property(e => e.Name).IsModified = true;
                    var template = new TemplateEntity { Id = dataSheet.Owner, Name = _localizer.GetString(CoreString.View) + "-" + entity.NativeName };
                    CurrentContext.Attach(template).Property(e => e.Name).IsModified = true;
                }
            }
        }
    }
}
