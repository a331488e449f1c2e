/*
 * Persists a new view or combined view, together with a template, a data sheet and child records
 * bound to it. Both methods follow the same path. They draw a template id and a sheet id, build a
 * template and a data sheet tied to those ids, and generate one normalized table name shared by
 * the view and the sheet. They stamp ids, with the view id as owner, onto each child collection
 * and add those children. Then they add the view, template and sheet, and finally a field record
 * for each column. The combined variant also stamps nested views and their own children, and links
 * fills and nested columns to outer columns by name.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

using Zennemex.Renvevio.Sql;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    internal partial class ViewRepository : RepositoryBase, IViewRepository
    {
        /// <summary>
        /// Overwrites entity.Id and every child Id and Owner, so ids already set by the caller are
        /// lost. Columns, Sources and Relations may each be null or empty and are then skipped. The
        /// template name is the localized view label, a dash and the native name, e.g. label "View"
        /// and native name "Orders" give "View-Orders".
        /// </summary>
        public async Task AddViewAsync(ViewEntity entity)
        {
            var templateGenerator = CreateGenerator<TemplateEntity>();
            var sheetGenerator = CreateGenerator<DataSheetEntity>();
            var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            
            // The view id comes from the data sheet sequence because the view and its data sheet
            // share one id. Children owned by entity.Id therefore also point at that sheet.
            var templateId = await templateGenerator.NextAsync();
            entity.Id = await sheetGenerator.NextAsync();
            // Seq is the negated template id, so a template id of 42 gives Seq -42.
            var fakeTemplate = new TemplateEntity
            {
                Id = templateId,
                Owner = -1001,
                Type = (int)TemplateType.DataView,
                Name = _localizer.GetString(CoreString.View) + "-" + entity.NativeName,
                Seq = -templateId,
                State = true,
                MobileState = false,
                CreateUser = entity.CreateUser,
                CreateDate = entity.CreateDate
            };
            var fakeDataSheet = new DataSheetEntity
            {
                Id = entity.Id, //Must keep the same id
                Owner = templateId,
                Name = entity.NativeName,
                Type = (int)DataSheetType.DataView,
                Hide = false,
                Seq = 0,
                State = true,
                CreateUser = entity.CreateUser,
                CreateDate = entity.CreateDate
            };
            // Runs after fakeDataSheet is fully built so the name generator can read its Id and
            // Type. The single result is stored on both the view and the sheet, keeping the view
            // name and the table name identical.
            entity.Name = fakeDataSheet.TableName = nameGenerator.GenerateNormalizedTableName(fakeDataSheet);
            var columns = entity.Columns;
            if (columns?.Any() == true)
            {
                var columnGenerator = CreateGenerator<DataFieldEntity>(columns.Count);
                // All is used only for its side effect. The lambda always returns true, so All
                // never stops early and every element receives a fresh id and the view as owner.
                columns.All(e =>
                {
                    e.Id = columnGenerator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(columns);
            }
            var sources = entity.Sources;
            if (sources != null && sources.Any())
            {
                var generator = CreateGenerator<ViewSourceEntity>(sources.Count);
                sources.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(sources);
            }
            var relations = entity.Relations;
            if (relations != null && relations.Any())
            {
                var generator = CreateGenerator<ViewSourceRelationEntity>(relations.Count);
                relations.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(relations);
            }
            // The view, template and sheet are added only after all their children have been
            // stamped and added.
            await AddAsync(entity);
            Add(fakeTemplate);
            Add(fakeDataSheet);
            if (columns?.Any() == true)
            {
                //类型转换
                TransformFieldTypeFromSchema(entity, entity.DataTable);
                // TransformFieldTypeFromSchema runs first, so this projection reads e.Type after
                // the transform. Each DataFieldEntity reuses its column's Id, so a column given id
                // 7 yields field 7, with a column name generated from the DataView type and 7.
                await AddRangeAsync(columns.Select(e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = entity.Id,
                    Column = nameGenerator.GenerateNormalizedColumnName((int)DataSheetType.DataView, e.Id),
                    Name = e.Name,
                    BaseType = e.Type,
                    Seq = e.Seq
                }));
            }
        }

        /// <summary>
        /// Same flow as AddViewAsync, with the template named from the combined view label. It adds
        /// fills linked to columns by name, and nested views that get their own ids and children.
        /// </summary>
        public async Task AddCombineViewAsync(ViewCombineEntity entity)
        {
            var templateGenerator = CreateGenerator<TemplateEntity>();
            var sheetGenerator = CreateGenerator<DataSheetEntity>();
            var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            
            var templateId = await templateGenerator.NextAsync();
            entity.Id = await sheetGenerator.NextAsync();
            // Mirrors the template and sheet built in AddViewAsync; only the template name
            // differs.
            var fakeTemplate = new TemplateEntity
            {
                Id = templateId,
                Owner = -1001,
                Type = (int)TemplateType.DataView,
                Name = _localizer.GetString(CoreString.CombineView) + "-" + entity.NativeName,
                Seq = -templateId,
                State = true,
                MobileState = false,
                CreateUser = entity.CreateUser,
                CreateDate = entity.CreateDate
            };
            var fakeDataSheet = new DataSheetEntity
            {
                Id = entity.Id, //Must keep the same id
                Owner = templateId,
                Name = entity.NativeName,
                Type = (int)DataSheetType.DataView,
                Hide = false,
                Seq = 0,
                State = true,
                CreateUser = entity.CreateUser,
                CreateDate = entity.CreateDate
            };
            entity.Name = fakeDataSheet.TableName = nameGenerator.GenerateNormalizedTableName(fakeDataSheet);
            var columns = entity.Columns;
            if (columns?.Any() == true)
            {
                var columnGenerator = CreateGenerator<DataFieldEntity>(columns.Count);
                columns.All(e =>
                {
                    e.Id = columnGenerator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(columns);
            }
            var sources = entity.Sources;
            if (sources != null && sources.Any())
            {
                var generator = CreateGenerator<ViewCombineSourceEntity>(sources.Count);
                sources.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(sources);
            }
            var fills = entity.Fills;
            if (fills != null && fills.Any())
            {
                var generator = CreateGenerator<ViewCombineFieldEntity>(fills.Count);
                fills.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    // Links the fill to the first outer column with the same Name. When columns is
                    // null or no name matches, FieldId becomes 0.
                    e.FieldId = columns?.Where(f => f.Name == e.Name).Select(s => s.Id).FirstOrDefault() ?? 0;
                    return true;
                }); //联合查询下注册字段
                await AddRangeAsync(fills);
            }
            var views = entity.Views;
            if (views?.Any() == true)
            {
                // Nested views draw ids from the data sheet sequence and are owned by the combined
                // view. Their columns, sources and relations below use view.Id, not entity.Id, as
                // owner.
                var generator = CreateGenerator<DataSheetEntity>(views.Count);
                views.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    // Every nested view is given Type 1 regardless of what the caller set.
                    e.Type = 1;
                    return true;
                });
                foreach (var view in views)
                {
                    // Unlike the outer collections, each nested view's Columns, Sources and
                    // Relations are read without a null check, so all three must be non-null.
                    if (view.Columns.Any())
                    {
                        var valueGenerator = CreateGenerator<DataFieldEntity>(view.Columns.Count);
                        view.Columns.All(e =>
                        {
                            e.Id = valueGenerator.Next();
                            e.Owner = view.Id;
                            // Same name match as for fills: a nested column points at the outer
                            // column of equal Name, or at 0 when columns is null or none matches.
                            e.FieldId = columns?.Where(f => f.Name == e.Name).Select(s => s.Id).FirstOrDefault() ?? 0;
                            return true;
                        }); //联合查询下注册字段
                        await AddRangeAsync(view.Columns);
                    }
                    if (view.Sources.Any())
                    {
                        var valueGenerator = CreateGenerator<ViewSourceEntity>(view.Sources.Count);
                        view.Sources.All(e =>
                        {
                            e.Id = valueGenerator.Next();
                            e.Owner = view.Id;
                            return true;
                        });
                        await AddRangeAsync(view.Sources);
                    }
                    if (view.Relations.Any())
                    {
                        var valueGenerator = CreateGenerator<ViewSourceRelationEntity>(view.Relations.Count);
                        view.Relations.All(e =>
                        {
                            e.Id = valueGenerator.Next();
                            e.Owner = view.Id;
                            return true;
                        });
                        await AddRangeAsync(view.Relations);
                    }
                }
                // The nested views themselves are added only after all of their children.
                await AddRangeAsync(views);
            }
            await AddAsync(entity);
            Add(fakeTemplate);
            Add(fakeDataSheet);
            if (columns?.Any() == true)
            {
                //类型转换
                TransformFieldTypeFromSchema(entity, entity.DataTable);
                // As in AddViewAsync, field records are built after the type transform and reuse
                // each outer column's id, with the view as owner.
                await AddRangeAsync(columns.Select(e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = entity.Id,
                    Column = nameGenerator.GenerateNormalizedColumnName((int)DataSheetType.DataView, e.Id),
                    Name = e.Name,
                    BaseType = e.Type,
                    Seq = e.Seq
                }));
            }
        }
    }
}
