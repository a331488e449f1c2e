/*
 * Pages through data sheets that pass the owner, id, type and name filters, then loads the field
 * rows of the sheets on that page in a single query and hangs them on each sheet as Children. The
 * request's ChildType chooses which fields are loaded and how much of each is read. For ChildType
 * 3 the fields also get a Link flag from hyperlink relations, and some reserved master-sheet
 * columns take their id, Hide and Query from the stored rows. When Limit is given, the page is
 * returned in Limit's order.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Caching.Memory;
using EPPlus = OfficeOpenXml;
using System.Linq.Expressions;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        /// <summary>
        /// A reserved column takes the stored field's id and its Hide and Query settings.
        /// </summary>
        private static void RefineReservedField(DataFieldEntity reserved, DataFieldEntity stored)
        {
            reserved.Id = stored.Id;
            reserved.Hide = stored.Hide;
            reserved.Query = stored.Query;
        }

        /// <summary>
        /// Returns one page of sheets plus the total count of matching sheets. Child fields are
        /// fetched only for the sheet ids on that page, so an empty page gives an empty list with
        /// no field query.
        /// </summary>
        public async Task<PagingResult<DataSheetEntity>> GetDataTableAsync(SheetPagingRequest request)
        {
            // Rows with Owner 0 or below are never returned, whatever the request holds.
            IQueryable<DataSheetEntity> tableQuery = CurrentContext.Set<DataSheetEntity>()
                .AsNoTracking()
                .Where(s => s.Owner > 0);

            if (request.Owner != null && request.Owner.Length > 0)
            {
                if (request.Owner.Length == 1)
                {
                    var ownerId = request.Owner.First();
                    tableQuery = tableQuery.Where(s => s.Owner == ownerId);
                }
                else
                {
                    // The min/max bounds go together with Contains, so the result is the same as
                    // Contains alone. For example, Owner [7,3,9] gives 3 <= Owner <= 9 and Owner
                    // in {7,3,9}.
                    var minOwnerId = request.Owner.OrderBy(e => e).First();
                    var maxOwnerId = request.Owner.OrderBy(e => e).Last();
                    tableQuery = tableQuery.Where(s => s.Owner >= minOwnerId && s.Owner <= maxOwnerId && request.Owner.Contains(s.Owner));
                }
            }

            // 워크시트 ID로 조회
            if (request.Limit != null && request.Limit.Length > 0)
            {
                if (request.Limit.Length == 1)
                {
                    var sheetId = request.Limit.First();
                    tableQuery = tableQuery.Where(s => s.Id == sheetId);
                }
                else
                {
                    var minId = request.Limit.OrderBy(e => e).First();
                    var maxId = request.Limit.OrderBy(e => e).Last();
                    tableQuery = tableQuery.Where(s => s.Id >= minId && s.Id <= maxId && request.Limit.Contains(s.Id));
                }
            }

            // 마스터/테이블
            if (request.Type != -1)
            {
                // A Type of -1 turns this filter off.
                tableQuery = tableQuery.Where(s => s.Type == request.Type);
            }

            // 검색
            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                tableQuery = tableQuery.Where(s => s.Name.Contains(request.Filter));
            }

            // Ordering by Owner then Seq before Skip/Take keeps the pages in a fixed order from
            // one call to the next.
            tableQuery = tableQuery.OrderBy(s => s.Owner).ThenBy(s => s.Seq);

            // Exclude sheet details
            if (!request.Detail)
            {
                // Without Detail only these six properties are filled, and all the other sheet
                // properties keep their defaults.
                tableQuery = tableQuery.Select(s => new DataSheetEntity()
                {
                    Id = s.Id,
                    Owner = s.Owner,
                    TableName = s.TableName,
                    Name = s.Name,
                    Type = s.Type,
                    Hide = s.Hide
                });
            }

            // The count is taken after all filters but before paging, so it reports every matching
            // sheet and not just this page.
            var totalRecords = await tableQuery.CountAsync();
            // Pages are 1-based: PageIndex 3 with PageSize 20 skips 40 rows and takes 20. A
            // PageIndex of 0 or less is clamped to a skip of 0.
            var sheets = await tableQuery.Skip(Math.Max(0, (request.PageIndex - 1) * request.PageSize))
                .Take(request.PageSize)
                .ToListAsync();

            // Sorted ascending so that First and Last give the id range used to bound the field
            // query.
            var tables = sheets.Select(s => s.Id).OrderBy(e => e).ToList();
            if (tables.Any())
            {
                var minTableId = tables.First();
                var maxTableId = tables.Last();

                IQueryable<DataFieldEntity> fieldQuery = EntityQuery<DataFieldEntity>(false)
                    .Where(e => e.Owner >= minTableId && e.Owner <= maxTableId);
                // A single id needs only the range test, because min equals max.
                if (tables.Count > 1)
                {
                    fieldQuery = fieldQuery.Where(e => tables.Contains(e.Owner));
                }
                fieldQuery = fieldQuery.OrderBy(e => e.Owner).ThenBy(e => e.Seq);

                Expression<Func<DataFieldEntity, DataFieldEntity>>? refineFieldQuery = null;
                if (!request.Detail)
                    refineFieldQuery = e => new DataFieldEntity() { Id = e.Id, Owner = e.Owner, Column = e.Column, Name = e.Name, DataType = e.DataType, BaseType=e.BaseType, ExtType=e.ExtType, NormalizedId = e.NormalizedId };

                List<DataFieldEntity> fields = new List<DataFieldEntity>();
                switch (request.ChildType)
                {
                    case 1:
                        int index = 2;
                        int colIndex = 4;
                        // With index 2 and colIndex 4, this keeps NormalizedId 0, 1 and anything
                        // above 4. It drops negative values and 2, 3 and 4.
                        fieldQuery = fieldQuery.Where(e => (e.NormalizedId >= 0 && e.NormalizedId < index) || e.NormalizedId > colIndex);
                        if (refineFieldQuery != null)
                            fieldQuery = fieldQuery.Select(refineFieldQuery);
                        // IgnoreQueryFilters turns off the context's global query filters for this
                        // query only. Rows those filters would hide can therefore appear here.
                        fields = await fieldQuery.IgnoreQueryFilters().ToListAsync();
                        break;
                    // 예약 필드 포함
                    case 2:
                        if (refineFieldQuery != null)
                            fieldQuery = fieldQuery.Select(refineFieldQuery);
                        fields = await fieldQuery.ToListAsync();
                        // Unlike case 3, which passes false, this branch passes true.
                        await AddDataSpecToField(fields, true);
                        break;
                    case 3:
                        // The relation lookup is keyed on the Owner of the first sheet on the
                        // page. Sheets is non-empty here because tables had ids.
                        var templateId = sheets.First().Owner;
                        IQueryable<TemplateHyperLinkRelationEntity> linkQuery = CurrentContext.Set<TemplateHyperLinkRelationEntity>()
                            .AsNoTracking()
                            .Where(e => e.TemplateId == templateId)
                            .Select(e => new TemplateHyperLinkRelationEntity() { FieldId = e.FieldId })
                            .Distinct();

                        // This is a left join: every field is kept, and Link is true only when at
                        // least one relation row matched its Id.
                        var queryWithLink = from f in fieldQuery
                                            join l in linkQuery on f.Id equals l.FieldId into linkGroup
                                            from item in linkGroup.DefaultIfEmpty()
                                            select new DataFieldEntity
                                            {
                                                Id = f.Id,
                                                Owner = f.Owner,
                                                Column = f.Column,
                                                Name = f.Name,
                                                BaseType = f.BaseType,
                                                DataType = f.DataType,
                                                DispScale = f.DispScale,
                                                NormalizedId = f.NormalizedId,
                                                Hide = f.Hide,
                                                OrderBy = f.OrderBy,
                                                Query = f.Query,
                                                ShowDateTime = f.ShowDateTime,
                                                PhonePageHide = f.PhonePageHide,
                                                PhonePreviewHide = f.PhonePreviewHide,
                                                Link = item.FieldId != null
                                            };
                        fields = await queryWithLink.ToListAsync();
                        await AddDataSpecToField(fields, false);
                        break;
                    // Any other ChildType loads no fields, so every sheet gets an empty Children
                    // list.
                    default:
                        break;
                }

                foreach (var sheet in sheets)
                {
                    // Each sheet receives only the fields whose Owner is its own Id.
                    sheet.Children = fields.Where(e => e.Owner == sheet.Id).OrderBy(e => e.Seq).ToList();
                }

                if (request.ChildType == 3)
                {
                    // This runs before the loop below, which changes only those Children that
                    // already carry one of the listed NormalizedId values.
                    AddReservedFields(sheets);

                    var masterTables = sheets.Where(e => e.Type == (int)DataSheetType.Master).Select(e => e.Id);
                    // Stored rows of the master sheets on this page with NormalizedId above 0,
                    // read with query filters off. They supply the id, Hide and Query values
                    // copied into the reserved columns.
                    var fieldsInMastertTable = await EntityQuery<DataFieldEntity>(false)
                        .IgnoreQueryFilters()
                        .Where(e => masterTables.Contains(e.Owner) && e.NormalizedId > 0)
                        .OrderBy(e => e.Owner).ThenBy(e => e.NormalizedId)
                        .Select(e => new DataFieldEntity()
                        {
                            Id = e.Id,
                            Owner = e.Owner,
                            NormalizedId = e.NormalizedId,
                            Hide = e.Hide,
                            Query = e.Query
                        })
                        .AsNoTracking().ToListAsync();

                    // Only these NormalizedId values are copied from the stored rows. Any other
                    // reserved column keeps what it already has.
                    int[] index = { 1, 5, 6, 7, 8, 10 };
                    foreach (var entity in sheets.Where(e => e.Type == (int)DataSheetType.Master))
                    {
                        // ToDictionary throws if one master sheet has two stored fields with the
                        // same NormalizedId.
                        var index2Field = fieldsInMastertTable.Where(e => e.Owner == entity.Id)
                            .ToDictionary(e => e.NormalizedId, e => e);

                        foreach (var item in index)
                        {
                            if (index2Field.TryGetValue(item, out DataFieldEntity? field1st))
                            {
                                // Only the first child with a matching NormalizedId is updated.
                                var col = entity.Children.FirstOrDefault(e => e.NormalizedId == item);
                                if (col != null && field1st != null)
                                    RefineReservedField(col, field1st);
                            }
                        }
                    }
                }

                // This reorders the page to follow Limit. For example, Limit [12,5,12] on a page
                // holding sheets 5 and 12 gives [12,5]. Repeated ids are dropped, and ids not on
                // the page are skipped. The total count is not changed.
                if (request.Limit?.Length > 0 && sheets.Any())
                {
                    List<DataSheetEntity> t = new List<DataSheetEntity>();

                    foreach (var id in request.Limit.Distinct())
                    {
                        var tmp = sheets.FirstOrDefault(e => e.Id == id);
                        if (tmp != null)
                        {
                            t.Add(tmp);
                        }
                    }
                    sheets = t;
                }
            }

            // The reported total may be larger than the number of sheets returned, since it counts
            // every page.
            return new PagingResult<DataSheetEntity>(request.PageIndex, request.PageSize, totalRecords, sheets);
        }
    }
}
