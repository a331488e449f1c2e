using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        /// <summary>
        /// Returns three value/text lists for dropdowns: template categories, field categories and
        /// field types.
        /// </summary>
        public async Task<JObject> GetTemplateAndRelevantData()
        {
            JObject result = new JObject();

            //template category
            string sqlGetTemplateCategory = $@"SELECT Id as 'value', CategoryName as 'text' from TemplateCategory order by CategoryName";
            var listTemplateCategory = await QueryDynamicAsync(sqlGetTemplateCategory);
            result["templateCategory"] = listTemplateCategory;

            //field category
            string sqlGetFieldCategory = $@"SELECT Id as 'value', Category  as 'text' from FieldCategory order by Category";
            var listFieldCategory = await QueryDynamicAsync(sqlGetFieldCategory);
            result["fieldCategory"] = listFieldCategory;

            //template field type
            string sqlGetTemplateFieldType = $@"SELECT Id as 'value', Code+'('+Name+')'  as 'text' from Lookup where ParentId =(select top 1 id from Lookup where Code = 'FieldType') order by OrderNo";
            // Field types are the child rows of the first Lookup row coded FieldType, shown as
            // Code(Name) in their OrderNo order.
            var listTemplateFieldType = await QueryDynamicAsync(sqlGetTemplateFieldType);
            result["templateFieldType"] = listTemplateFieldType;

            return result;
        }

        public async Task<List<TemplateEntity>> GetTemplateByCategoryId(int categoryId)
        {
            var predicate = PredicateBuilder.New<TemplateEntity>(x => x.IsDelete == false);

            // A categoryId of 0 means no category filter, so every template that is not deleted is
            // returned.
            if (categoryId != 0)
            {
                predicate = predicate.And(e => e.CategoryId == categoryId);
            }

            return await this.GetAllListAsync(predicate);
        }

#if REPEATED_PIECE // repeat of TemplateRepository.cs
        public async Task<TemplateEntity> GetTemplateById(int id)
        {
            return await this.GetOneAsync(id);
        }
