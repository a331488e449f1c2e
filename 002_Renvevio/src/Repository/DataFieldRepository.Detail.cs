/*
 * Loads one template field spec by id and fills in extra detail according to its spec type. The
 * switch on SpecType loads source table ids, the ordered list or tree field names, and, for table
 * lists, the fail text. The semicolon-separated SpecIdMapping string of "spec_field" pairs is then
 * parsed into Mapping entries, named from the fields the switch loaded, so the switch must run
 * first. Finally the raw SpecIdMapping string is blanked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    public partial class DataFieldRepository : RepositoryBase, IDataFieldRepository
    {
        /// <summary>
        /// Returns null when no row has this id. When SpecId is 0 or less, the projected row comes
        /// back without Sources, Mapping or FailText.
        /// </summary>
        public async Task<TemplateFieldSpecEntity> GetDetailAsync(int id)
        {
            // Only the listed columns are read into a new instance. Sources, FailText and Mapping
            // are not read here and are filled further down.
            var entity = await EntityQuery<TemplateFieldSpecEntity>()
                .Where(e => e.Id == id)
                .Select(e => new TemplateFieldSpecEntity()
                {
                    Id = e.Id,
                    TemplateId = e.TemplateId,
                    TableId = e.TableId,
                    SpecId = e.SpecId,
                    SpecType = e.SpecType,
                    SpecFilter = e.SpecFilter,
                    SpecRawFilter = e.SpecRawFilter,
                    SpecIdMapping = e.SpecIdMapping,
                    SpecDisplay = e.SpecDisplay,
                    Single = e.Single,
                    Cache = e.Cache,
                    FailTextId = e.FailTextId,
                    SpecAstFilter = e.SpecAstFilter,
                    ReferenceFields = e.ReferenceFields,
                    UniqueFields = e.UniqueFields,
                    ExeCondition = e.ExeCondition,
                    ExeAst = e.ExeAst,
                })
                .FirstOrDefaultAsync();

            if (entity != null && entity.SpecId > 0)
            {
                // These stay null unless the Tree or TableList case fills them. The mapping loops
                // use ?. on them, so SpecName is then null.
                List<DataSpecListFieldEntity> listFields = null;
                List<DataSpecTreeFieldEntity> treeFields = null;

                // SpecType values with no case here, such as PrepayHandling, load nothing in this
                // switch and go straight to mapping parsing.
                switch ((DataSpecification)entity.SpecType)
                {
                    case DataSpecification.DropDown:
                        var comboEntity = await CurrentContext.Set<DataSpecComboEntity>()
                            .Where(e => e.Id == entity.SpecId)
                            .Select(e => new DataSpecComboEntity()
                            {
                                Id = e.Id,
                                SourceType = e.SourceType,
                                TableId = e.TableId,
                            })
                            .FirstOrDefaultAsync();

                        // Sources is set only when the combo reads from a data table; a null
                        // TableId becomes 0 through GetValueOrDefault.
                        if (comboEntity.SourceType == (int)DataSourceType.DataTable)
                        {
                            entity.Sources = new List<int>() {comboEntity.TableId.GetValueOrDefault()};
                        }

                        break;
                    case DataSpecification.Tree:
                        var treeEntity = entity;
                        // treeEntity refers to the same object as entity, so Sources lands on the
                        // returned instance. It holds every tree source row's TableId.
                        treeEntity.Sources = await CurrentContext.Set<DataSpecTreeSourceEntity>()
                            .Where(e => e.Owner == entity.SpecId)
                            .Select(e => e.TableId)
                            .ToListAsync();

                        // Only Id and Name are read, ordered by Seq. They are used later to name
                        // mapping entries by SpecId.
                        treeFields = await CurrentContext.Set<DataSpecTreeFieldEntity>()
                            .AsNoTracking()
                            .Where(e => e.Owner == entity.SpecId)
                            .OrderBy(e => e.Seq)
                            .Select(e => new DataSpecTreeFieldEntity()
                                {Id = e.Id, Name = e.Name})
                            .ToListAsync();

                        break;
                    case DataSpecification.TableList:
                        var listEntity = entity;
                        listEntity.Sources = await CurrentContext.Set<DataSpecListSourceEntity>()
                            .Where(e => e.Owner == entity.SpecId)
                            .Select(e => e.TableId)
                            .ToListAsync();

                        listFields = await CurrentContext.Set<DataSpecListFieldEntity>()
                            .AsNoTracking()
                            .Where(e => e.Owner == entity.SpecId)
                            .OrderBy(e => e.Seq)
                            .Select(e => new DataSpecListFieldEntity()
                                {Id = e.Id, Name = e.Name})
                            .ToListAsync();

                        // With FailTextId set, the text is looked up by that id. Otherwise it is
                        // looked up through a subquery on this field's own row.
                        var failTextQuery = EntityQuery<NameValuePair_zhcn>();
                        if (entity.FailTextId.HasValue)
                        {
                            failTextQuery = failTextQuery.Where(e => e.Id == entity.FailTextId);
                        }
                        else
                        {
                            // limit stays an IQueryable, so it runs as a subquery inside the
                            // single query awaited below rather than as a separate round trip.
                            var limit = EntityQuery<TemplateFieldSpecEntity>()
                                .Where(e => e.Id == entity.Id && e.SpecType == entity.SpecType)
                                .Select(e => e.FailTextId);
                            failTextQuery = failTextQuery.Where(e => limit.Contains(e.Id));
                        }

                        var item = await failTextQuery.FirstOrDefaultAsync();
                        // When no text row matches, both FailTextId and FailText become null, so
                        // an id that points to no row is cleared on the result.
                        entity.FailTextId = item?.Id;
                        entity.FailText = item?.Value;

                        break;
                    case DataSpecification.Switch:
                        var checkEntity = await CurrentContext.Set<DataSpecCheckEntity>()
                            .Where(e => e.Id == entity.SpecId)
                            .Select(e => new DataSpecCheckEntity()
                            {
                                Id = e.Id,
                                SourceType = e.SourceType,
                                TableId = e.TableId,
                            })
                            .FirstOrDefaultAsync();

                        // Same rule as the DropDown case: Sources is set only for a data-table
                        // source, with a null TableId giving 0.
                        if (checkEntity.SourceType == (int)DataSourceType.DataTable)
                        {
                            entity.Sources = new List<int>() {checkEntity.TableId.GetValueOrDefault()};
                        }

                        break;
                }

                // Unique fields
                var uniqueIntList = entity.UniqueFields.SplitAndParseNumber();

                // Mapping Fields
                var mapping = new List<DataFieldSpecEntity>();
                // Empty segments are dropped and a null string yields no pairs. For example,
                // "3_12;;5_7;" gives "3_12" and "5_7".
                var specIdMapping = entity.SpecIdMapping?.Split(';', StringSplitOptions.RemoveEmptyEntries) ??
                                    Enumerable.Empty<string>();
                if (entity.SpecType == (int)DataSpecification.TableList)
                {
                    foreach (var spec in specIdMapping)
                    {
                        if (string.IsNullOrEmpty(spec)) continue;
                        // "3_12" gives SpecId 3 and FieldId 12. A pair without a second part, such
                        // as "3", is skipped. int.Parse throws FormatException on non-numeric
                        // parts.
                        var arr = spec.Split('_', StringSplitOptions.RemoveEmptyEntries);
                        if (arr.Length < 2) continue;
                        var fieldSpec = new DataFieldSpecEntity()
                        {
                            SpecId = int.Parse(arr[0]),
                            FieldId = int.Parse(arr[1]),
                        };

                        // Skip combo type.
                        if (fieldSpec.SpecId != (int)DataSpecToTableType.Combo)
                        {
                            // Name of the list field whose Id equals SpecId, or null when none
                            // matches.
                            fieldSpec.SpecName =
                                listFields?.Where(e => e.Id == fieldSpec.SpecId).Select(e => e.Name).FirstOrDefault();
                            // Unique is true when FieldId is among the numbers parsed from
                            // UniqueFields. For example, if that list holds 12, the pair "3_12" is
                            // marked unique.
                            fieldSpec.Unique = uniqueIntList.Contains(fieldSpec.FieldId);
                            fieldSpec.FieldName = string.Empty;
                            mapping.Add(fieldSpec);
                        }
                    }
                }
                else if (entity.SpecType == (int)DataSpecification.Tree)
                {
                    foreach (var spec in specIdMapping)
                    {
                        if (string.IsNullOrEmpty(spec)) continue;
                        var arr = spec.Split('_', StringSplitOptions.RemoveEmptyEntries);
                        if (arr.Length < 2) continue;
                        var fieldSpec = new DataFieldSpecEntity()
                        {
                            SpecId = int.Parse(arr[0]),
                            FieldId = int.Parse(arr[1]),
                        };

                        // Skip combo type.
                        if (fieldSpec.SpecId != (int)DataSpecToTableType.Combo)
                        {
                            // Tree entries are named from treeFields, and Unique is left at its
                            // default for them.
                            fieldSpec.SpecName =
                                treeFields?.Where(e => e.Id == fieldSpec.SpecId).Select(e => e.Name).FirstOrDefault();
                            fieldSpec.FieldName = string.Empty;
                            mapping.Add(fieldSpec);
                        }
                    }
                }
                else if (entity.SpecType == (int)DataSpecification.PrepayHandling)
                {
                    foreach (var spec in specIdMapping)
                    {
                        if (string.IsNullOrEmpty(spec)) continue;
                        var arr = spec.Split('_', StringSplitOptions.RemoveEmptyEntries);
                        if (arr.Length < 2) continue;
                        var fieldSpec = new DataFieldSpecEntity()
                        {
                            SpecId = int.Parse(arr[0]),
                            FieldId = int.Parse(arr[1]),
                        };

                        // Only pairs with SpecId 1 or 2 are kept for this spec type, with empty
                        // names.
                        if (fieldSpec.SpecId == 1 || fieldSpec.SpecId == 2)
                        {
                            fieldSpec.SpecName = string.Empty;
                            fieldSpec.FieldName = string.Empty;
                            mapping.Add(fieldSpec);
                        }
                    }
                }

                // Mapping is assigned only when at least one pair survived. Otherwise it keeps
                // whatever value the new instance was created with.
                if (mapping.Any())
                {
                    entity.Mapping = mapping;
                }

                // After parsing, the raw string is blanked on every entity that reached this
                // block, so callers see only the structured Mapping.
                entity.SpecIdMapping = string.Empty;
            }

            // Returns null, the bare projection, or the enriched entity, depending on the checks
            // above.
            return entity;
        }
    }
}
