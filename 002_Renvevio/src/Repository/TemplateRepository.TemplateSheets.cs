/*
 * Builds one page of data sheets from optional filters on type, owning template, sheet id and
 * name, ordered by template, Seq and Id. When Detail is set, a second query loads the fields for
 * every sheet on the page, and they are split among the sheets in memory.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class TemplateRepository
    {
        /// <summary>
        /// One page of sheets, by type (-1 any), templates (Owner), sheet ids (Limit) and name
        /// filter, in template and sheet order; with Detail each sheet carries its fields (of
        /// base type ChildType when it is above 0).
        /// </summary>
        public async Task<PagingResult<DataSheetEntity>> GetTemplateSheets(SheetPagingRequest request)
        {
            var query = CurrentContext.Set<DataSheetEntity>().AsNoTracking();
            // A Type of -1 turns off the type filter.
            if (request.Type != -1)
            {
                query = query.Where(e => e.Type == request.Type);
            }
            // A null or empty array skips its filter, so it does not match nothing.
            if (request.Owner?.Length > 0)
            {
                var owners = request.Owner;
                query = query.Where(e => owners.Contains(e.Owner));
            }
            if (request.Limit?.Length > 0)
            {
                var limit = request.Limit;
                query = query.Where(e => limit.Contains(e.Id));
            }
            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                query = query.Where(e => e.Name.Contains(request.Filter));
            }
            // Id breaks ties in Seq, which keeps page boundaries stable between calls.
            query = query.OrderBy(e => e.Owner).ThenBy(e => e.Seq).ThenBy(e => e.Id);

            // The total counts every matching sheet before paging.
            var total = await query.CountAsync();
            // PageIndex 3 with PageSize 20 skips 40 rows, and a PageIndex of 0 or below clamps the
            // skip to 0.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var sheets = await query.Skip(skip).Take(request.PageSize).ToListAsync();

            if (request.Detail && sheets.Count > 0)
            {
                var ids = sheets.Select(e => e.Id).ToList();
                // One query loads the fields for all sheets on the page.
                var fields = CurrentContext.Set<DataFieldEntity>().AsNoTracking().Where(e => ids.Contains(e.Owner));
                if (request.ChildType > 0)
                {
                    fields = fields.Where(e => e.BaseType == request.ChildType);
                }
                // Sorting before grouping keeps each sheet's fields in Seq, Id order.
                var list = await fields.OrderBy(e => e.Seq).ThenBy(e => e.Id).ToListAsync();
                foreach (var sheet in sheets)
                {
                    // A sheet with no matching fields gets an empty list.
                    sheet.Children = list.Where(e => e.Owner == sheet.Id).ToList();
                }
            }
            return new PagingResult<DataSheetEntity>(request.PageIndex, request.PageSize, total, sheets);
        }
    }
}
