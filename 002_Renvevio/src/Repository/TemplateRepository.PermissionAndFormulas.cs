/*
 * Answers form permission checks and loads per-template configuration through Entity Framework
 * Core queries on the shared CurrentContext. ValidatePermission turns an operation into a filter
 * over template permission rows, limited to the user's permission ids. For modify, delete or view
 * on one record, it also loads that record's metadata and passes the scope check to
 * CheckUserPermissionToReport. GetQueryFormulas reads a template's active query formulas, filters
 * them by workflow activity, attaches their output columns and converts each into a
 * TemplateQueryFormula with parsed JSON settings. The other methods find a template by field id,
 * page through data sheets or stored procedures, and read or add a template's lock filter.
 */
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    /// <summary>
    /// 模版存储库
    /// </summary>
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        /// <summary>
        /// 验证字段权限
        /// </summary>
        /// <param name="uid">用户Id</param>
        /// <param name="operation">操作类型</param>
        /// <param name="templateId">模版Id</param>
        /// <param name="recordId">数据Id</param>
        /// <returns>通过返回0，不通过返回-1</returns>
        public async Task<int> ValidatePermission(int uid, int operation, int templateId, int recordId)
        {
            // Scope bounds are inclusive ranges over PermissionType: modify and delete accept any
            // stored value from SCOPE_SELF to SCOPE_ADMIN, view any value from SCOPE_SELF to
            // SCOPE_REPORT. A row whose value falls outside its range never matches.
            bool allowed = false;
            int mod_del_left = (int)PermissionType.SCOPE_SELF;
            int mod_del_right = (int)PermissionType.SCOPE_ADMIN;
            int view_left = (int)PermissionType.SCOPE_SELF;
            int view_right = (int)PermissionType.SCOPE_REPORT;

            Expression<Func<TemplatePermissionEntity, bool>> expression = null;
            // This query is not run here. It is embedded in each predicate below, so the user's
            // permission ids are checked in the same database query as the template rows.
            var permissions = CurrentContext.Set<UserPermissionEntity>().Where(e => e.UserId == uid).Select(e => e.PermissionId);
            // The integer is cast to FormOperation. Any value without a case leaves expression
            // null and is denied below.
            switch ((FormOperation)operation)
            {
                case FormOperation.Create:
                    expression = e => e.TemplateId == templateId && e.Create == true && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.Modify:
                    expression = e => e.TemplateId == templateId && e.Modify >= mod_del_left && e.Modify <= mod_del_right && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.Delete:
                    expression = e => e.TemplateId == templateId && e.Delete >= mod_del_left && e.Delete <= mod_del_right && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.View:
                    expression = e => e.TemplateId == templateId && e.View >= view_left && e.View <= view_right && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.Export:
                    // Export is numeric rather than a flag, so any positive value grants it.
                    expression = e => e.TemplateId == templateId && e.Export > 0 && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.Import:
                    expression = e => e.TemplateId == templateId && e.Import == true && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.Print:
                    expression = e => e.TemplateId == templateId && e.Print == true && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.Download:
                    expression = e => e.TemplateId == templateId && e.DownLoad == true && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.Lock:
                    expression = e => e.TemplateId == templateId && e.Lock == true && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.UnLock:
                    expression = e => e.TemplateId == templateId && e.Unlock == true && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.Audit:
                    expression = e => e.TemplateId == templateId && e.Check == true && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.AntiAudit:
                    expression = e => e.TemplateId == templateId && e.Uncheck == true && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.Invalidate:
                    expression = e => e.TemplateId == templateId && e.Voided == true && permissions.Contains(e.PermissionId);
                    break;
                case FormOperation.AnyWorkFlow:
                    // AnyWorkFlow passes when a row grants at least one of void, audit or
                    // anti-audit.
                    expression = e => e.TemplateId == templateId && (e.Voided == true || e.Check == true || e.Uncheck == true) && permissions.Contains(e.PermissionId);
                    break;
            }

            // An operation with no predicate is denied outright, before any query runs.
            if (expression == null)
            {
                return -1;
            }

            var entities = EntityQuery<TemplatePermissionEntity>(false);
            // Only modify, delete and view on a positive record id take the record-level path.
            // Every other case, including these three with recordId 0, is decided by the plain
            // existence check in the else branch.
            var data_lab = operation == (int)FormOperation.Modify || operation == (int)FormOperation.Delete || operation == (int)FormOperation.View;
            if (recordId > 0 & data_lab)
            {
                entities = entities.Where(expression);
                // Rows are sorted by the granted scope value of the chosen operation, lowest
                // first, before being handed to CheckUserPermissionToReport.
                switch ((FormOperation)operation)
                {
                    case FormOperation.Modify:
                        entities = entities.OrderBy(e => e.Modify);
                        break;
                    case FormOperation.Delete:
                        entities = entities.OrderBy(e => e.Delete);
                        break;
                    case FormOperation.View:
                        entities = entities.OrderBy(e => e.View);
                        break;
                }
                // Only the id, template, permission, department and the three scope columns are
                // loaded, which is all the record-level check reads.
                var permission_list = await entities.Select(e => new TemplatePermissionEntity() {
                    Id = e.Id,
                    TemplateId = e.TemplateId,
                    PermissionId = e.PermissionId,
                    DeptId = e.DeptId,
                    Modify = e.Modify,
                    Delete = e.Delete,
                    View = e.View
                }).ToListAsync();
                // No matching permission row means the user has no scope for this operation, so
                // the slower record lookup is skipped.
                if (!permission_list.Any())
                {
                    return -1;
                }

                // The record is located through the template's Formula-type data sheet. If there
                // is no such sheet, or its table name is empty, or no record is found, meta_data
                // stays null and access is denied.
                var datasheet = await EntityQuery<DataSheetEntity>(false).Where(e => e.Owner == templateId && e.Type == (int)DataSheetType.Formula).FirstOrDefaultAsync();
                var meta_data = string.IsNullOrEmpty(datasheet?.TableName) ?
                    null : await GetFormMetaEntityAsync(datasheet, recordId);
                if (meta_data == null)
                {
                    return -1;
                }

                // Picks which scope column applies to the operation, so
                // CheckUserPermissionToReport can compare that column's scope with the record's
                // metadata for this user.
                Func<TemplatePermissionEntity, PermissionType> utilPermission = null;
                switch ((FormOperation)operation)
                {
                    case FormOperation.Modify:
                        utilPermission = e => (PermissionType)e.Modify;
                        break;
                    case FormOperation.Delete:
                        utilPermission = e => (PermissionType)e.Delete;
                        break;
                    case FormOperation.View:
                        utilPermission = e => (PermissionType)e.View;
                        break;
                }
                allowed = CheckUserPermissionToReport(uid, permission_list, utilPermission, meta_data);
            }
            else
            {
                // Template-level check: one matching permission row for any of the user's
                // permissions is enough.
                allowed = await entities.AnyAsync(expression);
            }
            return allowed ? 0 : -1;
        }

        /// <summary>
        /// 获得模版绑定
        /// </summary>
        public async Task<JObject> GetTemplateBindingSpecAsync(IList<DataSheetEntity> entities, UserContext profile)
        {
            // Simple forwarding; the binding spec is the same spec GetTemplateSpecAsync builds.
            return await GetTemplateSpecAsync(entities, profile);
        }

        /// <summary>
        /// 获得公式集
        /// </summary>
        public async Task<IList<TemplateQueryFormula>> GetQueryFormulas(QueryFormulaRequest request)
        {
            // Only formulas owned by the template with State set are read; untracked, since they
            // are only projected and converted.
            var query = CurrentContext.Set<QueryFormulaEntity>().AsNoTracking().Where(e => e.Owner == request.TemplateId && e.State);
            if (request.ActivityId > 0)
            {
                // Both sides are wrapped in commas so ids match whole. For ActivityId 7 the
                // pattern is ",7,". The list "3,7,12" becomes ",3,7,12," and matches, while
                // "17,27" does not. Formulas not tied to a workflow are always included.
                string workflow = $",{request.ActivityId},";
                query = query.Where(e => !e.ApplyWorkFlow || (!String.IsNullOrEmpty(e.ActivityIdList) && ("," + e.ActivityIdList + ",").Contains(workflow)));
            }
            else
            {
                // Without an activity, workflow-bound formulas are excluded entirely.
                query = query.Where(e => !e.ApplyWorkFlow);
            }
            // Type is derived rather than loaded: 1 when AstQuery is present (flat formula),
            // otherwise 0 (sheet formula). AstQuery itself is not fetched. The list is in Seq
            // order.
            var entities = await query.OrderBy(e => e.Seq).Select(e => new QueryFormulaEntity() { 
                Id = e.Id,
                Type = e.AstQuery != null ? 1 : 0,
                Name = e.Name,
                TableId = e.TableId,
                Seq = e.Seq,
                ApplyTime = e.ApplyTime,
                CleanPart = e.CleanPart,
                CleanAll = e.CleanAll,
                CleanTiming = e.CleanTiming,
                CleanBlank = e.CleanBlank,
                KeepRowCol = e.KeepRowCol,
                ApplyWorkFlow = e.ApplyWorkFlow,
                WorkFlowId = e.WorkFlowId,
                ActivityIdList= e.ActivityIdList,
                InputParam = e.InputParam,
                MatchFields = e.MatchFields,
                TriggerFields = e.TriggerFields,
                FillingFields = e.FillingFields,
                Sort = e.Sort,
                FirstKey = e.FirstKey,
                FirstOrderBy = e.FirstOrderBy,
                SecondKey = e.SecondKey,
                SecondKeyType = e.SecondKeyType,
                ThirdKey = e.ThirdKey,
                ThirdKeyType = e.ThirdKeyType,
                Classify = e.Classify,
                ClassifySet = e.ClassifySet,
                ConditionExpression = e.ConditionExpression,
                ConditionParam = e.ConditionParam,
                Delimiter = e.Delimiter
            }).ToListAsync();

            var fromulaIds = entities.Select(s => s.Id).ToList();
            var columns = new List<QueryFormulaFieldEntity>();
            // The column query is skipped when no formulas were found, leaving an empty list.
            if (fromulaIds.Any())
            {
                // Only columns with an AstExpression are loaded. The sort by Owner then Seq keeps
                // each formula's columns contiguous, which the SkipWhile/TakeWhile slicing in the
                // loop depends on.
                columns = await CurrentContext.Set<QueryFormulaFieldEntity>().AsNoTracking().Where(e => fromulaIds.Contains(e.Owner) && e.AstExpression != null)
                    .OrderBy(e => e.Owner).ThenBy(e => e.Seq).Select(e => new QueryFormulaFieldEntity()
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Expression = e.Expression,
                        FieldId = e.FieldId,
                        Operator = e.Operator
                    }).ToListAsync();
            }

            IList<DataSheetEntity> dataSheetEntities = null;
            // Sheets and fields are fetched only if some formula is sheet-based. Otherwise
            // dataSheetEntities stays null, and only the sheet branch reads it.
            if (entities.Any(e => e.Type <= 0))
            {
                // Projections keep the sheet and field load to id, owner, name and order.
                Expression<Func<DataSheetEntity, DataSheetEntity>> selectExp = e => new DataSheetEntity() { 
                    Id = e.Id, 
                    Owner = e.Owner, 
                    Name = e.Name, 
                    Seq = e.Seq 
                };
                Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelect = e => new DataFieldEntity()
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Name = e.Name,
                    Seq = e.Seq
                };
                dataSheetEntities = await GetTemplateSheetAndFields(e => e.Owner == request.TemplateId, selectExp, fieldSelect, false);            
            }
            var formulas = new List<TemplateQueryFormula>();
            foreach (var item in entities)
            {
                var app_lab = item.ApplyTime;
                // Formulas with an apply time below TableUpdated are dropped from the result,
                // though their columns were already loaded.
                if (app_lab < (int)FormulaAppTime.TableUpdated)
                {
                    continue;
                }
                // Takes this formula's contiguous block from the sorted columns. With owners [4,
                // 4, 9] and item 9, two are skipped and one is taken. A formula with no columns
                // gets an empty list.
                item.Columns = columns.SkipWhile(e => e.Owner != item.Id).TakeWhile(e => e.Owner == item.Id).ToList();
                // Flags become 1/0 and a missing WorkFlowId becomes 0. JSON settings are parsed
                // only when they start with '{' or '[', otherwise they are null. Output maps field
                // id to operator, so two columns with the same field id make ToDictionary throw.
                var fml = new TemplateQueryFormula() {
                    Id = item.Id,
                    Name = item.Name,
                    TableId = item.TableId,
                    Seq = item.Seq,
                    Handle = app_lab,
                    CleanPart = item.CleanPart ? 1 : 0,
                    CleanAll = item.CleanAll ? 1 : 0,
                    CleanTiming = item.CleanTiming,
                    CleanBlank = item.CleanBlank ? 1 : 0,
                    KeepRowCol = item.KeepRowCol ? 1 : 0,
                    ApplyWorkFlow = item.ApplyWorkFlow ? 1 : 0,
                    WorkFlowId = item.WorkFlowId ?? 0,
                    ActivityIdList = item.ActivityIdList,
                    Output = item.Columns.ToDictionary(e => e.FieldId, e => e.Operator),
                    Sort = GetFormulaSortInfo(item),
                    Param = item.InputParam?.StartsWith('{') == true ? JObject.Parse(item.InputParam) : null,
                    Classify = item.Classify,
                    ClassifySet = item.ClassifySet?.StartsWith('[') == true ? JArray.Parse(item.ClassifySet) : null,
                    ConditionExpression = item.ConditionExpression,
                    ConditionParam = item.ConditionParam?.StartsWith('{') == true ? JObject.Parse(item.ConditionParam) : null,
                    Delimiter = item.Delimiter
                };

                if (item.Type > 0)
                {
                    // flat
                    var ss = StringSplitOptions.RemoveEmptyEntries;
                    // Empty entries are removed, but unparsable or non-positive ids are kept as 0
                    // rather than dropped. For example, "5,,x,-2" becomes [5, 0, 0].
                    fml.Match = item.MatchFields.Split(',', ss).Select(e => Int32.TryParse(e, out int id) && id > 0 ? id : 0).ToList();
                    fml.Filling = item.FillingFields.Split(',', ss).Select(e => Int32.TryParse(e, out int id) && id > 0 ? id : 0).ToList();
                    fml.Trigger = item.TriggerFields.Split(',', ss).Select(e => Int32.TryParse(e, out int id) && id > 0 ? id : 0).ToList();
                }
                else
                {
                    // sheet
                    fml.Match = item.Columns.Where(e => e.Operator == 1).Select(e => e.FieldId).ToList();
                    // For sheet formulas, columns with operator 1 are match keys and all others
                    // are filled. Triggers are worked out from the template's sheets and fields.
                    fml.Filling = item.Columns.Where(e => e.Operator != 1).Select(e => e.FieldId).ToList();
                    fml.Trigger = GetFormulaTriggerParam(item, dataSheetEntities);
                }
                formulas.Add(fml);
            }
            return formulas;
        }

        /// <summary>
        /// 通过字段Id获得模版
        /// </summary>
        /// <param name="id">字段Id</param>
        public async Task<TemplateEntity> GetTemplateByFieldId(int id)
        {
            // Walks template to sheets to fields. The DefaultIfEmpty joins are narrowed by the
            // where on f.Id, so only a template actually owning the field is returned, or null if
            // none does. Only Id, Name and Owner are filled.
            var query = from t in CurrentContext.Set<TemplateEntity>()
                        from d in CurrentContext.Set<DataSheetEntity>().Where(e => e.Owner == t.Id).DefaultIfEmpty()
                        from f in CurrentContext.Set<DataFieldEntity>().Where(e => e.Owner == d.Id).DefaultIfEmpty()
                        where f.Id == id
                        select new TemplateEntity()
                        {
                            Id = t.Id,
                            Name = t.Name,
                            Owner = t.Owner
                        };
            return await query.AsNoTracking().FirstOrDefaultAsync();
        }

        /// <summary>
        /// 获得控件解释列表
        /// </summary>
        public async Task<PagingResult<ControlEntity>> GetControlList(ControlPagingRequest request, Expression<Func<ControlEntity, bool>> predicate)
        {
            // An empty filter lists every data sheet. Otherwise a sheet matches when its name or
            // table name contains the filter text.
            var filter = request.Filter;
            var passParam = string.IsNullOrEmpty(filter);
            var ds = CurrentContext.Set<DataSheetEntity>().AsNoTracking();
            if (!passParam)
            {
                ds = passParam ? ds : ds.Where(d => d.Name.Contains(filter) || d.TableName.Contains(filter));
            }

            // Id holds the sheet's owning template id, not the sheet id. Total counts every
            // filtered sheet, not just this page, in a separate query.
            var result = new PagingResult<ControlEntity>()
            {
                Result = await ds.PagingQuery(request.PageIndex, request.PageSize).Select(d => new ControlEntity()
                {
                    Id = d.Owner,
                    Name = d.Name,
                }).ToListAsync(),
                Total = await ds.CountAsync()
            };

            // Template names are fetched for all filtered sheets, not only the current page, via a
            // join on the owner ids.
            var templates = ds.Select(d => d.Owner);
            var templateNames = await CurrentContext.Set<TemplateEntity>().AsNoTracking()
                .Join(templates, t => t.Id, o => o, (t, o) => new { t.Id, t.Name }).ToListAsync();

            var dictTemplateName = new Dictionary<int, string>();
            foreach (var item in templateNames)
            {
                // Indexer assignment lets a repeated template id overwrite rather than throw.
                dictTemplateName[item.Id] = item.Name;
            }

            foreach (var item in result.Result)
            {
                // Message shows the template name, falling back to the sheet name when no template
                // with that id exists.
                item.Message = dictTemplateName.GetValueOrDefault(item.Id) ?? item.Name;
            }

            return result;
        }

        /// <summary>
        /// 获得存储过程列表
        /// </summary>
        public async Task<PagingResult<StoredProcedureEntity>> GetStoredProcedureList(StoredProcedurePagingRequest request)
        {
            try
            {
                // The database's own procedures, named like request.Name, one page of them.
                var metaDatabase = DbContextProvider.GetService<IInnerService<IInformationSchema>>();
                // The schema service is resolved from DbContextProvider on each call and receives
                // it, so the listing reflects the database that provider points at.
                return await metaDatabase.Service.GetProcedureAsync(DbContextProvider, request);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// A Lock command owned by the template takes precedence. Otherwise the template's own lock
        /// filter columns are wrapped in a CommandEntity with Id 0, so Id 0 marks the fallback. The
        /// result is null when neither the command nor the template exists.
        /// </summary>
        public async Task<CommandEntity> GetTemplateLockFilter(int id)
        {
            // 先取f001=1扩展表单过滤条件
            var filter = await CurrentContext.Set<CommandEntity>().AsNoTracking()
                .Where(e => e.Owner == id && e.Type == (int)SelfCommandType.Lock).FirstOrDefaultAsync();
            if (filter == null)
            {
                filter = await CurrentContext.Set<TemplateEntity>().AsNoTracking()
                    .Where(e => e.Id == id).Select(e => new CommandEntity()
                    {
                        Id = 0,
                        Owner = e.Id,
                        Filter = e.LockFilter,
                        RawFilter = e.RawLockFilter,
                    }).FirstOrDefaultAsync();
            }
            return filter;
        }

        public async Task AddTemplateLockFilter(CommandEntity entity)
        {
            // The id comes from the generator keyed by the Lock command type and is set before
            // AddAsync, overwriting any id the caller supplied.
            entity.Id = await CreateGenerator<CommandEntity>((int)SelfCommandType.Lock).NextAsync();
            await AddAsync(entity);
        }
    }
}