#endif

        public async Task<PagingResult<ControlEntity>> GetControlListAsync(ControlPagingRequest request)
        {
            // Includes CheckPoint so each control comes back with it loaded.
            var predicate = PredicateBuilder.New<ControlEntity>(x => x.TemplateId == request.TemplateId); ;
            var relationships = new Expression<Func<ControlEntity, object>>[]
            {
                x=>x.CheckPoint
            };

            return await this.GetPageAsync(request, predicate, relationships);
        }

        public async Task<TemplateEntity> SaveTemplateAsync(TemplateEntity entity)
        {
            await _context.Templates.AddAsync(entity);

            await _context.SaveChangesAsync();

            // Without an open transaction, SaveChangesAsync alone persists the record. With one,
            // it is committed here, so no later work joins it.
            if (_transaction != null)
            {
                await _transaction.CommitAsync();
            }

            return entity;
        }

        public async Task<TemplateEntity> UpdateTemplateAsync(TemplateEntity entity)
        {
            _context.Templates.Update(entity);

            await _context.SaveChangesAsync();

            // Commits here as well, so the update ends any transaction held by this repository.
            if (_transaction != null)
            {
                await _transaction.CommitAsync();
            }
            return entity;
        }

        /// <summary>
        /// Collects templates from three sources and returns only the ones that turn up more than
        /// once among them.
        /// </summary>
        public async Task<List<TemplateEntity>> SearchTemplateAsync(string keywords)
        {
            var predicateByComments = PredicateBuilder.New<TemplateEntity>(x => x.Comments.Contains(keywords));
            // A purely numeric keyword also matches a template by its Id, in addition to matching
            // on Comments.
            if(int.TryParse(keywords,out var id))
            {
                predicateByComments = predicateByComments.Or(x => x.Id == id);
            }
            List<TemplateEntity> listByComments = await GetAllListAsync(predicateByComments);
            var ids = listByComments.Select(x => x.Id).ToArray();
            List<TemplateEntity> listControl = await GetSearchControlListByTempalteId(keywords, ids);

            //Search Lookup
            var sql = "select distinct TemplateId from [renveVio].[Control] where  CAST([Id] AS INTEGER) in (select Id from SearchLookup where CAST(RelatedId  AS INTEGER)=@relatedId2)";
            // The keyword goes in as a SQL parameter. Both Id columns are cast to integer before
            // comparing, so rows are matched by value.
            var idDictionary = await QueryDynamicAsync(sql, new { relatedId2 = int.TryParse(keywords, out var relatedId) ? relatedId : (int?)null });
            var controlIds = idDictionary.Select(x => x.TemplateId).ToArray();

            var predicateByLookups = PredicateBuilder.New<TemplateEntity>(x => controlIds.Contains(x.Id));
            List<TemplateEntity> listByLookups = await this.GetAllListAsync(predicateByLookups);

            var list = listByComments.Union(listControl).Union(listByLookups).ToList();

            List<TemplateEntity> intersectList = new();
            // For each entry, every later entry with the same Id is moved out of the list and into
            // the result. An Id that occurs k times therefore adds k - 1 copies. For example, Id 5
            // seen three times yields two entries for 5, and an Id seen once yields nothing.
            for (int i=0;i<list.Count();i++)
            {
                var j = i + 1;
                while (j < list.Count())
                {
                    if(list[i].Id == list[j].Id)
                    {
                        intersectList.Add(list[j]);
                        // The j-- cancels the j++ below, so the entry that slides into slot j
                        // after RemoveAt is checked too.
                        list.RemoveAt(j); j--;
                    }
                    j++;
                }
            }

            return intersectList;
        }

        /// <summary>
        /// Applies each name change to template id; the TemplateId carried on the change is not
        /// used here. The method always returns 0.
        /// </summary>
        public async Task<int> UpdateTemplateAsync(int id, List<NameChangeInfo> changes)
        {

            Dictionary<int, Dictionary<string, List<int>>> changeDictionary = await GetChangeDictionaryAsync(changes);

            int writeTemplateType = (int)CheckType.Add
                                    | (int)CheckType.Edit
                                    | (int)CheckType.UseReference
                                    | (int)CheckType.UseValue
                                    | (int)CheckType.UseAlias;
            int templateId;
            string oldValue, newValue;

            foreach (var change in changes)
            {
                // The indexer throws if no spec was built for this change. Specs come from the
                // same list, keyed by position, so every change has one.
                Dictionary<string, List<int>> spec = changeDictionary[changes.IndexOf(change)];
                oldValue = change.OldValue;
                templateId = id;

                List<int> listSpecLimit = spec["listSpecLimit"];
                List<int> dropSpecLimit = spec["dropSpecLimit"];

                // full is true when the collected ids number as many as all live controls or
                // procedures of the template. It compares counts only, not the ids themselves.
                bool fullControls = spec["writeControl"].Count == (await FullControls(templateId)).Count;
                bool fullSPs = spec["writeSP"].Count == (await FullSPs(templateId)).Count;
                bool writeControls = fullControls || listSpecLimit.Contains(0) || dropSpecLimit.IntersectCount(listSpecLimit) > 0;
                bool writeSPs = fullSPs || listSpecLimit.Contains(0) || dropSpecLimit.IntersectCount(listSpecLimit) > 0;

                switch (change.NameType)
                {
                    case NameType.TemplateName: 
                        // The template is renamed only when at least one target was collected, and
                        // only when its Filters share a bit with writeTemplateType and it still
                        // has the old name.
                        if (spec["writeTemplate"].Count != 0)
                        {
                            newValue = change.NewProvider(spec["writeTemplate"][0]);

                            await _context.Templates
                                .Where(x => x.Id == id
                                            && x is TemplateEntity
                                            && x.IsDelete == false
                                            && (x.Filters & writeTemplateType) != 0
                                            && x.Name == oldValue)
                                .UpdateAsync(x => new TemplateEntity { Name = newValue });
                        }
                        break;
                    // These name types are accepted but change nothing.
                    case NameType.StoryboardName: break;
                    case NameType.UseCaseName: break;
                    case NameType.ControlLabel: break;
                    case NameType.ControlName:
                        // This runs when any of the three control lists is non-empty. Only
                        // writeControl is filled earlier, so in practice that list decides it.
                        if ((spec["writeControl"].Count > 0) || spec["listControl"].Count > 0 || spec["dropControl"].Count > 0)
                        {
                            newValue = change.NewProvider(spec["writeControl"]);

                            await _context.Controls
                                .Where(x => x.TemplateId == templateId
                                            && x.Name == oldValue
                                            && ((x.Filters & (int)CheckType.Add) != 0 || (x.Filters & (int)CheckType.Edit) != 0) && writeControls)
                                .UpdateAsync(x => new ControlEntity { Name = newValue });
                        }
                        break;
                    case NameType.ControlAlias:
                        if ((spec["writeControl"].Count > 0) || spec["listControl"].Count > 0 || spec["dropControl"].Count > 0)
                        {
                            newValue = change.NewProvider(spec["writeControl"]);

                            await _context.Controls
                                .Where(x => x.TemplateId == templateId
                                            && x.Alias == oldValue
                                            && ((x.Filters & (int)CheckType.Add) != 0 || (x.Filters & (int)CheckType.Edit) != 0) && writeControls)
                                .UpdateAsync(x => new ControlEntity { Alias = newValue });
                        }
                        break;
                    case NameType.StoredProcedureName:
                        if ((spec["writeSP"].Count > 0) || spec["listSP"].Count > 0 || spec["dropSP"].Count > 0)
                        {
                            newValue = change.NewProvider(spec["writeSP"]);

                            await _context.StoredProcedures
                                .Where(x => x.TemplateId == templateId
                                            && x.Name == oldValue
                                            && ((x.Filters & (int)CheckType.Add) != 0 || (x.Filters & (int)CheckType.Edit) != 0) && writeSPs)
                                .UpdateAsync(x => new StoredProcedureEntity { Name = newValue });
                        }
                        break;
                    case NameType.StoredProcedureAlias:
                        if ((spec["writeSP"].Count > 0) || spec["listSP"].Count > 0 || spec["dropSP"].Count > 0)
                        {
                            newValue = change.NewProvider(spec["writeSP"]);

                            await _context.StoredProcedures
                                .Where(x => x.TemplateId == templateId
                                            && x.Alias == oldValue
                                            && ((x.Filters & (int)CheckType.Add) != 0 || (x.Filters & (int)CheckType.Edit) != 0) && writeSPs)
                                .UpdateAsync(x => new StoredProcedureEntity { Alias = newValue });
                        }
                        break;
                    case NameType.RuleName: break;
                    default:
                        break;
                }
            }

            return 0;
        }

        /// <summary>
        /// Builds one spec per change, keyed by the change's position in the list. Every spec
        /// starts with all of its named lists present and empty, so later lookups by these keys
        /// cannot miss.
        /// </summary>
        private async Task<Dictionary<int, Dictionary<string, List<int>>>> GetChangeDictionaryAsync(IReadOnlyList<NameChangeInfo> list)
        {
            Dictionary<int, Dictionary<string, List<int>>> changeDictionary = new(list.Count);

            foreach (var change in list)
            {
                Dictionary<string, List<int>> spec = new()
                {
                    {"writeTemplate", new()},
                    {"writeControl", new()},
                    {"listControl", new()},
                    {"dropControl", new()},
                    {"writeSP", new()},
                    {"listSP", new()},
                    {"dropSP", new()},
                    { "writeTFS", new()},
                    {"listTFS", new()},
                    {"dropTFS", new() },
                    {"writeTF", new() },
                    {"listTF", new()},
                    { "dropTF", new()},
                    { "listSpecLimit", new() },
                    { "dropSpecLimit", new() }

                };

                int tableId = change.TableId;
                string oldValue = change.OldValue;
                int templateId = change.TemplateId;

                switch (change.NameType)
                {
                    case NameType.TemplateName:
                        switch (tableId)
                        {
                            case (int)TableType.TemplateFieldSpec: break;
                            // For a workflow table, the template rename targets the ids of live
                            // workflows of the template that carry the Edit bit.
                            case (int)TableType.WorkFlow:

                                List<int> ids = (await this.GetAllListAsync((WorkFlowEntity x) => x.TemplateId == templateId
                                                    && x.IsDelete == false
                                                    && (x.Filters & (int)CheckType.Edit) != 0,
                                                    x => x.Id)).ToList();

                                spec["writeTemplate"] = ids;
                                break;
                            case (int)TableType.WorkFlowActivity:
                                // Activity changes point at the template itself. Any other table
                                // points at its own TableId.
                                spec["writeTemplate"] = new List<int>() { templateId };
                                break;
                            default:
                                spec["writeTemplate"] = new List<int>() { tableId };
                                break;
                        }
                        break;
                    case NameType.StoryboardName: 
                        switch (tableId)
                        {
                            // Field spec changes leave writeTemplate empty, so the rename step
                            // skips them.
                            case (int)TableType.TemplateFieldSpec: break;
                            case (int)TableType.WorkFlow:

                                List<int> ids = (await this.GetAllListAsync((WorkFlowEntity x) => x.TemplateId == templateId
                                                    && x.IsDelete == false
                                                    && (x.Filters & (int)CheckType.Edit) != 0,
                                                    x => x.Id)).ToList();

                                spec["writeTemplate"] = ids;
                                break;
                            case (int)TableType.WorkFlowActivity:
                                spec["writeTemplate"] = new List<int>() { templateId };
                                break;
                            default:
                                spec["writeTemplate"] = new List<int>() { tableId };
                                break;
                        }
                        break;
                    case NameType.UseCaseName: break;
                    case NameType.ControlLabel: break;
                    // With a field spec table, only controls that have the Edit bit set are
                    // collected. With a workflow table, any live control with the old name is
                    // collected. Other tables leave the list empty.
                    case NameType.ControlName:
                        if(tableId == (int)TableType.TemplateFieldSpec)
                        {
                            spec["writeControl"] = await this.GetAllListAsync(
                                                            (ControlEntity x) => x.TemplateId == templateId
                                                            && x.Name == oldValue
                                                            && x.IsDelete == false
                                                            && (x.Filters & (int)CheckType.Edit) != 0,
                                                            x => x.Id);
                        }
                        else if (tableId == (int)TableType.WorkFlow)
                        {
                            spec["writeControl"] = (await this.GetAllListAsync(
                                                               (ControlEntity x) => x.TemplateId == templateId
                                                               && x.Name == oldValue
                                                               && x.IsDelete == false,
                                                               x => x.Id)).ToList();
                        }
                        break;
                    case NameType.ControlAlias: 
                        if (tableId == (int)TableType.TemplateFieldSpec)
                        {
                            spec["writeControl"] = await this.GetAllListAsync(
                                                            (ControlEntity x) => x.TemplateId == templateId
                                                            && x.Alias == oldValue
                                                            && x.IsDelete == false
                                                            && (x.Filters & (int)CheckType.Edit) != 0,
                                                            x => x.Id);
                        }
                        else if (tableId == (int)TableType.WorkFlow)
                        {
                            spec["writeControl"] = (await this.GetAllListAsync(
                                                               (ControlEntity x) => x.TemplateId == templateId
                                                               && x.Alias == oldValue
                                                               && x.IsDelete == false,
                                                               x => x.Id)).ToList();
                        }
                        break;
                    case NameType.StoredProcedureName:
                        if (tableId == (int)TableType.TemplateFieldSpec)
                        {
                            spec["writeSP"] = await this.GetAllListAsync(
                                                            (StoredProcedureEntity x) => x.TemplateId == templateId
                                                            && x.Name == oldValue
                                                            && x.IsDelete == false
                                                            && (x.Filters & (int)CheckType.Edit) != 0,
                                                            x => x.Id);
                        }
                        else if (tableId == (int)TableType.WorkFlow)
                        {
                            spec["writeSP"] = (await this.GetAllListAsync(
                                                               (StoredProcedureEntity x) => x.TemplateId == templateId
                                                               && x.Name == oldValue
                                                               && x.IsDelete == false,
                                                               x => x.Id)).ToList();
                        }
                        break;
                    case NameType.StoredProcedureAlias:
                        if (tableId == (int)TableType.TemplateFieldSpec)
                        {
                            spec["writeSP"] = await this.GetAllListAsync(
                                                            (StoredProcedureEntity x) => x.TemplateId == templateId
                                                            && x.Alias == oldValue
                                                            && x.IsDelete == false
                                                            && (x.Filters & (int)CheckType.Edit) != 0,
                                                            x => x.Id);
                        }
                        else if (tableId == (int)TableType.WorkFlow)
                        {
                            spec["writeSP"] = (await this.GetAllListAsync(
                                                               (StoredProcedureEntity x) => x.TemplateId == templateId
                                                               && x.Alias == oldValue
                                                               && x.IsDelete == false,
                                                               x => x.Id)).ToList();
                        }
                        break;
                    case NameType.RuleName: break;
                    // Name types with no case of their own fall through to collecting template
                    // field specs. These are stored under writeTFS, which the rename step does not
                    // read.
                    default:
                        if(tableId == (int)TableType.TemplateFieldSpec)
                        {
                            spec["writeTFS"] = await this.GetAllListAsync((TemplateFieldSpecEntity x) => x.TemplateId == templateId
                                                                            && x.Name == oldValue
                                                                            && x.IsDelete == false
                                                                            && (x.Filters & (int)CheckType.Edit) != 0,
                                                                            x => x.Id);
                        }
                        else if (tableId == (int)TableType.WorkFlow)
                        {
                            spec["writeTFS"] = (await this.GetAllListAsync((TemplateFieldSpecEntity x) => x.TemplateId == templateId
                                                                            && x.Name == oldValue
                                                                            && x.IsDelete == false,
                                                                            x => x.Id)).ToList();
                        }
                        break;
                }

                changeDictionary.Add(changeDictionary.Count, spec);
            }

            return changeDictionary;
        }

        /// <summary>
        /// Decides whether a control or procedure row may be renamed. The row's Filters must carry
        /// the Add or the Edit bit. On top of that, one of three things must hold: the change
        /// covers every live row of the template, the list limit holds a 0, or the drop and list
        /// limits share at least one entry. With Filters = Edit and full = false, listLimit = [3]
        /// and dropLimit = [3, 7] overlap, so the result is true. With listLimit = [] and dropLimit
        /// = [3], it is false.
        /// </summary>
        bool write(long filters, bool full, List<int> listLimit, List<int> dropLimit)
        {
            const long toAdd = (long)CheckType.Add, toEdit = (long)CheckType.Edit;

            return ((filters & toAdd) != 0 || (filters & toEdit) != 0)
                                                && (full || listLimit.Contains(0) || dropLimit.IntersectCount(listLimit) > 0);
        }

        /// <summary>
        /// Ids of all live controls of a template, used to judge whether a change covers every
        /// control.
        /// </summary>
        private async Task<List<int>> FullControls(int id) => await GetAllListAsync((ControlEntity x) => x.TemplateId == id && x.IsDelete == false, x => x.Id);


        /// <summary>
        /// Ids of all live stored procedures of a template, used the same way for procedures.
        /// </summary>
        private async Task<List<int>> FullSPs(int id) => await GetAllListAsync((StoredProcedureEntity x) => x.TemplateId == id && x.IsDelete == false, x => x.Id);
        #region Control
        /// <summary>
        /// Pages the controls matching predicate and then attaches linked workflow activity ids. It
        /// queries activities once for the whole page instead of once per control.
        /// </summary>
        public async Task<PagingResult<ControlEntity>> GetControlListAsync(ControlPagingRequest request, Expression<Func<ControlEntity, bool>> predicate)
        {
            var relationships = new Expression<Func<ControlEntity, object>>[]
            {
                x=>x.CheckPoint
            };

            PagingResult<ControlEntity> result = await this.GetPageAsync(request, predicate, relationships);

            List<int> ids = result.List.Select(item => item.Id).ToList();

            // Only activities of the same template whose ControlId is on this page are fetched.
            // The null check guards the .Value read.
            var predicateWorkFlowActivity = PredicateBuilder.New<WorkFlowActivityEntity>(x => x.TemplateId == request.TemplateId).And(x => x.ControlId != null && ids.Contains(x.ControlId.Value));
            List<WorkFlowActivityEntity> activityList = await this.GetAllListAsync(predicateWorkFlowActivity);

            result.List.ForEach(
                item =>
                {
                    // Only the first matching activity is attached, even if several point at the
                    // same control.
                    WorkFlowActivityEntity activity = activityList.Where(e => e.ControlId == item.Id).FirstOrDefault();
                    // Activities may be null on a loaded entity. It is set to an empty list so
                    // callers always get a list, possibly empty.
                    if(item.Activities == null)
                    {
                        item.Activities = new List<int>();
                    }
                    if (activity != null)
                    {
                        item.Activities.Add(activity.Id);
                    }
                    
                });

            return result;
        }
        #endregion

        #region StoredProcedure
        /// <summary>
        /// Same pattern as for controls, linked through InputStoredProcedureId instead of
        /// ControlId.
        /// </summary>
        public async Task<PagingResult<StoredProcedureEntity>> GetStoredProcedureListAsync(StoredProcedurePagingRequest request)
        {
            PagingResult<StoredProcedureEntity> result = await this.GetPageAsync(request, x => x.TemplateId == request.TemplateId);

            List<int> ids = result.List.Select(item => item.Id).ToList();

            var predicateWorkFlowActivity = PredicateBuilder.New<WorkFlowActivityEntity>(x => x.TemplateId == request.TemplateId).And(x => x.InputStoredProcedureId != null && ids.Contains(x.InputStoredProcedureId.Value));
            List<WorkFlowActivityEntity> activityList = await this.GetAllListAsync(predicateWorkFlowActivity);

            result.List.ForEach(
                item =>
                {
                    // As with controls, at most one activity id is added per procedure.
                    WorkFlowActivityEntity activity = activityList.Where(e => e.InputStoredProcedureId == item.Id).FirstOrDefault();
                    if (item.Activities == null)
                    {
                        item.Activities = new List<int>();
                    }
                    if (activity != null)
                    {
                        item.Activities.Add(activity.Id);
                    }

                });
            return result;
        }
        #endregion
    }
}
