/*
 * Private helpers of the template repository: they delete a template together with its write
 * formulas, controls, data sheets and permissions, rewrite category paths, add reserved fields to
 * master sheets and fill spec items on data fields. The write formula, control and sheet deletes
 * first read the Ids of the template's owned rows. They then pass the child rows owned by those
 * Ids to RemoveRange ahead of the owners, and every query projects to a new entity carrying only
 * Id. Two public helpers turn a query formula's sort keys into a JSON array and collect the field
 * Ids found by the translator in its filter and plain column expressions.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Renvevio.DomainModels;
using Newtonsoft.Json;
using Renvevio.Interfaces;
using System.Xml.XPath;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {

        /// <summary>
        /// Loads the Ids of the write formulas owned by the template first, because the source,
        /// relation and field queries filter on that in-memory list, which EF Core translates into
        /// an IN clause. When the template owns no formulas the list is empty and the child queries
        /// match no rows.
        /// </summary>
        private async Task DeleteTemplateInWriteFormula(TemplateEntity template)
        {
            IQueryable<WriteFormulaEntity> formulas = CurrentContext.Set<WriteFormulaEntity>().AsQueryable();
            formulas = formulas.Where(e => e.Owner == template.Id).Select(e => new WriteFormulaEntity() { Id = e.Id });
            var list = await formulas.Select(e => e.Id).ToListAsync();
            var sources = CurrentContext.Set<WriteFormulaSourceEntity>().Where(e => list.Contains(e.Owner)).Select(e => new WriteFormulaSourceEntity() { Id = e.Id });
            var relations = CurrentContext.Set<WriteFormulaRelationEntity>().Where(e => list.Contains(e.Owner)).Select(e => new WriteFormulaRelationEntity() { Id = e.Id });
            var fields = CurrentContext.Set<WriteFormulaFieldEntity>().Where(e => list.Contains(e.Owner)).Select(e => new WriteFormulaFieldEntity() { Id = e.Id });
            RemoveRange(sources);
            RemoveRange(relations);
            RemoveRange(fields);
            // formulas is still a deferred query here; the ToListAsync above ran a separate
            // Id-only query and did not execute this one.
            RemoveRange(formulas);
            _logger.LogInformation("delete entity {0} of {1},identity = {2}", typeof(WriteFormulaEntity), typeof(TemplateEntity), template.Id);
        }

        /// <summary>
        /// Same pattern as the write formula delete: control Ids owned by the template are read
        /// first, then control sources and source relations owned by those Ids go to RemoveRange
        /// before the controls.
        /// </summary>
        private async Task DeleteTemplateInControl(TemplateEntity template)
        {
            IQueryable<ControlEntity> entities = CurrentContext.Set<ControlEntity>().AsQueryable();
            entities = entities.Where(e => e.Owner == template.Id).Select(e => new ControlEntity() { Id = e.Id });
            var list = await entities.Select(e => e.Id).ToListAsync();
            var sources = CurrentContext.Set<ControlSourceEntity>().Where(e => list.Contains(e.Owner)).Select(e => new ControlSourceEntity() { Id = e.Id });
            var relations = CurrentContext.Set<ControlSourceRelationEntity>().Where(e => list.Contains(e.Owner)).Select(e => new ControlSourceRelationEntity() { Id = e.Id });           
            RemoveRange(sources);
            RemoveRange(relations);
            RemoveRange(entities);
            _logger.LogInformation("delete entity {0} of {1},identity = {2}", typeof(ControlEntity), typeof(TemplateEntity), template.Id);
        }

        /// <summary>
        /// Reads the template's data sheet Ids, then passes the data fields owned by those sheets
        /// to RemoveRange before the sheets themselves.
        /// </summary>
        private async Task DeleteTemplateInSheet(TemplateEntity template)
        {
            IQueryable<DataSheetEntity> entities = CurrentContext.Set<DataSheetEntity>().AsQueryable();
            entities = entities.Where(e => e.Owner == template.Id).Select(e => new DataSheetEntity() { Id = e.Id });
            var list = await entities.Select(e => e.Id).ToListAsync();
            var fields = CurrentContext.Set<DataFieldEntity>().Where(e => list.Contains(e.Owner)).Select(e => new DataFieldEntity() { Id = e.Id });
            RemoveRange(fields);
            RemoveRange(entities);
            _logger.LogInformation("delete entity {0} {1} of {2},identity = {3}", typeof(DataSheetEntity), typeof(DataFieldEntity), typeof(TemplateEntity), template.Id);
        }

        /// <summary>
        /// Permissions point at the template directly through TemplateId, so no Id list is read;
        /// the only await is on an already completed task.
        /// </summary>
        private async Task DeleteTemplateInPermission(TemplateEntity template)
        {
            IQueryable<TemplatePermissionEntity> entities = CurrentContext.Set<TemplatePermissionEntity>().AsQueryable();
            var permissions = entities.Where(e => e.TemplateId == template.Id).Select(e => new TemplatePermissionEntity() { Id = e.Id });
            RemoveRange(permissions);
            _logger.LogInformation("delete entity {0} of {1},identity = {2}", typeof(TemplatePermissionEntity), typeof(TemplateEntity), template.Id);
            await Task.CompletedTask;
        }

        /// <summary>
        /// The template file row is removed through a new entity given the template's Id, so it
        /// shares its key with the template; it is passed to Remove before the template.
        /// </summary>
        private async Task DeleteTemplateInTemplate(TemplateEntity template)
        {
            Remove(new TemplateFileEntity() { Id = template.Id });
            Remove(template);
            _logger.LogInformation("delete 1 entity {0},identity = {1}", typeof(TemplateEntity), template.Id);
            await Task.CompletedTask;
        }


        /// <summary>
        /// Walks the flat category list depth-first from parent, rebuilding each descendant's
        /// FullPath from its parent's path plus its own Id, e.g. parent path "1/4" and child Id 7
        /// give "1/4/7", and flags only FullPath as modified. The category whose Id equals source
        /// is not rewritten but is still descended into, so its children build on its current path.
        /// Returns at once for a null parent or an empty list.
        /// </summary>
        private void UpdateRecursive(int source, CategoryEntity parent, IList<CategoryEntity> list)
        {
            if (parent == null || !list.Any())
            {
                return;
            }
            foreach (CategoryEntity item in list.Where(e => e.ParentId == parent.Id))
            {
                if (item.Id != source)
                {
                    item.FullPath = parent.FullPath + '/' + item.Id;
                    CurrentContext.Entry(item).Property(e => e.FullPath).IsModified = true;
                }
                UpdateRecursive(source, item, list);
            }
        }

        /// <summary>
        /// Appends the reserved master fields to the Children of each non-null Master sheet,
        /// building a new list when Children exists and assigning _reservedMasterFields.Value
        /// itself when it is null; Detail, Selection and Lookup sheets are left unchanged.
        /// </summary>
        private void AddReservedFields(IEnumerable<DataSheetEntity> sheets)
        {
            foreach (var sheet in sheets.Where(e => e != null))
            {
                switch ((DataSheetType)sheet.Type)
                {
                    case DataSheetType.Master:
                        sheet.Children = sheet.Children?.Concat(_reservedMasterFields.Value).ToList() ?? _reservedMasterFields.Value;
                        break;
                    case DataSheetType.Detail:
                        // detail sheet do not contains any reserved field
                        break;
                    case DataSheetType.Selection:
                        // selection sheet do not contains any reserved field
                        break;
                    case DataSheetType.Lookup:
                        // lookup sheet do not contains any reserved field
                        break;
                    // Any Type outside the four known sheet types throws
                    // ArgumentOutOfRangeException naming Type.
                    default:
                        // invalid sheet
                        throw new ArgumentOutOfRangeException(nameof(DataSheetEntity.Type));
                }
            }
        }

        /// <summary> 給 DataFieldEntity 時候加上訥變參數的value與name </summary>
        /// <param name="list"></param>
        /// <param name="withName"> 要不要順便把name使用db查找的方式加入</param>
        private async Task AddDataSpecToField(IList<DataFieldEntity> list, bool withName)
        {
            // step 1 根據所有待檢查變數的 spec 類型和對應的內容值創建一個字典，鍵值為字段編號 k=field Index	v=SpecType,SpecValues=[Item1]
            Dictionary<int, (int? Item1, List<int> Item2)> fieldSpecDictionary = list.Where(e => e.SpecType != null && !string.IsNullOrWhiteSpace(e.SpecId)).ToDictionary(e => e.Id, e => (e.SpecType, CoreStringExtensions.SplitAndParseNumber(e.SpecId)));
            // c=specType  k=specValues in k
            var groupedFieldSpecDictionary = fieldSpecDictionary.Values.Where(e => e.Item2.Any()).GroupBy(e => e.Item1!.Value);
            // 如果沒有字段有 srocType 就退出
            if (!groupedFieldSpecDictionary.Any())
            {
                // Reached when no field has both a SpecType and a SpecId that parses to at least
                // one number, leaving every field untouched. The ToDictionary above keys on field
                // Id and throws if two fields share one.
                return;
            }
            // step 2 讀取所有字段所對應的 spec 
            List<DataSpecSummaryEntity>? allSpecs = null;
            // With withName, one query loads the spec summaries for all groups: each SpecType
            // group adds a condition and the conditions are ORed. E.g. type 2 with Ids {5} and
            // type 3 with Ids {1,4} give (Type==2 && SpecId==5) || (Type==3 && 1<=SpecId<=4 &&
            // SpecId in {1,4}).
            if (withName)
            {
                IQueryable<DataSpecSummaryEntity> queryable = EntityQuery<DataSpecSummaryEntity>(false);
                Expression<Func<DataSpecSummaryEntity, bool>>? full = null;
                foreach (var group in groupedFieldSpecDictionary)
                {
                    Expression<Func<DataSpecSummaryEntity, bool>>? condition = default;
                    List<int> specIds = group.SelectMany(e => e.Item2).Distinct().ToList();
                    // 如果 Id 只有一個的時候用就只比對一個
                    if (specIds.Count == 1)
                    {
                        int specId = specIds.First();
                        // The lambda captures this iteration's group and specId; a foreach
                        // variable is fresh on each pass, so every condition keeps its own type
                        // key.
                        condition = e => e.Type == group.Key && e.SpecId == specId;
                    }
                    else
                    {
                        int minId = specIds.Min();
                        int maxId = specIds.Max();
                        condition = e => e.Type == group.Key && e.SpecId >= minId && e.SpecId <= maxId && specIds.Contains(e.SpecId);
                    }
                    if (full != null)
                    {
                        // Each new condition is invoked with the running expression's parameters
                        // and joined by OrElse, so the combined lambda still has a single
                        // parameter that EF Core can translate.
                        InvocationExpression invokedExpr = Expression.Invoke(condition, full.Parameters);
                        full = Expression.Lambda<Func<DataSpecSummaryEntity, bool>>(Expression.OrElse(full.Body, invokedExpr), full.Parameters);
                    }
                    else
                    {
                        full = condition;
                    }
                }
                if (full != null)
                {
                    queryable = queryable.Where(full);
                }
                allSpecs = await queryable.ToListAsync();
            }

            // By default the finder yields null for every item. It is replaced only when the
            // lookup ran and returned rows, and then a spec missing from those rows yields an
            // empty string instead.
            Func<int, int, string> nameFinder = delegate { return null; };

            if (withName && allSpecs?.Any() == true)
            {
                nameFinder = (type, id) => allSpecs.FirstOrDefault(e => e.Type == type && e.SpecId == id)?.Name ?? string.Empty;
            }
            // 步驟 3 把查找出來的value與name填入欄位變數中 k=specValues,v=name
            foreach (DataFieldEntity sfield in list.Where(e => e.SpecType != null && fieldSpecDictionary.ContainsKey(e.Id)))
            {
                if (sfield.SpecType != null && fieldSpecDictionary.TryGetValue(sfield.Id, out var spec))
                {
                    if (spec.Item2.Any())
                    {
                        int specType = sfield.SpecType.Value;
                        // result is lazy: nameFinder runs once per kept Id only when ToList
                        // executes below.
                        IEnumerable<IdNameUnitEntity> result = spec.Item2.Select(e => new IdNameUnitEntity { Id = e, Name = nameFinder(specType, e) });
                        // Only TableList keeps every parsed Id; e.g. a SpecId parsed to [3, 8] on
                        // any other type leaves SpecItems holding Id 3 alone.
                        if (specType != (int)DataSpecification.TableList)
                        {
                            result = result.Take(1); // 只有 multiple 類型才可選擇多個值，其餘只能選用一個值
                        }
                        sfield.SpecItems = result.ToList();
                        if (nameFinder != null)
                        {
                            // nameFinder is never null at this point, so SpecName is always set;
                            // string.Join writes null names as empty text, so two unnamed items
                            // give ",".
                            sfield.SpecName = string.Join(',', sfield.SpecItems.Select(e => e.Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a JSON array of {key, order} objects, where order is 1 when the direction text
        /// starts with A in any letter case and 0 otherwise, including null. Keys count only as a
        /// prefix: SecondKey is used only with FirstKey, ThirdKey only with both, and a null
        /// FirstKey gives an empty array. E.g. FirstKey "date" with FirstOrderBy "asc" gives
        /// [{"key":"date","order":1}].
        /// </summary>
        public static JArray GetFormulaSortInfo(QueryFormulaEntity formula)
        {
            int SortOrder(string value) => value?.ToUpper()?.StartsWith('A') != true ? 0 : 1;
            if (!formula.Sort) // 不排序回傳結果
            {
                return new JArray();
            }
            if (formula.ThirdKey != null && formula.SecondKey != null && formula.FirstKey != null)
            {
                return new JArray()
                {
                    new JObject()
                    {
                        // The first entry takes its direction from FirstOrderBy, while the second
                        // and third use SecondKeyType and ThirdKeyType.
                        ["key"] = formula.FirstKey,
                        ["order"] = SortOrder(formula.FirstOrderBy)
                    },
                    new JObject()
                    {
                        ["key"] = formula.SecondKey,
                        ["order"] = SortOrder(formula.SecondKeyType)
                    },
                    new JObject()
                    {
                        ["key"] = formula.ThirdKey,
                        ["order"] = SortOrder(formula.ThirdKeyType)
                    }
                };
            }
            if (formula.SecondKey != null && formula.FirstKey != null)
            {
                return new JArray()
                {
                    new JObject()
                    {
                        ["key"] = formula.FirstKey,
                        ["order"] = SortOrder(formula.FirstOrderBy)
                    },
                    new JObject()
                    {
                        ["key"] = formula.SecondKey,
                        ["order"] = SortOrder(formula.SecondKeyType)
                    }
                };
            }
            if (formula.FirstKey != null)
            {
                return new JArray()
                {
                    new JObject()
                    {
                        ["key"] = formula.FirstKey,
                        ["order"] = SortOrder(formula.FirstOrderBy)
                    }
                };
            }
            return new JArray();
        }

        /// <summary>
        /// Passes the formula's filter followed by the expressions of columns whose Operator is
        /// None to the translator along with the data sheets, then flattens the Children of each
        /// returned item into a list of their Ids, kept in that order and without removing
        /// duplicates.
        /// </summary>
        public List<int> GetFormulaTriggerParam(QueryFormulaEntity entity, IList<DataSheetEntity> dataSheets)
        {
            return _translator.ParseSqlCommandParameter(entity.Columns.Where(e => e.Operator == (int)ExpressionOperator.None)
                                                                                  .Select(e => e.Expression)
                                                                                  .Prepend(entity.Filter),
                                                        dataSheets)
                              .SelectMany(e => e.Children)
                              .Select(e => e.Id)
                              .ToList();
        }
    }
}
