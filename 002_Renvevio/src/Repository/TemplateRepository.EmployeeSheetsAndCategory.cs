/*
 * Serves data sheet, category and template field queries for a partial repository class. It pages
 * one employee's data sheets within a category, creates categories with a sequence number and path
 * derived from their siblings and parent, and builds a template's attribute resource with display
 * names and visibility flags. Every read goes through CurrentContext. A new category is only
 * passed to Add, so storing it depends on a later save by the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

using Microsoft.EntityFrameworkCore;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        #region CRUD
        public async Task<PagingResult<DataSheetEntity>> GetEmployeeDataSheetsAsync(int employeeId, int categoryId, string creator, int page, int pagesize, string keyword, bool eventsource)
        {
            var contextDataSheet = CurrentContext.Set<DataSheetEntity>().AsNoTracking();

            // Only these columns, plus the template's id and name, are loaded; every other
            // property of the returned entities keeps its default value.
            Expression<Func<DataSheetEntity, DataSheetEntity>> select = e => new DataSheetEntity() {
                Id = e.Id,
                Title = e.Title,
                Status = e.Status,
                FilesCount = e.FilesCount,
                LastEditUser = e.LastEditUser,
                LastEditDate = e.LastEditDate,
                Creator = e.Creator,
                CreationDate = e.CreationDate,
                DepartmentName = e.DepartmentName,
                FillInDate = e.FillInDate,
                FillInEmployeeName = e.FillInEmployeeName,
                Archived = e.Archived,
                Template = new TemplateEntity() { Id = e.Template.Id, Name = e.Template.Name }
            };

            // Sheets are filtered by employee and category, then sorted newest first;
            // FetchResultAsync cuts out the page from page and pagesize.
            return await FetchResultAsync(contextDataSheet.Where(e => e.FillInEmployeeId == employeeId && e.CategoryId == categoryId).Select(select).OrderByDescending(e => e.CreationDate), page, pagesize);
        }
        
        public async Task CreateCategoryAsync(CategoryEntity entity)
        {
            // Seq is one more than the highest Seq among Type 0 categories with the same ParentId.
            // Siblings with Seq 0 and 3 give 4. With no sibling the null result falls through to
            // 0, and Math.Max keeps the value at 0 or above.
            entity.Seq = Math.Max(0, (await CurrentContext.Set<CategoryEntity>().AsNoTracking().Where(e => e.ParentId == entity.ParentId && e.Type == 0).Select(e => new CategoryEntity() { Id = e.Id, Seq = e.Seq }).OrderByDescending(e => e.Seq).FirstOrDefaultAsync())?.Seq + 1 ?? 0);

            // The Id must be assigned before the path is built, because the path ends with this
            // Id.
            entity.Id = await CreateGenerator<CategoryEntity>().NextAsync();

            // A ParentId of 0 or more counts as a parent, so the path is the parent's FullPath, a
            // slash, then this Id; parent "3/7" with Id 12 gives "3/7/12".
            if(entity.ParentId >= 0) {
                entity.FullPath = (await CurrentContext.Set<CategoryEntity>().AsNoTracking().Where(e => e.Id == entity.ParentId && e.Type == 0).Select(e => new CategoryEntity() { Id = e.Id, FullPath = e.FullPath }).FirstOrDefaultAsync()).FullPath + "/" + entity.Id;
            }
            else {
                entity.FullPath = "/" + entity.Id;
            }

            // Trimming drops the leading slash of a root path, so a root with Id 5 is stored as
            // "5".
            entity.FullPath = entity.FullPath.Trim(new char[] { ' ', '/' });

            Add(entity);
        }
        #endregion

        public async Task<TemplateAttributeResource> GetTaskDesignateTemplatesAttributesAsync(int id, Func<TemplateEntity, TemplateAttributeResource> func)
        {
            var entity = await CurrentContext.Set<TemplateEntity>().Where(e => e.Id == id).Select(e => new TemplateEntity() {
                Id = e.Id, 
                DataFieldIds = e.DataFieldIds
            }).FirstOrDefaultAsync();

            // The caller's func builds the result from a template that has only Id and
            // DataFieldIds loaded.
            var result = func(entity);

            // The three fixed fields are appended so that the mapping lookups below have keys for
            // them.
            var dfIds = entity.GetDataFieldIds().Append(TemplateConstant.Fields.Rid).Append(TemplateConstant.Fields.Department).Append(TemplateConstant.Fields.LastEditUser);

            var mappings = await GetDataFieldDisplayNameMappingAsync(dfIds);

            result.RidDisplayName = mappings[TemplateConstant.Fields.Rid];
            result.DepartmentDisplayName = mappings[TemplateConstant.Fields.Department];
            result.LastEditUserDisplayName = mappings[TemplateConstant.Fields.LastEditUser];

            var fields = await CurrentContext.Set<DataFieldEntity>().Where(e => dfIds.Contains(e.Id)).ToDictionaryAsync(e => e.Id);

            fields.TryGetValue(TemplateConstant.Fields.Rid, out var rid);

            // A null Hide counts as not hidden, so the flag is false only when Hide is true.
            result.Rid = !rid.Hide.GetValueOrDefault();

            fields.TryGetValue(TemplateConstant.Fields.Informant, out var informant);

            // A field absent from the dictionary leaves this flag false.
            result.Informant = informant != null && !informant.Hide.GetValueOrDefault();

            fields.TryGetValue(TemplateConstant.Fields.Department, out var department);

            result.Department = !department.Hide.GetValueOrDefault();

            fields.TryGetValue(TemplateConstant.Fields.FillInData, out var fillInData);

            result.FillInData = fillInData != null && !fillInData.Hide.GetValueOrDefault();

            fields.TryGetValue(TemplateConstant.Fields.LastEditUser, out var lastEditUser);

            result.LastEditUser = !lastEditUser.Hide.GetValueOrDefault();

            fields.TryGetValue(TemplateConstant.Fields.LastEditDate, out var lastEdtiDate);

            result.LastEditDate = lastEdtiDate != null && !lastEdtiDate.Hide.GetValueOrDefault();

            return result;
        }
    }
}
