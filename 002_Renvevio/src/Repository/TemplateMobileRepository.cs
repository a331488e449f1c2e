/*
 * Saves a template's mobile settings. It flags the mobile columns of the template and of its
 * modified data fields as changed. It then reconciles the stored history style and report styles,
 * with their layouts and layout fields, against the incoming graph. Stored rows are loaded without
 * tracking and matched by id: a zero (or non-positive) id means new, a stored id means update, and
 * a stored id missing from the input is deleted through an id-only stub entity. AddDataSpecToField
 * separately fills a field list's spec items and names from each field's spec type and parsed spec
 * ids.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    public partial class TemplateMobileRepository : RepositoryBase, ITemplateMobileRepository
    {
        public TemplateMobileRepository(ILogger<TemplateMobileRepository> logger, IDbContextProvider provider) : base(logger, provider)
        {
        }

        /// <summary>
        /// Reconciles one template's mobile configuration: template columns, modified field flags,
        /// the single history style and all report styles. New ids for each block come from one
        /// generator sized by a precount of the ids it will draw.
        /// </summary>
        public async Task UpdateTemplateMobileAsync(TemplateMobileEntity entity)
        {
            // The template entry gets exactly these seven mobile columns flagged as modified. The
            // entity's other columns are not flagged here.
            var template = (TemplateEntity)entity;
            CurrentContext.Entry(template)
                .Property(e => e.MobileState).IsModified = true;
            CurrentContext.Entry(template)
                .Property(e => e.MobileIconId).IsModified = true;
            CurrentContext.Entry(template)
                .Property(e => e.Compressable).IsModified = true;
            CurrentContext.Entry(template)
                .Property(e => e.MobileDisplayMode).IsModified = true;
            CurrentContext.Entry(template)
                .Property(e => e.MobileEntryMode).IsModified = true;
            CurrentContext.Entry(template)
                .Property(e => e.MobileSubtitle).IsModified = true;
            CurrentContext.Entry(template)
                .Property(e => e.MobileOpenMode).IsModified = true;

            // Reads the template's sheets with their fields in a narrowed projection. Only each
            // sheet's Id and Type are used below: for the style lookups and to find the master
            // sheet.
            var dataSheets = await GetTemplateSheetAndFields(
                e => e.Owner == entity.Id,
                e => new DataSheetEntity()
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name,
                },
                e => new DataFieldEntity()
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name,
                    ExcelFormula = e.ExcelFormula,
                    RawExcelFormula = e.RawExcelFormula,
                });

            // Null or empty child collections are skipped, so a template without tables still
            // reaches the style reconciliation.
            if (entity.Children != null && entity.Children.Count > 0)
            {
                foreach (var table in entity.Children)
                {
                    if (table.Children != null && table.Children.Count > 0)
                    {
                        // Only fields whose RowState is Modified get flags. Fields in any other
                        // state are left as they are.
                        foreach (var field in table.Children.Where(e => e.RowState == RowState.Modified))
                        {
                            var entry = CurrentContext.Entry(field);
                            // The phone visibility flags are written only when a display mode is
                            // set. The two formula columns are written for every modified field.
                            if (template.MobileDisplayMode != (int)MobileDisplayModeType.None)
                            {
                                entry.Property(e => e.PhonePageHide).IsModified = true;
                                entry.Property(e => e.PhonePreviewHide).IsModified = true;
                            }

                            entry.Property(e => e.ExcelFormula).IsModified = true;
                            entry.Property(e => e.RawExcelFormula).IsModified = true;
                        }
                    }
                }
            }

            var tableIds = dataSheets.Select(e => e.Id).ToList();
            // Styles are read with AsNoTracking. The incoming entities and id-only stubs that
            // share these keys can then be attached by Update or Remove without clashing with a
            // tracked copy.
            var styles = await CurrentContext.Set<TemplateMobileStyleEntity>()
                .AsNoTracking()
                .Where(e => tableIds.Contains(e.Owner))
                .ToListAsync();

            // Layouts are matched by their TableId, not by owning style. This pulls in layouts of
            // every style type, and they are split by Owner below.
            var layouts = await CurrentContext.Set<TemplateMobileLayoutEntity>()
                .AsNoTracking()
                .Where(e => tableIds.Contains(e.TableId))
                .ToListAsync();

            var layoutIds = layouts.Select(e => e.Id).ToList();
            // Loads the fields of all those layouts in one query, so later filtering happens in
            // memory.
            var fields = await CurrentContext.Set<TemplateMobileFieldEntity>()
                .AsNoTracking()
                .Where(e => layoutIds.Contains(e.Owner))
                .ToListAsync();

            // Only the first History style counts. When none exists, historyId is null, no layout
            // Owner equals it, and the history layout and field lists are empty.
            var history = styles.FirstOrDefault(e => e.Type == (int)MobileStyleType.History);
            var historyId = history?.Id;
            var historyLayouts = layouts.Where(e => e.Owner == historyId).ToList();
            var historyLayoutIds = historyLayouts.Select(e => e.Id).ToList();
            var historyLayoutFields = fields.Where(e => historyLayoutIds.Contains(e.Owner)).ToList();
            // When History is supplied, master.Id is read directly. A master sheet must therefore
            // exist in that case.
            var master = dataSheets.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
            if (entity.History != null)
            {
                entity.History.Owner = master.Id;
                // Layouts with Id 0 are added and layouts whose id is stored under the history
                // style are updated. A nonzero id that is not stored falls into neither list.
                var addHistoryLayouts = entity.History.Layouts.Where(e => e.Id == 0).ToList();
                var updateHistoryLayouts = entity.History.Layouts.Where(e => historyLayoutIds.Contains(e.Id)).ToList();
                // Precounts the ids this block will draw. Example: two new layouts with 3 and 1
                // fields give 2 + 4 = 6. One updated layout with two fields of Id <= 0 adds 2,
                // making 8. A new style adds 1, making 9.
                var count = addHistoryLayouts.Aggregate(addHistoryLayouts.Count, (n, e) => n + e.Fields.Count);
                count = updateHistoryLayouts.Aggregate(count, (n, c) => n + c.Fields.Count(e => e.Id <= 0));
                if (entity.History.Id == 0)
                {
                    count++;
                }

                // The generator is created with the precount. The style takes the first id through
                // NextAsync, and layouts and fields take theirs through Next.
                var generator = CreateGenerator<TemplateMobileStyleEntity>(count);
                if (entity.History.Id == 0)
                {
                    entity.History.Id = await generator.NextAsync();
                    entity.History.Type = (int)MobileStyleType.History;
                    entity.History.TableType = (int)DataSheetType.Master;
                    Add(entity.History);
                }
                else
                {
                    Update(entity.History);
                }

                if (addHistoryLayouts.Any())
                {
                    // All is used only for its side effect; the lambda returns true so every
                    // element is visited. Layout ids are set before the fields loop, because each
                    // field's Owner is its layout's new id.
                    addHistoryLayouts.All(e =>
                    {
                        e.Id = generator.Next();
                        e.Owner = entity.History.Id;
                        e.TableId = master.Id;
                        return true;
                    });
                    await AddRangeAsync(addHistoryLayouts);
                    foreach (var layout in addHistoryLayouts)
                    {
                        var layoutId = layout.Id;

                        if (layout.Fields.Any())
                        {
                            layout.Fields.All(e =>
                            {
                                e.Id = generator.Next();
                                e.Owner = layoutId;
                                return true;
                            });
                            await AddRangeAsync(layout.Fields);
                        }
                    }
                }

                // For each kept layout: new fields get ids and are added, stored fields are
                // updated, and fields of that layout missing from the input are deleted.
                foreach (var updateHistoryLayout in updateHistoryLayouts)
                {
                    updateHistoryLayout.Owner = entity.History.Id;
                    // Stored layout ids whose Owner equals the current history id. When the
                    // history style was just created, its new id matches no stored layout, and
                    // this list is empty.
                    var originLayouts = historyLayouts.Where(e => e.Owner == entity.History.Id).Select(e => e.Id).ToList();
                    var addHistoryLayoutFields = updateHistoryLayout.Fields.Where(e => e.Id <= 0).ToList();
                    // Only incoming fields whose Owner is one of those stored layout ids are
                    // updated. New fields already own the current layout through the assignment
                    // above.
                    var updateHistoryLayoutFields = updateHistoryLayout.Fields.Where(e => originLayouts.Contains(e.Owner)).ToList();

                    if (addHistoryLayoutFields.Any())
                    {
                        foreach (var field in addHistoryLayoutFields)
                        {
                            field.Id = generator.Next();
                            field.Owner = updateHistoryLayout.Id;
                            await AddAsync(field);
                        }
                    }

                    if (updateHistoryLayoutFields.Any())
                    {
                        UpdateRange(updateHistoryLayoutFields);
                    }

                    // Example: stored fields 7, 8 and 9 under this layout, with incoming nonzero
                    // ids 7 and 9, delete 8. New fields now have ids, but those ids are not among
                    // the stored ones, so they are never removed here.
                    var removeUpdateFields = historyLayoutFields.Where(e => e.Owner == updateHistoryLayout.Id).Select(e => e.Id).Except(
                        updateHistoryLayout.Fields.Where(e => e.Id != 0).Select(e => e.Id)).ToList();

                    RemoveRange(historyLayoutFields.Where(e => removeUpdateFields.Contains(e.Id)).Select(e => new TemplateMobileFieldEntity()
                    {
                        Id = e.Id,
                    }));
                }

                // Layouts are updated after their fields are queued, keeping the Owner set in the
                // loop.
                UpdateRange(updateHistoryLayouts);

                // Stored history layouts whose ids are absent from the incoming nonzero ids are
                // deleted. Their fields are queued first, then the layouts themselves.
                var removeHistoryLayouts = historyLayoutIds.Except(entity.History.Layouts.Where(e => e.Id != 0).Select(e => e.Id)).ToList();
                var removeFields = historyLayoutFields.Where(e => removeHistoryLayouts.Contains(e.Owner)).Select(e => e.Id).ToList();
                RemoveRange(removeFields.Select(e => new TemplateMobileFieldEntity()
                {
                    Id = e,
                }));

                RemoveRange(removeHistoryLayouts.Select(e => new TemplateMobileLayoutEntity()
                {
                    Id = e,
                }));

                // When the stored history style's id differs from the incoming one, the stored row
                // is removed. This happens, for example, after a new history style was created in
                // its place.
                if (history != null)
                {
                    if (historyId != entity.History.Id)
                    {
                        Remove(history);
                    }
                }
            }
            else
            {
                // Without an incoming History, every stored History-type style is deleted, not
                // just the first. Their layouts and those layouts' fields go with them.
                var removeStyle = styles.Where(e => e.Type == (int)MobileStyleType.History).Select(e => e.Id).ToList();
                var removeLayout = layouts.Where(e => removeStyle.Contains(e.Owner)).Select(e => e.Id).ToList();
                RemoveRange(removeStyle.Select(e => new TemplateMobileStyleEntity()
                {
                    Id = e,
                }));

                RemoveRange(removeLayout.Select(e => new TemplateMobileLayoutEntity()
                {
                    Id = e,
                }));

                RemoveRange(fields.Where(e => removeLayout.Contains(e.Owner)).Select(e => new TemplateMobileFieldEntity()
                {
                    Id = e.Id,
                }));
            }

            // Report styles may be many. Each is reconciled by id, the same way as the history
            // block.
            var reports = styles.Where(e => e.Type == (int)MobileStyleType.Report).ToList();
            var reportIds = reports.Select(e => e.Id).ToList();
            var reportLayouts = layouts.Where(e => reportIds.Contains(e.Owner)).ToList();
            var reportLayoutIds = reportLayouts.Select(e => e.Id).ToList();
            var reportLayoutFields = fields.Where(e => reportLayoutIds.Contains(e.Owner)).ToList();

            // New reports have Id 0. Updated reports must carry a stored report id, so other
            // nonzero ids are neither added nor updated.
            var addReports = entity.Reports.Where(e => e.Id == 0).ToList();
            var updateReports = entity.Reports.Where(e => reportIds.Contains(e.Id)).ToList();

            // Example: one new report with two layouts holding 3 and 0 fields gives 1 + 2 + (2 + 3
            // + 0) = 8. The seed of the inner Aggregate counts layouts whose Fields is not null.
            var reportCnt = addReports.Aggregate(addReports.Count, (n, c) =>
                n + c.Layouts.Count + c.Layouts.Select(s => s.Fields).Aggregate(c.Layouts.Count(s => s.Fields != null), (m, f) => m + f.Count));

            // For updated reports, the count adds layouts with Id <= 0 and fields with Id <= 0
            // across all layouts. It also adds the same not-null-Fields seed per report.
            reportCnt = updateReports.Aggregate(reportCnt, (n, c) =>
                n + c.Layouts.Count(e => e.Id <= 0) + c.Layouts.Select(s => s.Fields).Aggregate(c.Layouts.Count(s => s.Fields != null), (m, f) => m + f.Count(e => e.Id <= 0)));

            // A single sequence supplies ids for new report styles, their layouts and their
            // fields.
            var reportSeq = CreateGenerator<TemplateMobileStyleEntity>(reportCnt);
            if (addReports.Any())
            {
                addReports.All(e =>
                {
                    e.Id = reportSeq.Next();
                    e.Type = (int)MobileStyleType.Report;
                    return true;
                });

                // Reports are added before their layouts, and each layout's fields are added
                // before the layout itself.
                await AddRangeAsync(addReports);

                foreach (var report in addReports)
                {
                    var reportId = report.Id;
                    if (report.Layouts.Any())
                    {
                        // Every layout of a new report gets an id first, so its fields can take
                        // that id as Owner.
                        report.Layouts.All(e =>
                        {
                            e.Id = reportSeq.Next();
                            e.Owner = reportId;
                            return true;
                        });

                        foreach (var layout in report.Layouts)
                        {
                            var addLayout = layout;
                            var layoutId = addLayout.Id;
                            if (addLayout.Fields.Any())
                            {
                                addLayout.Fields.All(e =>
                                {
                                    e.Id = reportSeq.Next();
                                    e.Owner = layoutId;
                                    return true;
                                });

                                await AddRangeAsync(addLayout.Fields);
                            }

                            addLayout.Id = layoutId;
                            addLayout.Owner = reportId;
                            await AddAsync(addLayout);
                        }
                    }
                }
            }

            // These lists collect work from every updated report. Updates and removals then run
            // once after the loop, children before parents.
            var removeFieldList = new List<int>();
            var removeLayoutList = new List<int>();

            var updateFieldList = new List<TemplateMobileFieldEntity>();
            var updateLayoutList = new List<TemplateMobileLayoutEntity>();
            foreach (var report in updateReports)
            {
                var originLayouts = reportLayouts.Where(e => e.Owner == report.Id).Select(e => e.Id).ToList();
                // Here layouts with Id <= 0 count as new. Each new layout draws its id before its
                // fields, so the fields can point to it.
                var addLayouts = report.Layouts.Where(e => e.Id <= 0).ToList();
                var updateHistoryLayouts = report.Layouts.Where(e => originLayouts.Contains(e.Id)).ToList();

                if (addLayouts.Any())
                {
                    foreach (var layout in addLayouts)
                    {
                        var addLayout = layout;
                        var layoutId = reportSeq.Next();
                        if (addLayout.Fields.Any())
                        {
                            addLayout.Fields.All(e =>
                            {
                                e.Id = reportSeq.Next();
                                e.Owner = layoutId;
                                return true;
                            });

                            await AddRangeAsync(addLayout.Fields);
                        }

                        addLayout.Id = layoutId;
                        addLayout.Owner = report.Id;
                        await AddAsync(addLayout);
                    }
                }

                var updateLayoutIds = updateHistoryLayouts.Select(e => e.Id).ToList();
                // Stored fields belonging to this report's kept layouts.
                var updateFields = reportLayoutFields.Where(e => updateLayoutIds.Contains(e.Owner)).ToList();

                foreach (var layout in updateHistoryLayouts)
                {
                    var addLayout = layout;
                    addLayout.Owner = report.Id;
                    var layoutId = addLayout.Id;
                    // Fields with Id <= 0 inside a kept layout are new. They are numbered and
                    // added before the removal check.
                    var all = addLayout.Fields.Where(e => e.Id <= 0).ToList();
                    if (all.Any())
                    {
                        all.All(e =>
                        {
                            e.Id = reportSeq.Next();
                            e.Owner = layoutId;
                            return true;
                        });

                        await AddRangeAsync(all);
                    }

                    // A stored field survives only if an incoming field has its id and Owner
                    // equals this layout. A stored field moved to another layout in the input is
                    // therefore queued for removal here.
                    var originFields = updateFields.Where(e => e.Owner == layoutId).Select(e => e.Id).ToList();
                    var removeFields = originFields.Except(addLayout.Fields.Where(e => e.Id != 0 && e.Owner == layoutId).Select(e => e.Id)).ToList();

                    removeFieldList.AddRange(removeFields);

                    // Only incoming fields whose id is stored under this layout are updated.
                    updateFieldList.AddRange(addLayout.Fields.Where(e => originFields.Contains(e.Id)));
                    updateLayoutList.Add(addLayout);
                }

                // Stored layouts of the report missing from the input are deleted, and their
                // fields are queued with them.
                var removeUpdateLayouts = originLayouts.Except(report.Layouts.Where(e => e.Id != 0).Select(e => e.Id)).ToList();
                var removeUpdateFields = reportLayoutFields.Where(e => removeUpdateLayouts.Contains(e.Owner)).ToList();

                removeFieldList.AddRange(removeUpdateFields.Select(e => e.Id));

                removeLayoutList.AddRange(removeUpdateLayouts);
            }

            // Queued updates run fields first, then layouts, then the updated report styles.
            UpdateRange(updateFieldList);
            UpdateRange(updateLayoutList);
            UpdateRange(updateReports);

            // Stored reports absent from the incoming nonzero ids are deleted, together with their
            // layouts and those layouts' fields.
            var removeReports = reportIds.Except(entity.Reports.Where(e => e.Id != 0).Select(e => e.Id)).ToList();
            var removeLayouts = reportLayouts.Where(e => removeReports.Contains(e.Owner)).Select(e => e.Id).ToList();
            var removeReportLayoutFields = reportLayoutFields.Where(e => removeLayouts.Contains(e.Owner)).ToList();
            removeFieldList.AddRange(removeReportLayoutFields.Select(e => e.Id));
            removeLayoutList.AddRange(removeLayouts);

            // Each removal uses a new instance holding only Id. Fields go first, then layouts,
            // then styles.
            RemoveRange(removeFieldList.Select(e => new TemplateMobileFieldEntity()
            {
                Id = e,
            }));

            RemoveRange(removeLayoutList.Select(e => new TemplateMobileLayoutEntity()
            {
                Id = e,
            }));

            RemoveRange(removeReports.Select(e => new TemplateMobileStyleEntity()
            {
                Id = e,
            }));
        }

        /// <summary>
        /// Fills SpecItems and SpecName for fields that have a SpecType and a non-blank SpecId.
        /// When withName is true, one query over the summaries supplies the names.
        /// </summary>
        private async Task AddDataSpecToField(IList<TemplateMobileFieldEntity> list, bool withName)
        {
            // Keyed by field Id: ToDictionary throws on duplicate keys, so field ids in the list
            // must be distinct.
            var fieldSpecDictionary = list.Where(e => e.SpecType.HasValue && !string.IsNullOrWhiteSpace(e.SpecId))
                .ToDictionary(e => e.Id, e => (e.SpecType, e.SpecId.SplitAndParseNumber()));

            // Fields whose parsed id list is empty are dropped here. If no group remains, the
            // method returns without changing any field.
            var grouping = fieldSpecDictionary.Values.Where(e => e.Item2.Any())
                .GroupBy(e => e.SpecType.Value);

            if (!grouping.Any())
            {
                return;
            }

            List<DataSpecSummaryEntity> allSpecs = null;
            if (withName)
            {
                var specQuery = EntityQuery<DataSpecSummaryEntity>(false);

                System.Linq.Expressions.Expression<Func<DataSpecSummaryEntity, bool>> predicate = null;
                // Builds one condition per spec type and ORs them together, so all groups are
                // fetched in a single query.
                foreach (var group in grouping)
                {
                    System.Linq.Expressions.Expression<Func<DataSpecSummaryEntity, bool>> where = null;

                    var specIds = group.SelectMany(e => e.Item2).Distinct().ToList();

                    // A single id becomes an equality test. For several ids, min/max bounds are
                    // added alongside the Contains test.
                    if (specIds.Count == 1)
                    {
                        var specId = specIds.First();
                        where = e => e.Type == group.Key && e.SpecId == specId;
                    }
                    else
                    {
                        var minId = specIds.Min();
                        var maxId = specIds.Max();

                        where = e => e.Type == group.Key && e.SpecId >= minId && e.SpecId <= maxId && specIds.Contains(e.SpecId);
                    }

                    if (predicate != null)
                    {
                        // Invoke applies the new condition to the accumulated predicate's
                        // parameter. OrElse joins it to the existing body, so the result still
                        // takes one parameter. Example: types 1 and 3 give condition(1) ||
                        // invoke(condition(3)).
                        var invokedExpr = System.Linq.Expressions.Expression.Invoke(where, predicate.Parameters);
                        predicate = System.Linq.Expressions.Expression.Lambda<Func<DataSpecSummaryEntity, bool>>(
                            System.Linq.Expressions.Expression.OrElse(predicate.Body, invokedExpr), predicate.Parameters);
                    }
                    else
                    {
                        predicate = where;
                    }
                }

                if (predicate != null)
                {
                    specQuery = specQuery.Where(predicate);
                }

                allSpecs = await specQuery.ToListAsync();
            }

            // By default every name is null. The lookup below replaces it only when names were
            // requested and at least one summary was found. It then returns an empty string for
            // ids with no match.
            Func<int, int, string> nameFinder = (type, id) => null;

            if (withName && allSpecs?.Any() == true)
            {
                nameFinder = (type, id) =>
                {
                    return allSpecs.FirstOrDefault(e => e.Type == type && e.SpecId == id)?.Name ?? string.Empty;
                };
            }

            foreach (var field in list.Where(e => e.SpecType.HasValue && fieldSpecDictionary.ContainsKey(e.Id)))
            {
                if (field.SpecType.HasValue && fieldSpecDictionary.TryGetValue(field.Id, out var specInfo) && specInfo.Item2.Any())
                {
                    var specType = field.SpecType.Value;
                    var data = specInfo.Item2.Select(e => new IdNameUnitEntity()
                    {
                        Id = e,
                        Name = nameFinder(specType, e),
                    });

                    // Only TableList keeps every parsed id. Other types keep the first id, so [4,
                    // 5, 6] yields a single item with Id 4.
                    if (specType != (int)DataSpecification.TableList)
                    {
                        data = data.Take(1);
                    }

                    field.SpecItems = data.ToList();
                    // nameFinder is always assigned above, so SpecName is always rebuilt.
                    // String.Join treats null names as empty, so three unnamed items give ",,".
                    if (nameFinder != null)
                    {
                        field.SpecName = string.Join(',', field.SpecItems.Select(e => e.Name));
                    }
                }
            }
        }
    }
}
