/*
 * Stores query formulas with their columns, sources and relations through Entity Framework, and
 * turns their text expressions into SQL syntax trees that can be checked and run.
 * ParseQueryFormulaEntityAsync parses the filter, having, exec condition, column and relation
 * texts against the loaded sheets. It stores the ASTs on the entity together with the expression
 * context. CheckQueryFormulaExpression and GetQueryFormulaEntityAstOutputAsync then translate
 * those trees in RunAsync and read the result into a DataTable. ReverseQueryFormulaEntityAsync
 * turns the trees back into display text, and CompressEntityAsync and DecompressEntityAsync
 * convert between the trees and their stored form.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;

namespace Renvevio.Repository
{
    internal class QueryFormulaRepository : RepositoryBase, IQueryFormulaRepository
    {
        /// <summary>
        /// Supplies the parser, resolver, translator and builders that every parse, check, run and
        /// reverse step in this repository goes through.
        /// </summary>
        private readonly ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;
        /// <summary>
        /// Builds the user-facing error messages that the parse and check methods return in place
        /// of throwing.
        /// </summary>
        private readonly IStringLocalizer _localizer;

        public QueryFormulaRepository(ILogger<QueryFormulaRepository> logger, IDbContextProvider provider,
            ISqlAbstractSyntaxTree sqlAbstractSyntaxTree, IStringLocalizer localizer) : base(logger, provider)
        {
            _sqlAbstractSyntaxTree = sqlAbstractSyntaxTree;
            _localizer = localizer;
        }

        public async Task<PagingResult<QueryFormulaEntity>> GetQueryFormulaListAsync(Expression<Func<QueryFormulaEntity, bool>> predicate, FormulaPagingRequest request)
        {
            // The count is taken on the filtered query before ordering and paging, so the total
            // covers every match rather than one page.
            var query = EntityQuery<QueryFormulaEntity>(false).Where(predicate);
            var totalCount = await query.CountAsync();
            // The requested page size is capped, so a request for more than
            // NotificationConsts.MaxCountInPage rows gets that maximum; the capped value is also
            // what the result reports.
            var pageSize = Math.Min(NotificationConsts.MaxCountInPage, request.PageSize);
            var result = await query.OrderBy(e => e.Seq).PagingQuery(request.PageIndex, pageSize).ToListAsync();
            return new PagingResult<QueryFormulaEntity>(request.PageIndex, pageSize, totalCount, result);
        }

        public async Task<QueryFormulaEntity> GetQueryFormulaEntityAsync(int id, bool tracking = false)
        {
            // The children are loaded in three extra queries only when the formula exists; a
            // missing id returns null with no child lists set.
            var entity = await EntityQuery<QueryFormulaEntity>(tracking).Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity != null)
            {
                entity.Columns = await EntityQuery<QueryFormulaFieldEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync();
                entity.Sources = await EntityQuery<QueryFormulaSourceEntity>(tracking).Where(e => e.Owner == id).ToListAsync();
                entity.Relations = await EntityQuery<QueryFormulaRelationEntity>(tracking).Where(e => e.Owner == id).ToListAsync();
            }
            return entity;
        }

        /// <summary>
        /// Copies the current sheet and field names onto the sources, relations and columns.
        /// </summary>
        public async Task SynchronizeUpdateEntityAsync(QueryFormulaEntity entity)
        {
            // Uses the source tables as well as the owner's own sheets, so sources pointing at
            // sheets of another owner still get their names refreshed.
            var limit = entity.Sources?.Select(e => e.TableId).ToList() ?? new List<int>();
            var sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner || limit.Contains(e.Id), null, null, true);
            if (entity.Sources != null)
            {
                SyncUpdateTableName(sheets, entity.Sources, entity.Relations);
            }
            var fields = sheets.SelectMany(e => e.Children).ToList();
            foreach (var column in entity.Columns ?? new List<QueryFormulaFieldEntity>())
            {
                // Columns whose FieldId no longer matches a loaded field keep the names they
                // already had.
                var field = fields.FirstOrDefault(e => e.Id == column.FieldId);
                if (field != null)
                {
                    column.FieldName = field.Column;
                    column.FieldNativeName = field.Name;
                }
            }
        }

        public async Task AddQueryFormula(QueryFormulaEntity entity)
        {
            // The generator is sized for the formula itself plus every child, for example 1 + 3
            // columns + 2 sources + 1 relation = 7 ids.
            var idGen = CreateGenerator<QueryFormulaEntity>(1 + (entity.Columns?.Count ?? 0) + (entity.Sources?.Count ?? 0) + (entity.Relations?.Count ?? 0));
            // The formula takes the first id, so each child's Owner can be set to it before the
            // children are added.
            entity.Id = await idGen.NextAsync();
            // All is used only to run the assignment on each element; the lambda returns true so
            // the walk never stops early.
            entity.Columns?.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
            entity.Sources?.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
            entity.Relations?.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
            // Null or empty child lists are skipped, so AddRangeAsync only ever receives lists
            // with items.
            foreach (var children in new IEnumerable<object>[] { entity.Columns, entity.Sources, entity.Relations })
            {
                if (children != null && children.Any())
                {
                    await AddRangeAsync(children);
                }
            }
            // The new formula goes last among its owner's formulas: with existing Seq values 0..4
            // it gets 5, and with none the null max becomes -1 and it gets 0.
            entity.Seq = (await CurrentContext.Set<QueryFormulaEntity>().Where(e => e.Owner == entity.Owner).MaxAsync(e => (int?)e.Seq) ?? -1) + 1;
            await AddAsync(entity);
        }

        public async Task DeleteQueryFormula(QueryFormulaEntity entity)
        {
            // The children are read as id-only stubs, so their full rows are not loaded just to
            // delete them.
            RemoveRange(CurrentContext.Set<QueryFormulaFieldEntity>().Where(e => e.Owner == entity.Id).Select(e => new QueryFormulaFieldEntity { Id = e.Id }));
            RemoveRange(CurrentContext.Set<QueryFormulaSourceEntity>().Where(e => e.Owner == entity.Id).Select(e => new QueryFormulaSourceEntity { Id = e.Id }));
            RemoveRange(CurrentContext.Set<QueryFormulaRelationEntity>().Where(e => e.Owner == entity.Id).Select(e => new QueryFormulaRelationEntity { Id = e.Id }));
            Remove(entity);
            _logger.LogInformation($"delete 1 entity {typeof(QueryFormulaEntity)},identity = {entity.Id}");
            await Task.CompletedTask;
        }

        public async Task UpdateQueryFormula(QueryFormulaEntity entity)
        {
            // Null lists become empty, so UpdateChildrenAsync deletes every stored child of that
            // kind instead of failing.
            entity.Columns ??= new List<QueryFormulaFieldEntity>();
            entity.Sources ??= new List<QueryFormulaSourceEntity>();
            entity.Relations ??= new List<QueryFormulaRelationEntity>();
            // Only children with id 0 are new and need an id, so the generator is sized by
            // counting those.
            var idGen = CreateGenerator<QueryFormulaEntity>(entity.Columns.Count(e => e.Id == 0) + entity.Sources.Count(e => e.Id == 0) + entity.Relations.Count(e => e.Id == 0));

            await UpdateChildrenAsync(entity.Id, entity.Columns, e => e.Id, (e, id) => { e.Id = id; e.Owner = entity.Id; }, id => new QueryFormulaFieldEntity { Id = id }, idGen);
            await UpdateChildrenAsync(entity.Id, entity.Sources, e => e.Id, (e, id) => { e.Id = id; e.Owner = entity.Id; }, id => new QueryFormulaSourceEntity { Id = id }, idGen);
            await UpdateChildrenAsync(entity.Id, entity.Relations, e => e.Id, (e, id) => { e.Id = id; e.Owner = entity.Id; }, id => new QueryFormulaRelationEntity { Id = id }, idGen);

            var entry = Update(entity);
            // Creation user and date are left out of the update, so the stored values survive even
            // when the incoming entity lacks them.
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;
        }

        /// <summary>
        /// Stored children missing from the list are deleted, known ones updated and new ones (id 0)
        /// added with fresh ids.
        /// </summary>
        private async Task UpdateChildrenAsync<T>(int owner, IList<T> children, Func<T, int> key, Action<T, int> assign, Func<int, T> stub, IValueGenerator<int> idGen) where T : class
        {
            // Works on any child type by reading its Owner and Id columns by name through
            // EF.Property, so every T passed here must have both.
            var origin = await CurrentContext.Set<T>().Where(e => EF.Property<int>(e, "Owner") == owner).Select(e => EF.Property<int>(e, "Id")).ToListAsync();
            // For example, stored ids {5, 6, 7} and incoming ids {6, 0}: 5 and 7 are removed as
            // id-only stubs, 6 is updated and the id-0 child is added.
            RemoveRange(origin.Except(children.Select(key).Where(id => id != 0)).Select(stub));
            UpdateRange(children.Where(e => origin.Contains(key(e))));
            // The list of additions is made before ids are assigned; afterwards the new children
            // no longer have id 0.
            var adds = children.Where(e => key(e) == 0).ToList();
            if (adds.Any())
            {
                adds.ForEach(e => assign(e, idGen.Next()));
                await AddRangeAsync(adds);
            }
        }

        public async Task UpdateQueryFormulaSeq(QueryFormulaEntity entity)
        {
            // The other formulas of the same owner are loaded as id-and-Seq stubs in their current
            // order, leaving out the one being moved.
            var records = await CurrentContext.Set<QueryFormulaEntity>().Where(e => e.Owner == entity.Owner && e.Id != entity.Id).OrderBy(e => e.Seq).Select(e => new QueryFormulaEntity { Id = e.Id, Seq = e.Seq }).ToListAsync();
            var idx = 0;
            // A negative position is clamped to 0, so the moved formula then goes first.
            entity.Seq = Math.Max(0, entity.Seq);
            foreach (var record in records)
            {
                // The slot equal to the target position is skipped, leaving that number free for
                // the moved formula; others are renumbered without gaps.
                if (idx == entity.Seq)
                {
                    idx++;
                }
                record.Seq = idx++;
                CurrentContext.Entry(record).Property(e => e.Seq).IsModified = true;
            }
            // For example, with three other formulas and target 1 they become 0, 2, 3 and the
            // formula keeps 1; with target 10 they become 0, 1, 2 and the formula is capped at 3.
            entity.Seq = Math.Min(idx, entity.Seq);
            CurrentContext.Entry(entity).Property(e => e.Seq).IsModified = true;
        }

        public async Task PatchQueryFormulaAsync(int id, int state)
        {
            // Attaches a stub holding only the id, and marks only State as modified, so that
            // column alone is included when the context saves; any non-zero state becomes true.
            var entity = new QueryFormulaEntity { Id = id, State = state != 0 };
            Attach(entity);
            CurrentContext.Entry(entity).Property(e => e.State).IsModified = true;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Runs the parsed query with at most one row; the message is null when it runs.
        /// </summary>
        public async Task<Tuple<string, DataTable>> CheckQueryFormulaExpression(QueryFormulaEntity entity, UserContext profile)
        {
            // Needs the context and parsed query that ParseQueryFormulaEntityAsync stores on the
            // entity, so it must run after a successful parse.
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, "expContext");
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, "select");
            var query = select.QueryExpression as QuerySpecification;
            Check.NotNull(query, "query");

            // The entity's own clauses are kept so the finally block can restore them; the query
            // tree is changed in place only for this one check.
            var oldPagination = query.OffsetClause;
            var oldOrderBy = query.OrderByClause;
            // An offset/fetch clause needs an ORDER BY, so a constant ordering on the first column
            // is added only when the query has none.
            query.OrderByClause ??= new OrderByClause
            {
                OrderByElements = new List<ExpressionWithSortOrder> { new ExpressionWithSortOrder { Expression = new IntegerLiteral { Value = "1" } } }
            };
            // Fetching one row from offset 0 checks that the SQL runs without reading the full
            // result.
            query.OffsetClause = new OffsetClause
            {
                OffsetExpression = new IntegerLiteral { Value = "0" },
                FetchExpression = new IntegerLiteral { Value = "1" }
            };
            try
            {
                var dataTable = await RunAsync(query, expContext, 0, null);
                return Tuple.Create<string, DataTable>(null, dataTable);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check query formula command");
                // A failure to run the query is turned into a localized message with an empty
                // table instead of an exception.
                return Tuple.Create<string, DataTable>(_localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message), new DataTable());
            }
            finally
            {
                query.OffsetClause = oldPagination;
                query.OrderByClause = oldOrderBy;
            }
        }

        public async Task<string> ParseQueryFormulaEntityAsync(QueryFormulaEntity entity)
        {
            entity.Columns ??= new List<QueryFormulaFieldEntity>();
            entity.Sources ??= new List<QueryFormulaSourceEntity>();
            entity.Relations ??= new List<QueryFormulaRelationEntity>();
            var templates = await LoadSheetsAsync(entity);
            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(templates);
            entity.WithAttribute(context);
            string error;

            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                // The text is split at the first "having", matched in any case: "a > 1 HAVING
                // sum(b) > 2" gives the filter "a > 1" and the having part "HAVING sum(b) > 2",
                // keyword included.
                var text = entity.Filter.Trim(' ', '\t', '\r', '\n');
                var idx = text.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                var filter = idx != -1 ? text.Substring(0, idx).TrimEnd(' ', '\t', '\r', '\n') : text;
                var having = idx != -1 ? text.Substring(idx) : string.Empty;
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // Parsing stops at the first error and returns its message; ASTs already set
                    // on the entity by earlier steps stay there.
                    if ((error = Parse(context, filter, "筛选条件表达式", out var ast)) != null) return error;
                    entity.AstPackage().Where = ast;
                }
                if (!string.IsNullOrWhiteSpace(having))
                {
                    if ((error = Parse(context, having, "Having表达式", out var ast)) != null) return error;
                    entity.AstPackage().Having = ast;
                }
            }

            if (!string.IsNullOrWhiteSpace(entity.ExecFilter))
            {
                if ((error = Parse(context, entity.ExecFilter, "执行条件表达式", out var ast)) != null) return error;
                entity.AstPackage().Condition = ast;
            }

            for (var idx = 0; idx < entity.Columns.Count; idx++)
            {
                var column = entity.Columns[idx];
                if (string.IsNullOrEmpty(column.Expression))
                {
                    continue;
                }
                // Column texts are parsed with the select-list element rule rather than the rule
                // Parse uses, so aliases and output forms are accepted.
                var ast = _sqlAbstractSyntaxTree.Parser.Parse(column.Expression, p => p.select_list_elem(), _logger);
                if (ast == null)
                {
                    // The message names the column by its 1-based position, so the first column is
                    // reported as number 1.
                    return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{idx + 1}个输出表达式");
                }
                if ((error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(_sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(ast)))) != null)
                {
                    return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{idx + 1}个输出表达式", error);
                }
                column.AstPackage().Expression = ast;
            }

            for (var idx = 0; idx < entity.Relations.Count; idx++)
            {
                var relation = entity.Relations[idx];
                if (!string.IsNullOrEmpty(relation.Condition))
                {
                    if ((error = Parse(context, relation.Condition, $"第{idx + 1}个表联合条件", out var ast)) != null) return error;
                    relation.AstPackage().Condition = ast;
                }
            }

            // The FROM part is built only when there are sources, and only from the sheets those
            // sources reference.
            if (entity.Sources.Any())
            {
                var limit = entity.Sources.Select(e => e.TableId).ToList();
                entity.AstPackage().From = _sqlAbstractSyntaxTree.BuildFromExpression(new List<TableRelationEntity>(entity.Relations), new List<TableSourceEntity>(entity.Sources), templates.Where(e => limit.Contains(e.Id)).ToList(), entity.Id);
            }
            // The full query is built last, since it is assembled from the WHERE, HAVING, column
            // and FROM parts set above.
            entity.AstPackage().Query = _sqlAbstractSyntaxTree.BuildQueryExpression(entity);
            _sqlAbstractSyntaxTree.BuildCondition(entity);
            return null;
        }

        private string Parse(ExpressionContext context, string text, string part, out SqlFragment ast)
        {
            // A null tree means the text failed to parse; otherwise its identifiers are resolved
            // against the context's sheets, and the first unknown one is reported.
            ast = _sqlAbstractSyntaxTree.Parser.Parse(text, 2, _logger);
            if (ast == null)
            {
                return _localizer.GetString(LoggingEvents.ParseExpressionFailed, part);
            }
            string error;
            if ((error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(_sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(ast)))) != null)
            {
                return _localizer.GetString(LoggingEvents.UnknownIdentifier, part, error);
            }
            return null;
        }

        public async Task ReverseQueryFormulaEntityAsync(QueryFormulaEntity entity, IExpressionTreeReverseTranslator translator)
        {
            // The sheets named in the stored reference fields are used first; when none are found,
            // the same sheets the parser would load are used instead.
            var sheets = await GetSheetAndFieldsAsync(new[] { entity.ReferenceFields });
            if (!sheets.Any())
            {
                sheets = await LoadSheetsAsync(entity);
            }
            translator.DataSheets = sheets;

            if (entity.AstPackage().Where != null || entity.AstPackage().Having != null)
            {
                var where = translator.Translate(entity.AstPackage().Where);
                var having = translator.Translate(entity.AstPackage().Having);
                // The having text is added after translator.HavingFragment only when it is not
                // empty; otherwise RawFilter is the where text alone.
                entity.RawFilter = string.IsNullOrEmpty(having) ? where : where + translator.HavingFragment + having;
            }
            foreach (var column in entity.Columns ?? new List<QueryFormulaFieldEntity>())
            {
                // Only scalar select elements are translated back; any other column expression, or
                // none, gives an empty string.
                column.RawExpression = column.AstPackage().Expression is SelectScalarExpression expression ? translator.Translate(expression.Expression) : string.Empty;
            }
            foreach (var relation in entity.Relations ?? new List<QueryFormulaRelationEntity>())
            {
                relation.RawCondition = relation.AstPackage().Condition is BooleanExpression expression ? translator.Translate(expression) : string.Empty;
            }
            if (entity.Sources != null)
            {
                SyncUpdateTableName(sheets, entity.Sources, entity.Relations);
            }
        }

        public async Task CompressEntityAsync(QueryFormulaEntity entity)
        {
            // Reference fields are taken from the full query tree before the trees are compressed,
            // and only when a query tree exists.
            if (entity.AstPackage().Query is SqlFragment fragment)
            {
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(fragment);
            }
            _sqlAbstractSyntaxTree.CompressExpression(entity.ExpressionInfo(), ExpressionPart.All);
            await Task.CompletedTask;
        }

        public void FormatEntityOutput(QueryFormulaEntity entity)
        {
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
            if (entity.Relations?.Any() == true)
            {
                // All only walks the list here; each lambda returns true so every relation and
                // column is processed.
                entity.Relations.All(e => { e.RawCondition = RemoveHtmlLabel(e.RawCondition); return true; });
            }
            if (entity.Columns?.Any() == true)
            {
                entity.Columns.All(e => { e.RawExpression = RemoveHtmlLabel(e.RawExpression); return true; });
            }
        }

        public async Task DecompressEntityAsync(QueryFormulaEntity entity, int part)
        {
            // The integer is cast straight to ExpressionPart, so callers pass the numeric value of
            // the part they want decompressed.
            _sqlAbstractSyntaxTree.DecompressExpression(entity.ExpressionInfo(), (ExpressionPart)part);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Each output column with a target field is matched by position with the result column;
        /// the first value that can't be converted to the field's type is reported.
        /// </summary>
        public async Task<string> CheckQueryFormulaTypeMapping(QueryFormulaEntity entity, DataTable dataTable)
        {
            // Only columns with a parsed or text expression count, and their order gives the
            // result column at the same position.
            var outputs = (entity.Columns ?? new List<QueryFormulaFieldEntity>()).Where(e => e.AstPackage().Expression != null || !string.IsNullOrEmpty(e.Expression)).ToList();
            var ids = outputs.Select(e => e.FieldId).ToList();
            var fields = await CurrentContext.Set<DataFieldEntity>().AsNoTracking().Where(e => ids.Contains(e.Id)).ToListAsync();
            // The loop stops at the shorter of the two lists, so extra outputs or extra result
            // columns are not checked.
            for (var i = 0; i < outputs.Count && i < dataTable.Columns.Count; i++)
            {
                var field = fields.FirstOrDefault(e => e.Id == outputs[i].FieldId);
                // Only base types 2, 3, 4 and 7 are checked, as int, decimal, DateTime and bool;
                // other types and columns without a matching field are skipped.
                var type = field?.BaseType switch
                {
                    2 => typeof(int),
                    3 => typeof(decimal),
                    4 => typeof(DateTime),
                    7 => typeof(bool),
                    _ => null
                };
                if (type == null)
                {
                    continue;
                }
                foreach (DataRow row in dataTable.Rows)
                {
                    var value = row[i];
                    if (value == null || value is DBNull)
                    {
                        continue;
                    }
                    try
                    {
                        Convert.ChangeType(value, type);
                    }
                    catch (Exception)
                    {
                        // Returns on the first value that fails to convert, naming that field;
                        // null and DBNull values are never checked.
                        return _localizer.GetString(LoggingEvents.FillOutputTypeInvalId, field.Name);
                    }
                }
            }
            return null;
        }

        public async Task<Tuple<DataTable, string>> GetQueryFormulaEntityAstOutputAsync(QueryFormulaEntity entity, UserContext profile, JObject param)
        {
            // The master part is decompressed only when the query tree is not already in memory.
            if (entity.AstPackage().Query == null)
            {
                _sqlAbstractSyntaxTree.DecompressExpression(entity.ExpressionInfo(), ExpressionPart.Master);
            }
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, "select");
            // A fresh context is built from the sheets on every call and stored on the entity,
            // replacing any context from an earlier parse.
            var expContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(await LoadSheetsAsync(entity));
            entity.WithAttribute(expContext);
            try
            {
                var dataTable = await RunAsync(select.QueryExpression, expContext, 0, param);
                return Tuple.Create(dataTable, (string)null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to execute query formula command");
                return Tuple.Create(new DataTable(), (string)_localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message));
            }
        }

        private async Task<DataTable> RunAsync(SqlFragment query, ExpressionContext expContext, int recordId, JToken param)
        {
            // Options and the variable plugin are set before translation because Translate fills
            // the context's command builder from them.
            expContext.WithOption(new ExpressionContextOption(false, true, true));
            expContext.WithTranslatorPlugin(new ExpressionVariableTranslator(recordId));
            _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);
            var dataTable = new DataTable();
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                // Every command parameter gets the same value provider from the context, keyed by
                // the parameter's name.
                var parameters = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                // Dependencies are prepared only once the command is built, and the finally block
                // cleans them up even when preparation or execution throws.
                await expContext.PrepareCommandDependencies(recordId, param);
                // The reader is disposed when the method leaves this block, after DataTable.Load
                // has read all rows.
                using var dataReader = await command.ExecuteReaderAsync(parameters);
                dataTable.Load(dataReader.DbDataReader);
            }
            finally
            {
                await expContext.CleanupCommandDependencies();
            }
            return dataTable;
        }

        private Task<IList<DataSheetEntity>> LoadSheetsAsync(QueryFormulaEntity entity)
        {
            var limit = entity.Sources?.Select(e => e.TableId).ToList() ?? new List<int>();
            // The formula's own table is added to the source tables, so its sheet loads even when
            // it is not a source.
            limit.Add(entity.TableId);
            // Only the sheet and field columns listed in the projections are read, which is all
            // that parsing and reversing use.
            return GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner || limit.Contains(e.Id), e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            }, e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                FieldLength = e.FieldLength,
                Scale = e.Scale,
                NormalizedId = e.NormalizedId,
                SpecId = e.SpecId,
                SpecType = e.SpecType
            }, true);
        }
    }
}
