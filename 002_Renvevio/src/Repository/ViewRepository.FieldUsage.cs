/*
 * Three private helpers each report whether a field of a given sheet is still referenced,
 * returning a message that names the first referencing combo spec, list spec or write formula, or
 * an empty string when none is found. Matching uses field ids or the text token "[sheet].[field]"
 * inside filter and expression strings.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    internal partial class ViewRepository : RepositoryBase, IViewRepository
    {
        /// <summary>
        /// 检查字段是否被下拉规范引用了
        /// </summary>
        /// <param name="field">字段</param>
        private async Task<string> CheckUsingFieldInOneDataSpecCombo(DataFieldEntity field, DataSheetEntity sheet)
        {
            // A combo matches when its value or sort field id is this field, or when its Filter
            // contains the token, for example "[Orders].[Qty]" for sheet Orders and field Qty.
            // Only Id and Name are projected.
            var combo = await CurrentContext.Set<DataSpecComboEntity>().AsNoTracking()
                .Where(e => e.ValueFieldId == field.Id || e.SortFieldId == field.Id || e.Filter.Contains(string.Format("[{0}].[{1}]", sheet.Name, field.Name)))
                .Select(e => new DataSpecComboEntity()
                {
                    Id = e.Id,
                    Name = e.Name
                }).AsNoTracking().FirstOrDefaultAsync();

            // An empty string means no combo references the field.
            return combo != null ? $"下拉规范[{ combo.Name}]中引用了[{field.Name}]" : string.Empty;
        }

        /// <summary>
        /// 检查字段是否被列表规范引用了
        /// </summary>
        /// <param name="field">字段</param>
        private async Task<string> CheckUsingFieldInOneDataSpecList(DataFieldEntity field, DataSheetEntity sheet)
        {
            // First looks for a list column whose Expression contains the token and takes the
            // owning list's id.
            var owner = await CurrentContext.Set<DataSpecListFieldEntity>().AsNoTracking()
                .Where(e => e.Expression.Contains(string.Format("[{0}].[{1}]", sheet.Name, field.Name))).Select(e => e.Owner).FirstOrDefaultAsync();

            var query = CurrentContext.Set<DataSpecListEntity>().AsNoTracking();

            // A nonzero owner restricts the search to that list. Otherwise the lists' own Filter
            // text is searched for the token instead.
            if (owner != 0)
                query = query.Where(e => e.Id == owner);
            else
                query = query.Where(e => e.Filter.Contains(string.Format("[{0}].[{1}]", sheet.Name, field.Name)));

            var entity = await query.Select(e => new
                DataSpecListEntity()
            {
                Id = e.Id,
                Name = e.Name
            }).AsNoTracking().FirstOrDefaultAsync();

            // Empty when neither a column expression nor a list filter uses the field.
            return entity != null ? $"列表规范[{entity.Name}]中引用了[{field.Name}]" : string.Empty;
        }

        /// <summary>
        /// 检查字段是否被写公式引用了
        /// </summary>
        /// <param name="field">字段</param>
        private async Task<string> CheckUsingFieldInOneRelayFormula(DataFieldEntity field, DataSheetEntity sheet)
        {
            // Same two-step lookup as the list helper: formula field expressions first, then
            // formula filters.
            var owner = await CurrentContext.Set<WriteFormulaFieldEntity>()
                .Where(e => e.Expression.Contains(string.Format("[{0}].[{1}]", sheet.Name, field.Name))).Select(e => e.Owner).FirstOrDefaultAsync();

            var query = CurrentContext.Set<WriteFormulaEntity>().AsNoTracking();

            if (owner != 0)
                query = query.Where(e => e.Id == owner);
            else
                query = query.Where(e => e.Filter.Contains(string.Format("[{0}].[{1}]", sheet.Name, field.Name)));

            var entity = await query.Select(e => new
                WriteFormulaEntity()
            {
                Id = e.Id,
                Name = e.Name
            }).AsNoTracking().FirstOrDefaultAsync();

            // Returns the formula's name in the message, or empty when nothing matched.
            return entity != null ? $"中间数据表[{entity.Name}]中引用了[{field.Name}]" : string.Empty;
        }
    }
}
