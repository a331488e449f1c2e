/*
 * Serves the data-specification tables through the EF Core context held in CurrentContext. Three
 * paged listings read the summary, serial and combo sets. Two lookups resolve a spec's id and
 * type, either passed in or read from a summary row, and return its field or source rows for Tree
 * and TableList specs. Serial specs are read with their rules, and writes keep a serial and its
 * summary row in step. On insert the serial id is drawn first so the summary and every rule can
 * point to it. A private builder turns a check entity into a SELECT DISTINCT syntax tree for one
 * table column.
 */
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    /// <summary>
    /// 数据规格仓储
    /// </summary>
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="localizer"></param>
        /// <param name="provider"></param>
        /// <param name="mappingContainer"></param>
        /// <param name="sqlAbstractSyntaxTree"></param>
        public DataSpecRepository(ILogger<DataSpecRepository> logger,
            IStringLocalizer localizer,
            IDbContextProvider provider,
            IPropertyMappingContainer mappingContainer,
            ISqlAbstractSyntaxTree sqlAbstractSyntaxTree)
            : base(logger, provider)
        {
            _localizer = localizer;
            _mappingContainer = mappingContainer;
            _sqlAbstractSyntaxTree = sqlAbstractSyntaxTree;
        }

        /// <summary>
        /// 数据规格
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<PagingResult<DataSpecSummaryEntity>> GetDataSpecList(DataSpecPagingRequest request)
        {
            // PageIndex is zero-based: with PageIndex 2 and PageSize 20, skip is 40 and the page
            // holds rows 41 to 60.
            int skip = request.PageIndex * request.PageSize;
            // The order is fixed before filtering and Skip/Take, so each page is cut from the same
            // descending-Id sequence.
            var query = this.CurrentContext.Set<DataSpecSummaryEntity>().AsNoTracking()
                .OrderByDescending(e => e.Id).AsQueryable();

            if (!string.IsNullOrWhiteSpace(request.Keywords))
            {
                // Keywords must equal Name exactly; this is not a substring search. Null, empty or
                // whitespace-only keywords leave the query unfiltered.
                query = query.Where(e => e.Name == request.Keywords);
            }

            // The rows and the total are two separate queries. Count runs on the filtered query
            // without Skip/Take, so it is the number of all matching rows, not the size of this
            // page.
            var result = query.Skip(skip).Take(request.PageSize).ToList();
            var count = Queryable.Count<DataSpecSummaryEntity>(query);

            // Both queries have already run synchronously, so the result is only wrapped in a
            // completed task.
            return await Task.FromResult(
                new PagingResult<DataSpecSummaryEntity>(request.PageIndex, request.PageSize, count, result));
        }

        /// <summary>
        /// 流水规格
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<PagingResult<DataSpecSerialEntity>> GetDataSpecSerialList(DataSpecPagingRequest request)
        {
            // Uses the same paging, ordering and exact-name filter as the summary listing, over
            // the serial set.
            int skip = request.PageIndex * request.PageSize;
            var query = this.CurrentContext.Set<DataSpecSerialEntity>().AsNoTracking()
                .OrderByDescending(e => e.Id).AsQueryable();

            if (!string.IsNullOrWhiteSpace(request.Keywords))
            {
                query = query.Where(e => e.Name == request.Keywords);
            }

            var result = query.Skip(skip).Take(request.PageSize).ToList();
            var count = Queryable.Count<DataSpecSerialEntity>(query);

            return await Task.FromResult(
                new PagingResult<DataSpecSerialEntity>(request.PageIndex, request.PageSize, count, result));
        }

        /// <summary>
        /// 组合规格
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<PagingResult<DataSpecComboEntity>> GetDataSpecComboList(DataSpecPagingRequest request)
        {
            // Uses the same paging, ordering and exact-name filter as the summary listing, over
            // the combo set.
            int skip = request.PageIndex * request.PageSize;
            var query = this.CurrentContext.Set<DataSpecComboEntity>().AsNoTracking()
                .OrderByDescending(e => e.Id).AsQueryable();

            if (!string.IsNullOrWhiteSpace(request.Keywords))
            {
                query = query.Where(e => e.Name == request.Keywords);
            }

            var result = query.Skip(skip).Take(request.PageSize).ToList();
            var count = Queryable.Count<DataSpecComboEntity>(query);

            return await Task.FromResult(
                new PagingResult<DataSpecComboEntity>(request.PageIndex, request.PageSize, count, result));
        }

        /// <summary>
        /// 规格字段
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public async Task<IList<TableColumnEntity>> GetDataSpecFieldAsync(System.Linq.Expressions.Expression<Func<DataSpecSummaryEntity, bool>> predicate,
            int id,
            int type)
        {
            var result = new List<TableColumnEntity>();

            // When predicate is null, id and type are used as given. Otherwise they are replaced
            // by the values from the first matching summary row.
            var specId  = id;
            var specType = type;

            if (null != predicate)
            {
                // The predicate is applied after the projection, so only Id, Type and SpecId carry
                // values when it is evaluated.
                var entity = await this.CurrentContext.Set<DataSpecSummaryEntity>().AsNoTracking().Select(e => new DataSpecSummaryEntity
                {
                    Id = e.Id,
                    Type = e.Type,
                    SpecId = e.SpecId
                }).FirstOrDefaultAsync(predicate);

                // If no summary row matches, both values fall back to 0, and the lookup then runs
                // with that type and owner.
                specId = entity?.SpecId ?? 0;
                specType = entity?.Type ?? 0;
            }

            IQueryable<TableColumnEntity> query = null;

            // The spec type selects the field table. A type that matches neither case leaves query
            // null, and an empty list is returned.
            switch ((DataSpecification)specType)
            {
                case DataSpecification.Tree:
                    // Only fields with a non-null Expression are returned, ordered by Seq and
                    // reduced to Id, Owner, Name and Seq.
                    query = this.CurrentContext.Set<DataSpecTreeFieldEntity>().AsNoTracking()
                        .Where(e => e.Owner == specId && e.Expression != null).OrderBy(e => e.Seq)
                        .Select(e => new TableColumnEntity { Id = e.Id, Owner = e.Owner, Name = e.Name, Seq = e.Seq });
                    break;
                case DataSpecification.TableList:
                    query = this.CurrentContext.Set<DataSpecListFieldEntity>().AsNoTracking()
                        .Where(e => e.Owner == specId && e.Expression != null).OrderBy(e => e.Seq)
                        .Select(e => new TableColumnEntity { Id = e.Id, Owner = e.Owner, Name = e.Name, Seq = e.Seq });
                    break;
            }

            if (null != query)
            {
                // AddRange enumerates the query, which executes it against the database at this
                // point.
                result.AddRange(query);
            }

            return result;
        }

        /// <summary>
        /// 规格源表
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public async Task<IList<TableSourceEntity>> GetDataSpecSourceAsync(System.Linq.Expressions.Expression<Func<DataSpecSummaryEntity, bool>> predicate,
            int id,
            int type)
        {
            var result = new List<TableSourceEntity>();

            var specId = id;
            var specType = type;

            // Resolves the spec id and type the same way as GetDataSpecFieldAsync. A predicate
            // that matches nothing yields 0 for both.
            if (null != predicate)
            {
                var entity = await this.CurrentContext.Set<DataSpecSummaryEntity>().AsNoTracking().Select(e => new DataSpecSummaryEntity
                {
                    Id = e.Id,
                    Type = e.Type,
                    SpecId = e.SpecId
                }).FirstOrDefaultAsync(predicate);

                specId = entity?.SpecId ?? 0;
                specType = entity?.Type ?? 0;
            }

            IQueryable<TableSourceEntity> query = null;

            // Source rows are filtered by owner only, with no ordering and no Expression check.
            // They are returned as whole entities typed as TableSourceEntity.
            switch ((DataSpecification)specType)
            {
                case DataSpecification.Tree:
                    query = this.CurrentContext.Set<DataSpecTreeSourceEntity>().AsNoTracking()
                        .Where(e => e.Owner == specId);
                    break;
                case DataSpecification.TableList:
                    query = this.CurrentContext.Set<DataSpecListSourceEntity>().AsNoTracking()
                        .Where(e => e.Owner == specId);
                    break;
            }

            if (null != query)
            {
                result.AddRange(query);
            }

            return result;
        }

        /// <summary>
        /// 流水规格
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<DataSpecSerialEntity> GetSerialEntityAsync(int id)
        {
            // This query omits AsNoTracking, unlike the others in this class, so the returned
            // serial is tracked by the context.
            var entity = await this.CurrentContext.Set<DataSpecSerialEntity>().AsQueryable().Where(e => e.Id == id)
                .FirstOrDefaultAsync();

            // Rules are loaded only for advanced serials. For a plain serial, Rules keeps whatever
            // value the entity gives it.
            if (null != entity && entity.Advanced)
            {
                entity.Rules = await this.CurrentContext.Set<DataSpecSerialRuleEntity>()
                    .Where(e => e.Owner == entity.Id).ToListAsync();
            }

            return entity;
        }

        /// <param name="predicate"></param>
        /// <returns></returns>
        public async Task<IList<DataSpecSerialEntity>> QuerySerialAsync(System.Linq.Expressions.Expression<Func<DataSpecSerialEntity, bool>> predicate)
        {
            // Loads all matching serials in one query, then all of their rules in a second query
            // using Contains on the owner ids. The rules are matched to serials in memory, so no
            // query runs per serial.
            var serial = await this.CurrentContext.Set<DataSpecSerialEntity>().AsNoTracking()
                .Where(predicate).OrderBy(e => e.Id).ToListAsync();

            if (serial.Any())
            {
                var serialIds = serial.Select(e => e.Id).ToList();

                var rules = await this.CurrentContext.Set<DataSpecSerialRuleEntity>().AsNoTracking()
                    .Where(e => serialIds.Contains(e.Owner)).OrderBy(e => e.Seq).ToListAsync();

                foreach (var item in serial)
                {
                    // Where keeps the Seq order of the rule list. A serial without rules gets an
                    // empty list rather than null.
                    item.Rules = rules.Where(e => e.Owner == item.Id).ToList();
                }
            }

            return serial;
        }

        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task PatchSerial(DataSpecSerialEntity entity)
        {
            // Finds the summary row through the link written by AddDataSpecSerial: SpecId holds
            // the serial id and Type matches the serial's type.
            var summaryEntity = await this.CurrentContext.Set<DataSpecSummaryEntity>()
                .Where(e => e.SpecId == entity.Id && e.Type == entity.Type).FirstOrDefaultAsync();

            // Copying the name keeps the summary listing in step with the renamed serial.
            summaryEntity.Name = entity.Name;

            this.Update(entity);
            this.Update(summaryEntity);
        }

        /// <summary>
        /// 流水规格
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task AddDataSpecSerial(DataSpecSerialEntity entity)
        {
            // Counts the ids this method draws from the serial generator: one for the serial and
            // one per rule when advanced. For example, three rules give 4.
            var count = 1;

            if (entity.Advanced && null != entity.Rules)
            {
                count += entity.Rules.Count;
            }

            var summaryGenerator = CreateGenerator<DataSpecSummaryEntity>(1);
            var serialGenerator = CreateGenerator<DataSpecSerialEntity>(count);

            // The serial id is taken before the summary is built because the summary's SpecId
            // refers to it.
            entity.Id = await serialGenerator.NextAsync();

            var summaryEntity = new DataSpecSummaryEntity
            {
                Id = await summaryGenerator.NextAsync(),
                Type = entity.Type,
                SpecId = entity.Id,
                Name = entity.Name
            };

            await this.AddAsync(summaryEntity);

            if (entity.Advanced && null != entity.Rules && entity.Rules.Any())
            {
                // SeqLength is copied from the first rule of type Sequence. If there is no such
                // rule, SeqLength is left as it is.
                var seqLength = entity.Rules.FirstOrDefault(e => e.Type == (int)SerialRuleType.Sequence);
                if (null != seqLength)
                {
                    entity.SeqLength = seqLength.SeqLength;
                }

                // All is used here as a loop. Its lambda returns true every time, so every rule
                // receives the next serial id and the serial as its owner.
                entity.Rules.All(e =>
                {
                    e.Id = serialGenerator.Next();
                    e.Owner = entity.Id;
                    return true;
                });

                await AddRangeAsync(entity.Rules);
            }

            await this.AddAsync(entity);
        }

        #region 字段

        /// <summary>
        /// Builds SELECT DISTINCT table.value FROM table, with an optional WHERE taken from the
        /// entity's AST package and an optional sort column. The table, value field and context
        /// lookups are each passed to Check.NotNull.
        /// </summary>
        private SelectStatement BuildQueryExpression(DataSpecCheckEntity entity)
        {
            var context = entity.Attribute<ExpressionContext>();
            Check.NotNull(context, nameof(context));

            //选择的表
            var sheet = context.Model.FirstOrDefault(e => e.Id == entity.TableId);
            Check.NotNull(sheet, nameof(sheet));

            //选择的值字段
            var valueField = sheet.Children.FirstOrDefault(e => e.Id == entity.ValueFieldId);
            Check.NotNull(valueField, nameof(valueField));

            //排序字段
            DataFieldEntity sortField = null;

            // A sort column is looked up only when SortFieldId is positive. An id that matches no
            // child leaves sortField null, and the statement is built without a sort column.
            if (entity.SortFieldId > 0)
            {
                sortField = sheet.Children.FirstOrDefault(e => e.Id == entity.SortFieldId);
            }

            // Table and column names go into the tree as unquoted identifiers.
            var tableName = new Identifier { Value = sheet.TableName, QuoteType = QuoteType.NotQuoted };
            var columnName = new Identifier { Value = valueField.Column, QuoteType = QuoteType.NotQuoted };

            // SELECT (DISTINCT) tableName.value FROM tableName
            // WHERE xx { "=","!=","<",">","<=",">=","like" } "ed" ORDER BY tableName.sheet ASC;

            var queryExpression = new QuerySpecification
            {
                UniqueRowFilter = UniqueRowFilter.Distinct,
                WhereClause = null,
                HavingClause = null
            };

            var astPackage = entity.AstPackage();
            // A WHERE clause is attached only when the package supplies one. Its condition is cast
            // to BooleanExpression.
            if (null != astPackage.Where)
            {
                queryExpression.WhereClause = new WhereClause
                {
                    SearchCondition = (BooleanExpression)astPackage.Where
                };
            }

            var tableReference = new TableReferenceExpression
            {
                This = false,
                TableId = sheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };

            // The FROM reference is a one-part name (table), while column references are two-part
            // names (table.column).
            tableReference.MultiPartIdentifier.Identifiers.Add(tableName);

            queryExpression.FromClause = new FromClause();
            queryExpression.FromClause.TableReferences.Add(tableReference);

            var columnReferenceExpression = new ColumnReferenceExpression
            {
                This = false,
                TableId = sheet.Id,
                ColumnId = valueField.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };

            columnReferenceExpression.MultiPartIdentifier.Identifiers.Add(tableName);
            columnReferenceExpression.MultiPartIdentifier.Identifiers.Add(columnName);

            // The value column is always the first select element, ahead of any sort column.
            queryExpression.SelectElements.Add(new SelectScalarExpression
            {
                Expression = columnReferenceExpression
            });

            if (null != sortField)
            {
                var sortColumnName = new Identifier { Value = sortField.Column, QuoteType = QuoteType.NotQuoted };
                var sortColumnReferenceExpression = new ColumnReferenceExpression
                {
                    This = false,
                    TableId = sheet.Id,
                    ColumnId = sortField.Id,
                    MultiPartIdentifier = new MultiPartIdentifier
                    {
                    }
                };

                sortColumnReferenceExpression.MultiPartIdentifier.Identifiers.Add(tableName);
                sortColumnReferenceExpression.MultiPartIdentifier.Identifiers.Add(sortColumnName);

                // The sort column is also added to the select list, because with DISTINCT an ORDER
                // BY expression must appear in the select list. Distinctness then applies to the
                // value and sort pair.
                queryExpression.SelectElements.Add(new SelectScalarExpression
                {
                    Expression = sortColumnReferenceExpression,
                });

                // Only Ascending or Descending produce an ORDER BY. Any other SortOrder value
                // keeps the sort column in the select list but leaves the rows unordered.
                if (entity.SortOrder == (int)Renvevio.DomainModels.SortOrder.Ascending || entity.SortOrder == (int)Renvevio.DomainModels.SortOrder.Descending)
                {
                    // Maps the domain sort value onto the syntax tree's sort order, with
                    // Descending as the only value that yields descending.
                    var sortOrder = entity.SortOrder == (int)Renvevio.DomainModels.SortOrder.Descending ? SortOrder.Descending : SortOrder.Ascending;
                    var sortElement = new ExpressionWithSortOrder
                    {
                        Expression = sortColumnReferenceExpression,
                        SortOrder = sortOrder
                    };

                    queryExpression.OrderByClause = new OrderByClause();
                    queryExpression.OrderByClause.OrderByElements.Add(sortElement);
                }
            }

            return new SelectStatement
            {
                QueryExpression = queryExpression
            };
        }

        private readonly Stopwatch _stopwatch = new Stopwatch();
        #endregion
    }
}
