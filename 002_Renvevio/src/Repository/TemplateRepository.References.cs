/*
 * Holds TemplateRepository helpers that read a form's fill metadata, decide whether a user's
 * permissions cover that form, build sheet-area aliases, track and rewrite `$name.` references in
 * sheet `Var` text when sheets are renamed, look for objects that still point at a template, and
 * remove a template's physical tables and query formulas. GetChangeRefernceInfo builds the
 * template → name → sheet-id map that ReplaceDataSheetNameReference then looks up, so it runs
 * first and its result is passed in. Each CheckReferenceIn… method returns an empty string when it
 * finds nothing, and otherwise a message naming the first object it found together with the
 * template name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Data = System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using Antlr4.Runtime;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using System.Text.RegularExpressions;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        /// <summary>
        /// Returns null both when the row is absent and when the query throws, so callers cannot
        /// tell the two apart; FormMetaEntity.Id, FillUid and FillOrg come from the first row only.
        /// </summary>
        async Task<FormMetaEntity> GetFormMetaEntityAsync(DataSheetEntity table, int id)
        {
            Data.Common.DbConnection con = CurrentContext.Database.GetDbConnection();
            FormMetaEntity entity = null;

            try
            {
                // The columns are read back by position below (0 = Id, 1 = FillUid, 2 = FillOid),
                // so changing this array's order or contents shifts those indexes; State is
                // requested but not read.
                SelectContext selectContext = DbContextProvider.GetService<ISqlExpressionBuilder>()
                    .SelectMasterRows(
                    table,
                    new DefinedColumn[] { DefinedColumn.Id, DefinedColumn.FillUid, DefinedColumn.FillOid, DefinedColumn.State },
                    id, 1);
                //获取主表一行数据的构建上下文

                Microsoft.EntityFrameworkCore.Storage.IRelationalCommand command =
                    DbContextProvider.GetService<IInnerService<ISqlGeneratorFactory>>().Service
                    .CreateExtQueryGenerator()
                    .GetCommand(selectContext.SelectExpression);
                //从构建上下文中创建查询语句

                Microsoft.EntityFrameworkCore.Storage.RelationalCommandParameterObject parameters =
                    DbContextProvider.CreateParameterObject(selectContext.ParameterValues);
                //为查询语句创建参数
                
                Data.DataTable dataTable = new Data.DataTable();
                // The reader is loaded fully into a DataTable and disposed before any value is
                // read, so the connection is not held while the entity is built.
                using (var reader = await command.ExecuteReaderAsync(parameters))
                {
                    dataTable.Load(reader.DbDataReader);
                }

                // Only the first row is used; each DBNull column becomes 0, so a row with no
                // filler gives FillUid = 0 rather than null.
                if (dataTable.Rows.Count > 0)
                {
                    var row = dataTable.Rows[0];
                    entity = new FormMetaEntity()
                    {
                        Id = row[0] is DBNull ? 0 : Convert.ToInt32(row[0]),
                        FillUid = row[1] is DBNull ? 0 : Convert.ToInt32(row[1]),
                        FillOrg = row[2] is DBNull ? 0 : Convert.ToInt32(row[2])
                    };
                }
            }
            catch (Exception ex)
            {
                // Any failure in building, running or converting the query is logged and swallowed
                // here, leaving entity as null.
                _logger.LogWarning(ex, $"Failed to get form meta information, table={table},id={id}");
            }

            // Null here makes CheckUserPermissionToReport return false, so a missing or unreadable
            // row denies permission.
            return entity;
        }

        /// <summary>
        /// The selector chooses which PermissionType on each entry applies, so the same list can be
        /// checked for different actions; the first entry that grants access ends the scan with
        /// true.
        /// </summary>
        bool CheckUserPermissionToReport(int uid, IList<TemplatePermissionEntity> list,
            Func<TemplatePermissionEntity, PermissionType> selector, FormMetaEntity entity)
        {
            // An empty or null list, a null selector or a null entity all deny access outright.
            if (list?.Any() != true || selector == null || entity == null)
            {
                return false;
            }

            foreach (TemplatePermissionEntity permission in list)
            {
                // Example: with entity.FillOrg = 7, an entry of type ThisDept and DeptId 7 returns
                // true; with DeptId 8 it falls through to the next entry.
                switch (selector(permission))
                {
                    case PermissionType.All:
                        return true;
                    case PermissionType.ThisDept:
                    // Both department scopes are satisfied here only by an exact match of the
                    // entry's DeptId with the form's FillOrg.
                    case PermissionType.ThisDeptAndSub:
                        if (permission.DeptId == entity.FillOrg)
                        {
                            return true;
                        }
                        break;
                    // Self grants access only when the asking user is the one recorded as the
                    // form's filler.
                    case PermissionType.Self:
                        if (uid == entity.FillUid)
                        {
                            return true;
                        }
                        break;
                    default:
                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// Example: id 5 with a master type gives "_MT5" and with a detail type gives "_CT5"; any
        /// other type value throws ArgumentOutOfRangeException.
        /// </summary>
        string GetTableAreaAlias(int id, int type)
        {
            string identifier = null;
            switch ((DataSheetType)type)
            {
                case DataSheetType.Master:
                    identifier = string.Format("_MT{0}", id);
                    break;
                case DataSheetType.Detail:
                    identifier = string.Format("_CT{0}", id);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, $"unexpected value of Type {typeof(DataSheetType)}");
            }

            return identifier;
        }

        /// <summary>
        /// For each template in the changes, maps every name written as `$name.` in its created
        /// sheets' Var text to the ids of the sheets that contain it.
        /// </summary>
        async Task<Dictionary<int, Dictionary<string, List<int>>>> GetChangeRefernceInfo(IReadOnlyList<NameChangeInfo> list)
        {
            var dict = new Dictionary<int, Dictionary<string, List<int>>>();

            foreach (var item in list)
            {
                int tid = item.TemplateId;
                // A template is queried only once while it has a map; a template whose sheets
                // yield no names is never added, so it is queried again for each later change that
                // names it.
                if (!dict.TryGetValue(tid, out var nameDict))
                {
                    // Only sheets with Created set and owned by this template are scanned.
                    var sheets = await CurrentContext.Set<DataSheetEntity>().AsNoTracking()
                        .Where(e => e.Created && e.Owner == tid).ToListAsync();
                    if (sheets.Any())
                    {
                        nameDict = new Dictionary<string, List<int>>();
                        foreach (var sheet in sheets)
                        {
                            // The pattern takes the word between a `$` and the following `.`;
                            // example: "$Orders.Amount+$Items.Qty" gives Orders and Items.
                            var names = RegexHelper.GetMatchedGroups(sheet.Var, $@"\$(\w+)\.", 1);
                            if (names.Any())
                            {
                                // Duplicates within one sheet are dropped ignoring case, so a
                                // sheet id is added once per name, but nameDict itself compares
                                // keys case-sensitively, so "Orders" and "orders" from different
                                // sheets land under separate keys.
                                var distinct = names.Distinct(StringComparer.OrdinalIgnoreCase);
                                foreach (var name in distinct)
                                {
                                    if (nameDict.TryGetValue(name, out var existingList))
                                    {
                                        existingList.Add(sheet.Id);
                                    }
                                    else
                                    {
                                        nameDict.Add(name, new List<int> { sheet.Id });
                                    }
                                }
                            }
                        }

                        // Templates that produced no names are left out, so the replace step finds
                        // nothing for them.
                        if (nameDict.Any())
                        {
                            dict.Add(tid, nameDict);
                        }
                    }
                }

            }

            return dict;
        }

        /// <summary>
        /// Relies on changeDictionary from GetChangeRefernceInfo; it collects the affected sheets
        /// and writes them all with one SaveChangesAsync at the end.
        /// </summary>
        async Task ReplaceDataSheetNameReference(IReadOnlyList<NameChangeInfo> changes, Dictionary<int, Dictionary<string, List<int>>> changeDictionary)
        {
            List<DataSheetEntity> list = null;
            foreach (var item in changes)
            {
                // The OldName lookup uses nameDict's case-sensitive keys, so it must match the
                // casing captured from the sheet text.
                if (changeDictionary.TryGetValue(item.TemplateId, out var nameDict)
                    && nameDict.TryGetValue(item.OldName, out var sheets))
                {
                    foreach (int es in sheets)
                    {
                        // A stub carrying only the key is attached instead of loading the row, so
                        // the changes made below are saved for this id without reading the sheet
                        // first.
                        var sheet = new DataSheetEntity { Id = es, Var = string.Empty };
                        CurrentContext.Attach(sheet);

                        // The pattern matches OldName ignoring case, only when `$` comes before it
                        // and `.` after it; example: OldName "orders", NewName "Sales" turns
                        // "$Orders.Amount" into "$Sales.Amount" and leaves "Orders" without the
                        // `$`.
                        var regex = new Regex($@"(?<={RegexHelper.Escape("$")}){RegexHelper.Escape(item.OldName)}(?={RegexHelper.Escape(".")})", RegexOptions.IgnoreCase);
                        sheet.Var = regex.Replace(sheet.Var, item.NewName);
                        sheet.ModifiedOn = DateTime.Now;

                        if (list == null)
                        {
                            list = new List<DataSheetEntity>();
                        }

                        list.Add(sheet);
                    }
                }
            }

            // Nothing is saved when no change matched a recorded name.
            if (list?.Any() == true)
            {
                await CurrentContext.SaveChangesAsync();
            }
        }

        async Task ReplaceDataFieldNameReference(IReadOnlyList<NameChangeInfo> changes, Dictionary<int, Dictionary<string, List<int>>> changeDictionary)
        {
            List<DataFieldEntity> list = null;

            if (list?.Any() == true)
            {
                await CurrentContext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The template's sheet ids are matched against combo specifications whose SourceType is 1;
        /// a null TableId is compared as 0.
        /// </summary>
        async Task<string> CheckReferenceInComboSpecification(TemplateEntity template)
        {
            var datasheets = template.Children.Select(e => e.Id).ToList();
            DataSpecComboEntity spec = null;
            if (datasheets.Any())
            {
                // Only Id and Name are projected, and the first match is enough to report.
                spec = await CurrentContext.Set<DataSpecComboEntity>().AsQueryable()
                    .Where(e => e.SourceType == 1 && datasheets.Contains(e.TableId ?? 0))
                    .Select(e => new DataSpecComboEntity { Id = e.Id, Name = e.Name }).AsNoTracking().FirstOrDefaultAsync();
            }

            // Returns a message naming the specification and the template, or an empty string when
            // none was found.
            return spec != null ? $@"下拉规范[{spec.Name}]中引用了[{template.Name}]" : string.Empty;
        }

        async Task<string> CheckReferenceInTreeSpecification(TemplateEntity template)
        {
            await Task.CompletedTask;
            return string.Empty;
        }

        /// <summary>
        /// The sheet ids are matched against list-specification sources, and the owners of those
        /// sources identify the specifications.
        /// </summary>
        async Task<string> CheckReferenceInListSpecification(TemplateEntity template)
        {
            var datasheets = template.Children.Select(e => e.Id).ToList();
            DataSpecListEntity spec = null;
            if (datasheets.Any())
            {
                // This query is not run here; it is composed into the next query as a subquery, so
                // both run in one round trip.
                var query = CurrentContext.Set<DataSpecListSourceEntity>()
                    .Where(e => datasheets.Contains(e.TableId)).Select(e => e.Owner);

                spec = await CurrentContext.Set<DataSpecListEntity>().AsNoTracking()
                    .Where(e => query.Contains(e.Id)).Select(e => new DataSpecListEntity { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
            }

            return spec != null ? $@"列表规范[{spec.Name}]中引用了[{template.Name}]" : string.Empty;
        }

        /// <summary>
        /// Finds workflow activities bound to this template, then the first workflow that owns one
        /// of them.
        /// </summary>
        async Task<string> CheckReferenceInWorkflow(TemplateEntity template)
        {
            var owner = await CurrentContext.Set<WorkFlowActivityEntity>().AsQueryable()
                .Where(e => e.TemplateId == template.Id).Select(e => e.Owner).ToListAsync();

            WorkFlowEntity workflow = null;
            if (owner.Any())
            {
                // Only Name is projected because the message needs nothing else.
                workflow = await CurrentContext.Set<WorkFlowEntity>().AsQueryable()
                    .Where(e => owner.Contains(e.Id)).Select(e => new WorkFlowEntity { Name = e.Name })
                    .AsNoTracking().FirstOrDefaultAsync();
            }

            return workflow != null ? $@"工作流[{workflow.Name}]中引用了[{template.Name}]" : string.Empty;
        }

        async Task<string> CheckReferenceInQueryFormula(TemplateEntity template)
        {
            // Formulas owned by the template itself are excluded, since they are deleted along
            // with it; the others count when one of their sources is a sheet of the template.
            var dataSheets = template.Children.Select(e => e.Id).ToList();
            // Both filters run in the database; the source check is a correlated subquery per
            // formula.
            var entity = await CurrentContext.Set<QueryFormulaEntity>().AsQueryable()
                .Where(e => e.Owner != template.Id)
                .Where(e => CurrentContext.Set<QueryFormulaSourceEntity>().Any(s => s.Owner == e.Id && dataSheets.Contains(s.TableId)))
                .Select(e => new QueryFormulaEntity { Id = e.Id, Name = e.Name })
                .AsNoTracking().FirstOrDefaultAsync();

            return entity != null ? $@"查询公式[{entity.Name}]中引用了[{template.Name}]" : string.Empty;
        }

        /// <summary>
        /// Same check as for query formulas, applied to write formulas and their sources.
        /// </summary>
        async Task<string> CheckReferenceInWriteFormula(TemplateEntity template)
        {
            var dataSheets = template.Children.Select(e => e.Id).ToList();
            var entity = await CurrentContext.Set<WriteFormulaEntity>().AsQueryable()
                .Where(e => e.Owner != template.Id)
                .Where(e => CurrentContext.Set<WriteFormulaSourceEntity>().Any(s => s.Owner == e.Id && dataSheets.Contains(s.TableId)))
                .Select(e => new WriteFormulaEntity { Id = e.Id, Name = e.Name })
                .AsNoTracking().FirstOrDefaultAsync();

            return entity != null ? $@"写回公式[{entity.Name}]中引用了[{template.Name}]" : string.Empty;
        }

        /// <summary>
        /// Looks for write formulas in other templates whose target is this template and whose Type
        /// is 2.
        /// </summary>
        async Task<string> CheckReferenceInNewFormula(TemplateEntity template)
        {
            int type = 2;
            var entity = await CurrentContext.Set<WriteFormulaEntity>().AsQueryable()
                .Where(e => e.Owner != template.Id)
                .Where(e => e.TargetId == template.Id && e.Type == type)
                .Select(e => new WriteFormulaEntity { Id = e.Id, Name = e.Name })
                .AsNoTracking().FirstOrDefaultAsync();

            return entity != null ? $@"其他模板的新建公式[{entity.Name}]中引用了[{template.Name}]" : string.Empty;
        }

        /// <summary>
        /// Only views whose Type is ViewType.Normal count; other view types are ignored by this
        /// check.
        /// </summary>
        async Task<string> CheckReferenceInDataView(TemplateEntity template)
        {
            var dataSheets = template.Children.Select(e => e.Id).ToList();
            ViewEntity entity = null;
            if (dataSheets.Any())
            {
                var query = CurrentContext.Set<ViewSourceEntity>()
                    .Where(e => dataSheets.Contains(e.TableId)).Select(e => e.Owner);

                // The source query is nested here as a subquery, giving a single database call.
                entity = await CurrentContext.Set<ViewEntity>().AsNoTracking()
                    .Where(e => query.Contains(e.Id) && e.Type == (int)ViewType.Normal)
                    .Select(e => new ViewEntity { Id = e.Id, NativeName = e.NativeName }).FirstOrDefaultAsync();
            }

            return entity != null ? $@"视图来源表[{entity.NativeName}]中引用了[{template.Name}]" : string.Empty;
        }

        async Task<string> CheckReferenceInDataViewUnion(TemplateEntity template)
        {
            // A combined view reads data sheets directly (ViewCombineSourceEntity.TableId holds the
            // sheet id), so any created sheet of the template used as a source counts.
            var query = CurrentContext.Set<ViewCombineSourceEntity>()
                .Where(e => CurrentContext.Set<DataSheetEntity>()
                .Where(e => e.Created && e.Owner == template.Id).Select(e => e.Id).Contains(e.TableId))
                .Select(e => e.Owner);

            // The result reports the first combined view whose sources include one of the
            // template's created sheets.
            var entity = await CurrentContext.Set<ViewCombineEntity>().AsNoTracking()
                .Where(e => query.Contains(e.Id))
                .Select(e => new ViewCombineEntity { Id = e.Id, NativeName = e.NativeName }).FirstOrDefaultAsync();

            return entity != null ? $@"视图来源表[{entity.NativeName}]中引用了[{template.Name}]" : string.Empty;
        }

        /// <summary>
        /// Reads the physical table names of the template's created sheets and drops them with one
        /// generated command; nothing runs when the template has no created sheets.
        /// </summary>
        async Task DeleteTemplateInTable(TemplateEntity template)
        {
            DbContext dbContext = DbContextProvider.Context;
            var array = await dbContext.Set<DataSheetEntity>().AsNoTracking()
                .Where(e => e.Created && e.Owner == template.Id)
                .Select(e => new DataSheetEntity { TableName = e.TableName }).ToListAsync();

            if (array.Any())
            {
                var sqlBuilder = dbContext.GetService<IConcreteSqlBuilder>();
                var rcb = dbContext.GetService<Microsoft.EntityFrameworkCore.Storage.IRelationalCommandBuilderFactory>().Create();

                // The builder writes the command for all table names into rcb, so a single
                // execution covers every table.
                sqlBuilder.BuildSafeDeleteTableCommand(DbContextProvider, array.Select(e => e.TableName), rcb);
                var command = rcb.Build();
                // The command carries no parameter values, so null is passed.
                var parameters = DbContextProvider.CreateParameterObject(null);
                await command.ExecuteNonQueryAsync(parameters);
            }
        }

        /// <summary>
        /// Removes the template's query formulas together with their sources, relations and fields,
        /// projecting each to a stub holding only Id.
        /// </summary>
        async Task DeleteTemplateInQueryFormula(TemplateEntity template)
        {
            var formulas = CurrentContext.Set<QueryFormulaEntity>().AsQueryable();
            formulas = formulas.Where(e => e.Owner == template.Id)
                .Select(e => new QueryFormulaEntity { Id = e.Id });
            // The ids are read once here so the three child queries can filter by them.
            var ids = await formulas.Select(e => e.Id).ToListAsync();

            var sources = CurrentContext.Set<QueryFormulaSourceEntity>()
                .Where(e => ids.Contains(e.Owner))
                .Select(e => new QueryFormulaSourceEntity { Id = e.Id });
            var relations = CurrentContext.Set<QueryFormulaRelationEntity>()
                .Where(e => ids.Contains(e.Owner))
                .Select(e => new QueryFormulaRelationEntity { Id = e.Id });
            var fields = CurrentContext.Set<QueryFormulaFieldEntity>()
                .Where(e => ids.Contains(e.Owner))
                .Select(e => new QueryFormulaFieldEntity { Id = e.Id });

            // Child rows go first and the formulas last, so children are handled before the
            // formulas they belong to.
            RemoveRange(sources);
            RemoveRange(relations);
            RemoveRange(fields);
            RemoveRange(formulas);

            // Logs the entity types and the template id once, whether or not any formula was
            // found.
            _logger.LogInformation($"delete entity {typeof(QueryFormulaEntity)} of {typeof(TemplateEntity)},identity = {template.Id}");
        }
    }
}
