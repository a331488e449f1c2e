/*
 * Returns one page of data sheets that are not deleted, optionally limited to one table id,
 * ordered by OrderNo, each with its own non-deleted fields attached in OrderNo order. The total is
 * counted over every matching sheet, and the fields are loaded with one extra query per sheet on
 * the page.
 */
using Zennemex.Renvevio;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Repository;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        public async Task<PagingResult<DataSheetEntity>> GetSheetPagingAsync(SheetPagingRequest request)
        {
            PagingResult<DataSheetEntity> result = new PagingResult<DataSheetEntity>
            {
                Result = new List<DataSheetEntity>()
            };

            IQueryable<DataSheetEntity> query = DbContext.DataSheetEntity.Where(c => c.IsDeleted == false);

            // A null TablelId leaves the query spanning sheets of every table.
            if (request.TablelId != null)
            {
                query = query.Where(c => c.TablelId == request.TablelId);
            }

            // Counted before Skip and Take, so Total gives the full match count rather than the
            // page size.
            result.Total = await query.CountAsync();

            // With Skip 20 and PageSize 10, this returns the 21st to 30th sheets by OrderNo.
            var data = await query.OrderBy(c => c.OrderNo)
                         .Skip((int)request.Skip)
                         .Take(request.PageSize)
                         .ToListAsync();
            foreach (var item in data)
            {
                var fields = await DbContext.DataFieldEntity.Where(c => c.DataSheetId == item.Id && c.IsDeleted == false)
                    .OrderBy(c => c.OrderNo)
                    .ToListAsync();
                // Fields are appended to whatever DataFields the loaded sheet already holds.
                item.DataFields.AddRange(fields);
                result.Result.Add(item);
            }

            return result;
        }
    }
}
