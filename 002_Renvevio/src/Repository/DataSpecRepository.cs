/*
 * Parses a data spec check entity's filter text into a syntax tree, compresses and decompresses
 * that tree, translates it back into filter text, and runs the entity's query against the
 * database. ParseEntityAsync loads the sheet and field model for the entity's table, builds a
 * context, stores it on the entity, and fills the entity's package with the resolved filter and a
 * built query. The compress, reverse and execution methods all read that package.
 * CheckCheckEntityAstCommandAsync also needs the context that ParseEntityAsync stored. Parse
 * failures and execution exceptions come back as message strings, not as thrown exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Zennemex.Renvevio.Sql.Ast;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Options;
using Renvevio.Request;

namespace Renvevio.Repository
{
    /// <inheritdoc cref="IDataSpecRepository" />
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        /// <summary>
        /// Supplies the localized messages that ParseEntityAsync returns when the filter fails to
        /// parse or names an unknown identifier.
        /// </summary>
        private readonly IStringLocalizer _localizer;
        private readonly IPropertyMappingContainer _mappingContainer;
        /// <summary>
        /// Provides the parser, resolver, translator, context factory and reference-field
        /// extraction used below.
        /// </summary>
        private readonly ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;

        /// <inheritdoc />
        public async Task<string> ParseEntityAsync(DataSpecCheckEntity entity)
        {
            // A SourceType of 0 clears any parsed state and returns null, the success value,
            // without loading sheets or parsing.
            if (entity.SourceType == 0)
            {
                // DataSpecCheckEntity not parsed yet
                // clear data spec check entity
                entity.AstFilter = null;
                entity.AstQuery = null;
                entity.ReferenceFields = string.Empty;
                return null;
            }

            // Starting a stopwatch that is already running has no effect, so timestart records the
            // elapsed time so far and each timecost is measured from this call.
            _stopwatch.Start();
            var timestart = _stopwatch.ElapsedMilliseconds;
            var timecost = timestart;

            #region construct parsing context

            // These projections load only the sheet and field columns that the parsing model
            // needs.
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheet = p => new DataSheetEntity()
            {
                Id = p.Id,
                Owner = p.Owner,
                Type = p.Type,
                TableName = p.TableName,
                Name = p.Name
            };

            Expression<Func<DataFieldEntity, DataFieldEntity>> field = p => new DataFieldEntity()
            {
                Id = p.Id,
                Owner = p.Owner,
                BaseType = p.BaseType,
                Column = p.Column,
                Name = p.Name,
                NormalizedId = p.NormalizedId
            };

            // Loads the template sheets whose Id equals the entity's TableId, together with their
            // fields.
            var sheets = await GetTemplateSheetAndFieldsAsync(e => e.Id == entity.TableId, sheet, field);

            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(sheets);

            // Stores the context on the entity; CheckCheckEntityAstCommandAsync later reads it
            // back as its ExpressionContext attribute.
            entity.WithAttribute(context);

            timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Prepare datasheets data of context finished, count=[{sheets.Count}]," +
                                   $"timecost=[{timecost}ms]");

            #endregion

            #region parse data spec filter

            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                // Parses the text as a search condition; a null result means a syntax failure,
                // reported as a localized message naming the filter expression.
                var where = _sqlAbstractSyntaxTree.Parser.Parse(entity.Filter, (int)ParserRuleType.SearchCondition, _logger);
                if (where == null)
                {
                    return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                }

                // The resolver binds identifiers against the sheets in the context;
                // ReportUnknownIdentifier returns non-null when a name could not be bound, and
                // that name goes into the returned message.
                var unknowns = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(where));
                var unknown = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(unknowns);
                if (unknown != null)
                {
                    return _localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", unknown);
                }

                // The filter is stored only after both parsing and resolution succeed; a blank
                // filter leaves Where as it was.
                entity.AstPackage().Where = where;
            }

            #endregion

            #region parse query select

            // The query is built whether or not a filter was given.
            entity.AstPackage().Query = BuildQueryExpression(entity);

            #endregion

            timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse check entity finished, timecost=[{timecost}ms]");

            // A null return tells the caller parsing succeeded.
            return null;
        }

        /// <inheritdoc />
        public async Task ReverseUpdateEntityAsync(DataSpecCheckEntity entity, IExpressionTreeReverseTranslator translator)
        {
            // Without a package there is nothing to translate back, so RawFilter is left
            // unchanged.
            var package = entity.AstPackage();
            if (package.IsNull())
            {
                _logger.LogDebug("CheckEntity id = {1}, expression package is empty, reverse process skipped", entity.Id);
                return;
            }

            // Looks up sheets through the stored reference field string; if none match, it falls
            // back to the same template lookup by TableId that ParseEntityAsync uses.
            var sheets = await GetSheetAndFieldsAsync(new[] {entity.ReferenceFields});
            if (!sheets.Any())
            {
                // import from template
                Expression<Func<DataSheetEntity, DataSheetEntity>> sheet = p => new DataSheetEntity()
                {
                    Id = p.Id,
                    Owner = p.Owner,
                    Type = p.Type,
                    TableName = p.TableName,
                    Name = p.Name
                };

                Expression<Func<DataFieldEntity, DataFieldEntity>> field = p => new DataFieldEntity()
                {
                    Id = p.Id,
                    Owner = p.Owner,
                    BaseType = p.BaseType,
                    Column = p.Column,
                    Name = p.Name,
                    NormalizedId = p.NormalizedId
                };

                sheets = await GetTemplateSheetAndFieldsAsync(e => e.Id == entity.TableId, sheet, field);
            }

            // The translator needs the sheets to map resolved nodes back to sheet and field names.
            translator.DataSheets = sheets;

            if (package.Where != null)
            {
                // Only the filter is turned back into text; the query part is not.
                entity.RawFilter = translator.Translate(package.Where);
                _logger.LogDebug("CheckEntity id = {1}, reverse filter expression {2}", entity.Id, entity.RawFilter);
            }
        }

        /// <inheritdoc />
        public void FormatEntityOutput(DataSpecCheckEntity entity)
        {
            // Strips HTML labels from RawFilter before the entity is returned for display.
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
        }

        /// <inheritdoc />
        public async Task CompressEntityAsync(DataSpecCheckEntity entity)
        {
            // APIs to extract reference fields
            IExpressionInfo info = entity.ExpressionInfo();

            // ReferenceFields is extracted before the query part is compressed; if Query is not a
            // SqlFragment, ReferenceFields keeps its previous value.
            if (info.AstPackage().Query is SqlFragment fragment)
            {
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(fragment);
                _logger.LogDebug("CheckEntity id = {1}, extract reference field {2}", entity.Id, entity.ReferenceFields);
            }

            SqlAbstractSyntaxTree.CompressExpression(info, ExpressionPart.Query);
            // The work is synchronous; awaiting a completed task keeps the async signature.
            await Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task DecompressEntityAsync(DataSpecCheckEntity entity, int part)
        {
            IExpressionInfo info = entity.ExpressionInfo();
            // The int is cast to ExpressionPart with no range check here.
            SqlAbstractSyntaxTree.DecompressExpression(info, (ExpressionPart) part);
            await Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task<string> CheckCheckEntityAstCommandAsync(DataSpecCheckEntity entity)
        {
            string error = null;
            var select = entity.AstPackage().Query as SelectStatement;
            // Requires the package query to be a SelectStatement whose body is a
            // QuerySpecification.
            Check.NotNull(select, nameof(select));
            var query = select.QueryExpression as QuerySpecification;
            Check.NotNull(query, nameof(query));
            // The original ordering and paging are saved so the finally block can put them back
            // after the probe.
            var oldPagination = query.OffsetClause;
            var oldOrderBy = query.OrderByClause;
            // Ordering by the first column and fetching one row from offset 0 limits the probe to
            // at most a single row.
            query.OrderByClause = new OrderByClause()
            {
                OrderByElements = new List<ExpressionWithSortOrder>()
                {
                    new ExpressionWithSortOrder()
                    {
                        Expression = new IntegerLiteral(){Value = "1"}
                    }
                }
            };
            query.OffsetClause = new OffsetClause()
            {
                OffsetExpression = new IntegerLiteral() {Value = "0"},
                FetchExpression = new IntegerLiteral() {Value = "1"}
            };

            // Fails unless ParseEntityAsync already stored the context on this entity.
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, nameof(expContext));
            expContext.WithOption(new ExpressionContextOption(false,
                false, false));

            _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                // Every command parameter, keyed by its invariant name, is mapped to the same
                // ParameterValueProvider object.
                var parameters =
                    DbContextProvider.CreateParameterObject(
                        command.Parameters.ToDictionary(e => e.InvariantName, e => (object) expContext
                            .ParameterValueProvider));
                using var dataReader = await command.ExecuteReaderAsync(parameters);
                // Reading one row is enough: success means no exception was thrown, and any
                // exception message becomes the returned error.
                await dataReader.ReadAsync();
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            finally
            {
                // Restoring the saved clauses keeps the probe from changing the stored query tree.
                query.OrderByClause = oldOrderBy;
                query.OffsetClause = oldPagination;
            }

            return error;
        }

        /// <inheritdoc />
        public async Task<Tuple<DataTable, string>> GetCheckEntityAstOutputAsync(DataSpecCheckEntity entity,
            DataSpecPagingRequest request)
        {
            string error = null;
            var select = entity.AstPackage().Query as SelectStatement;
            var query = select.QueryExpression as QuerySpecification;
            // Clearing TOP and OFFSET makes the query return every row; this change to the
            // entity's query is not undone.
            query.TopRowFilter = null;
            query.OffsetClause = null;

            BooleanExpression bindingWhere = null;
            var where = query.WhereClause;
            // By default only the entity's own table is loaded into the model.
            Expression<Func<DataSheetEntity, bool>> predicate = p => p.Id == entity.TableId;
            TemplateFieldSpecEntity fieldSpec = null;
            // fetch consultant data and add binding consultant where
            if (request.FieldId > 0)
            {
                fieldSpec = await CurrentContext.Set<TemplateFieldSpecEntity>()
                    .AsNoTracking()
                    .Select(p => new TemplateFieldSpecEntity()
                    {
                        Id = p.Id,
                        TemplateId = p.TemplateId,
                        TableId = p.TableId,
                        SpecId = p.SpecId,
                        SpecType = p.SpecType,
                        SpecFilter = p.SpecFilter,
                        SpecAstFilter = p.SpecAstFilter
                    })
                    .FirstOrDefaultAsync(e => e.Id == request.FieldId);
            }
            else
            {
                fieldSpec = request.FieldSpecObject as TemplateFieldSpecEntity;
            }

            bool correctBindingFilter = false;
            if (fieldSpec != null)
            {
                #region 数据需求绑定
                // Binding filter sources are tried in order: a built expression object, then the
                // compressed SpecAstFilter, then the SpecFilter text.
                var specFilter = fieldSpec.SpecFilterObject as BooleanExpression;
                if (specFilter != null)
                {
                    bindingWhere = specFilter;
                }
                else if (fieldSpec.SpecAstFilter != null)
                {
                    var sqlExpressions =
                        _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(fieldSpec
                            .SpecAstFilter);
                    bindingWhere = sqlExpressions?.Where;
                }
                else if (!string.IsNullOrEmpty(fieldSpec.SpecFilter))
                {
                    bindingWhere =
                        _sqlAbstractSyntaxTree.Parser.Parse(fieldSpec.SpecFilter,
                            (int)ParserRuleType.SearchCondition) as BooleanExpression;
                    // A parse failure is only logged; bindingWhere stays null, so no binding
                    // condition is added.
                    if (bindingWhere == null)
                    {
                        _logger.LogWarning("Can not parse filter expression as BooleanExpression, filter=[" + fieldSpec.SpecFilter + "]");
                    }
                    // Only a filter parsed from text is marked for identifier resolution below;
                    // the other two forms are used as they are.
                    correctBindingFilter = true;
                }
                #endregion

                if (bindingWhere != null)
                {
                    // Widens the model to the entity's table plus every sheet whose Owner equals
                    // the field spec's TemplateId.
                    predicate = p => p.Id == entity.TableId || p.Owner == fieldSpec.TemplateId;
                }
            }

            // your sheet meta data is initialized before any rule
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheet = p => new DataSheetEntity()
            {
                Id = p.Id,
                Owner = p.Owner,
                Type = p.Type,
                TableName = p.TableName,
                Name = p.Name
            };

            Expression<Func<DataFieldEntity, DataFieldEntity>> field = p => new DataFieldEntity()
            {
                Id = p.Id,
                Owner = p.Owner,
                BaseType = p.BaseType,
                Column = p.Column,
                Name = p.Name,
                NormalizedId = p.NormalizedId
            };

            var tp = await GetTemplateSheetAndFieldsAsync(predicate, sheet, field);

            // Builds a fresh context rather than reusing the one ParseEntityAsync stored on the
            // entity.
            var expContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(tp);
            if (bindingWhere != null)
            {
                if (correctBindingFilter)
                {
                    var ambiguity = _sqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(bindingWhere));
                    // Unresolved identifiers are only logged (the first one), and execution still
                    // goes ahead.
                    if (ambiguity != null && ambiguity.Any())
                    {
                        _logger.LogWarning($"Unrecognized expression fragment:{ambiguity.First()}");
                    }
                }

                // Both sides are wrapped in parentheses so an OR inside either one cannot bind
                // across the join; an existing condition A OR B with binding C becomes (A OR B)
                // joined with (C).
                if (where != null)
                {
                    // append condition
                    var and = new BooleanBinaryExpression()
                    {
                        TokenId = 7,
                        FirstExpression = new BooleanParenthesisExpression() {Expression = where.SearchCondition},
                        SecondExpression = new BooleanParenthesisExpression() {Expression = bindingWhere}
                    };
                    where.SearchCondition = and;
                }
                else
                {
                    // With no existing WHERE clause, the binding condition becomes the whole
                    // clause.
                    query.WhereClause = new WhereClause() {SearchCondition = bindingWhere};
                }
            }

            expContext.WithOption(new ExpressionContextOption(false,
                false, false));
            _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);

            // 将其当作参数
            if (request.FieldId > 0 && !string.IsNullOrWhiteSpace(request.Param))
            {
                // When the spec was loaded by id and a parameter is given, the parameter is added
                // as a row source on the provider; whether the add succeeded is ignored.
                expContext.ParameterValueProvider.TryAddRowSource(request.Param, out _);
            }

            var dataTable = new DataTable();
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                var parameters =
                    DbContextProvider.CreateParameterObject(
                        command.Parameters.ToDictionary(e => e.InvariantName, e => (object) expContext
                            .ParameterValueProvider));
                using var dataReader = await command.ExecuteReaderAsync(parameters);
                // Loads every row of the reader into the table; if execution fails, the table is
                // returned empty or partly filled together with the message.
                dataTable.Load(dataReader.DbDataReader);
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            // A tuple is always returned; error is null on success.
            return new Tuple<DataTable, string>(dataTable, error);
        }

        public async Task<IEnumerable<object>> GetDataSpecCheckNodeData(DataSpecCheckEntity entity)
        {
            // Only SourceType 0 entities have node data: their active nodes are grouped by Item
            // and the distinct Items are ordered by each group's highest Seq, so X with Seq 1 and
            // 5 and Y with Seq 3 give Y, X. Any other SourceType yields an empty sequence.
            var data = entity.SourceType == 0
                ? await CurrentContext.Set<DataSpecCheckNodeEntity>()
                    .AsNoTracking()
                    .Where(e => e.Owner == entity.Id && e.State)
                    .GroupBy(e => e.Item)
                    .OrderBy(e => e.Max(t => t.Seq)).Select(e => e.Key).ToListAsync()
                : Enumerable.Empty<string>();

            return data;
        }
    }
}
