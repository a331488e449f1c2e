/*
 * Turns a combined-view definition into SQL syntax trees and back again. ParseEntityAsync loads
 * the sheets and fields that the expressions can reference and parses each source filter, split
 * into WHERE and HAVING parts, and each output expression against that model. It then recurses
 * into child views and builds the combined query, returning a localized error string or null for
 * success. CheckViewCombineEntityAstCommandAsync relies on the query and context that the parse
 * attached to the entity, and test-runs the query with a temporary one-row limit.
 * CompressEntityAsync and DecompressEntityAsync move the trees to and from stored binary fields,
 * and ReverseUpdateEntityAsync regenerates raw text from the trees. A shared _stopwatch times
 * these steps for the log messages.
 */
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.Repository
{
    partial class ViewRepository : RepositoryBase, IViewRepository
    {
        /// <summary>
        /// Returns the sheet with its fields in Seq order, filling each field's DbType from the
        /// live table's reported column types. Returns null when no sheet has the id.
        /// </summary>
        public async Task<DataSheetEntity> GetViewStructureAsync(int id)
        {
            // This no-tracking projection loads only the four listed columns, so every other
            // property of the returned entity stays at its default.
            var datasheet = await CurrentContext.Set<DataSheetEntity>()
                .AsNoTracking()
                .Where(e => e.Id == id)
                .Select(e => new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName
                }).FirstOrDefaultAsync();
            if (datasheet == null)
            {
                return null;
            }
            // The Seq ordering fixes the order of Children, and only Id, Name and Column are
            // loaded for each field.
            var fields = await CurrentContext.Set<DataFieldEntity>()
                .AsNoTracking()
                .Where(e => e.Owner == id)
                .OrderBy(e => e.Seq)
                .Select(e => new DataFieldEntity
                {
                    Id = e.Id,
                    Name = e.Name,
                    Column = e.Column
                }).ToListAsync();

            // The connection is opened on the context's own connection and closed after reading.
            var conn = (DbContextProvider.Context.Database.GetDbConnection());
            await conn.OpenAsync();

            // Keys are case-insensitive so a field's Column matches the reported COLUMNNAME
            // regardless of case. When a name is reported twice, the last DATATYPE read wins.
            IDictionary<string, string> columnMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            await using var command = conn.CreateCommand();
            {
                // The provider name chooses the dialect of the schema query for the sheet's table,
                // and the result set it returns must expose COLUMNNAME and DATATYPE columns.
                var sb = BuildViewStructureCommand(DbContextProvider.DatabaseProviderName,
                    datasheet.TableName, default);
                command.CommandText = sb.ToString();
                command.CommandType = CommandType.Text;
                var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    columnMapping[reader["COLUMNNAME"].ToString()] = reader["DATATYPE"].ToString();
                }
                reader.Close();
                await conn.CloseAsync();
            }

            foreach (var r in fields)
            {
                // Both lookups must succeed and the factory must be non-null, otherwise the field
                // keeps its current DbType. For example, a column whose reported type name is
                // absent from _lazyDbType is left unchanged.
                if (columnMapping.TryGetValue(r.Column, out string value)
                    && _lazyDbType.Value.TryGetValue(value, out var func) && func != default)
                {
                    r.DbType = func();
                }
            }

            datasheet.Children = fields;
            return datasheet;
        }

        /// <summary>
        /// Returns null on success, or a localized message for the first expression that fails.
        /// After a failure, trees already attached to earlier sources and fills stay in place.
        /// </summary>
        public async Task<string> ParseEntityAsync(ViewCombineEntity entity)
        {
            _stopwatch.Start();
            var timestart = _stopwatch.ElapsedMilliseconds;

            // Collects the table ids of this entity's sources plus those of its direct child
            // views, so one query loads every sheet these expressions may name. Duplicate ids do
            // no harm to the Contains filter.
            var limit = entity.Sources.Select(e => e.TableId).ToList();
            limit.AddRange(entity.Views.SelectMany(e => e.Sources).Select(e => e.TableId));

            System.Linq.Expressions.Expression<Func<DataSheetEntity, DataSheetEntity>> cmd =
                e => new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name
                };
            System.Linq.Expressions.Expression<Func<DataFieldEntity, DataFieldEntity>> b =
                e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name,
                    NormalizedId = e.NormalizedId
                };
            // The two projections limit which columns are loaded. The resulting sheets form the
            // model that identifiers are resolved against below.
            var dataSheets = await GetTemplateSheetAndFields(e => limit.Contains(e.Id),
                cmd, b, true);

            // Attaching the context to the entity lets later steps read it back from the entity
            // instead of rebuilding it.
            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(dataSheets);
            entity.WithAttribute(context);

            var timecost = _stopwatch.ElapsedMilliseconds - timestart;

            for (int i = 0; i < entity.Sources.Count; i++)
            {
                var source = entity.Sources[i];
                if (string.IsNullOrWhiteSpace(source.Filter))
                {
                    continue;
                }

                string fragment, havingClause = string.Empty;
                // Trimming the outer whitespace means a filter that holds only a HAVING part finds
                // it at index 0, which leaves an empty WHERE fragment.
                source.Filter = source.Filter.Trim(' ', '\t', '\r', '\n');

                // The first case-insensitive occurrence anywhere in the text splits the filter:
                // the text before it is the WHERE part, and the text after its six letters is the
                // HAVING part. For example, "amount > 5 HAVING count(x) > 1" gives "amount > 5"
                // and " count(x) > 1".
                var havingindex = source.Filter.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                if(havingindex != -1)
                {
                    fragment = havingindex > -1 ? source.Filter[..havingindex].TrimEnd(' ', '\t', '\r', '\n') : source.Filter;
                    havingClause = havingindex > -1 ? source.Filter[(havingindex + 6)..] : string.Empty;

                }
                else
                {
                    fragment = source.Filter;
                }
                if (!string.IsNullOrWhiteSpace(fragment))
                {
                    // A null result means the parse failed. The message carries the 1-based
                    // position of the source among all sources, counting those skipped for an
                    // empty filter.
                    var sqlFragment = _sqlAbstractSyntaxTree.Parser.Parse(fragment, 2, _logger);
                    if (sqlFragment == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个筛选条件表达式");
                    }
                    // Resolution binds the identifiers to the loaded sheets. The first name that
                    // binds to nothing is reported and stops the whole parse.
                    var identities = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(sqlFragment));
                    var notFoundExp = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(identities);
                    if (notFoundExp != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{i + 1}个筛选条件表达式", notFoundExp);
                    }
                    source.AstPackage().Where = sqlFragment;
                }
                
                if (!string.IsNullOrWhiteSpace(havingClause))
                {
                    var sqlFragment = _sqlAbstractSyntaxTree.Parser.Parse(havingClause, 2, _logger);
                    if (sqlFragment == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个Having表达式");
                    }
                    var identities = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(sqlFragment));
                    var notFoundExp = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(identities);
                    if (notFoundExp != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{i + 1}个Having表达式", notFoundExp);
                    }
                    source.AstPackage().Having = sqlFragment;
                }               
            }

            // Deleted fills are skipped, so the positions in error messages count only the
            // remaining fills.
            var fills = entity.Fills.Where(e => e.RowState != RowState.Deleted).ToList();
            for (int i = 0; i < fills.Count; i++)
            {
                var fill = fills[i];
                if (!string.IsNullOrEmpty(fill.Expression))
                {
                    // Each fill is parsed as one select-list element rather than as a condition.
                    var sqlFragment = _sqlAbstractSyntaxTree.Parser.Parse(fill.Expression, p => p.select_list_elem(), _logger);
                    if (sqlFragment == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个输出表达式");
                    }
                    var identities = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(sqlFragment));
                    var notFoundExp = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(identities);
                    if (notFoundExp != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{i + 1}个输出表达式", notFoundExp);
                    }
                    fill.AstPackage().Expression = sqlFragment;
                }
            }

            // Child views are parsed recursively, each with its own loaded model. The first child
            // error is returned and leaves the later children unparsed.
            foreach (var item in entity.Views)
            {
                var error = await ParseEntityAsync(item);
                if (error != null) { return error; }
            }

            timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse expressions finished, timecost=[{timecost}ms]");


            // Non-deleted columns are renamed f0, f1, … in their current order, while deleted ones
            // keep their old Column. These are the names the selector below hands to
            // BuildQueryExpression.
            var index = 0;
            foreach (var c in entity.Columns.Where(e => e.RowState != RowState.Deleted))
            {
                c.Column = "f" + index.ToString();
                index++;
            }
            var f = new Func<ViewCombineFieldEntity, string>(f => f.Column);

            var query = _sqlAbstractSyntaxTree.BuildQueryExpression(entity, f);

            timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Build query expression finished, timecost=[{timecost}]ms");

            // The stored query is what the check, compression and reference extraction read later.
            entity.AstPackage().Query = query;

            timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse entity finished, timecost=[{timecost}ms]");

            return default;
        }

        /// <summary>
        /// Test-runs the parsed query to catch errors that only show at execution, and returns null
        /// or a localized message. It requires a SelectStatement whose top query is a binary query
        /// expression, plus an ExpressionContext attribute on the entity.
        /// </summary>
        public async Task<string> CheckViewCombineEntityAstCommandAsync(ViewCombineEntity entity, UserContext profile)
        {
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, "select");
            var binaryQuery = select.QueryExpression as BinaryQueryExpression;
            Check.NotNull(binaryQuery, "query");
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, "expContext");

            // Follows SecondQueryExpression down to the rightmost operand. For example, in A UNION
            // (B UNION C) the walk moves from the node (B UNION C) to C, a QuerySpecification, and
            // stops there. An operand of any other non-binary kind also ends the walk and receives
            // the clauses.
            QueryExpression last = binaryQuery.SecondQueryExpression;
            while (last != null)
            {
                if (last is BinaryQueryExpression binary)
                {
                    last = binary.SecondQueryExpression;
                }
                if (last is QuerySpecification)
                {
                    break;
                }
                else if (!(last is BinaryQueryExpression))
                {
                    break;
                }
            }
            if (last != null)
            {
                // ORDER BY 1 with OFFSET 0 FETCH 1 on the final operand limits the test to one
                // row, ordered by the first output column.
                last.OrderByClause = new OrderByClause
                {
                    OrderByElements = new List<ExpressionWithSortOrder>
                    {
                        new ExpressionWithSortOrder
                        {
                            Expression = new IntegerLiteral{Value="1" }
                        }
                    }
                };

                last.OffsetClause = new OffsetClause
                {
                    OffsetExpression = new IntegerLiteral { Value = "0" },
                    FetchExpression = new IntegerLiteral { Value = "1" }
                };
            }

            // Translation fills the context's relational command builder, which Build reads next.
            _sqlAbstractSyntaxTree.Translator.Translate(binaryQuery, expContext);

            string error = default;
            try
            {
                var rcommand = expContext.RelationalCommandBuilder.Build();
                var parameter = DbContextProvider
                    .CreateParameterObject(rcommand.Parameters
                    .ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));

                using var dataReader = await rcommand.ExecuteReaderAsync(parameter);
                {
                    // Reading one row is enough to make the database execute the statement; the
                    // row's values are ignored.
                    await dataReader.ReadAsync(default);
                }
            }
            catch (Exception ex)
            {
                // Any failure in building, executing or reading is logged and turned into a
                // localized message that carries the exception text.
                _logger.LogWarning(ex, $"Failed to check combine view command");
                error = _localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }
            finally
            {
                // The temporary clauses are removed whether or not execution failed, so the query
                // kept in the AstPackage is unchanged for later use.
                if (last != null)
                {
                    last.OrderByClause = default;
                    last.OffsetClause = default;
                }
            }
            return error;
        }

        /// <summary>
        /// Serializes the parsed trees into their stored binary fields and records the fields the
        /// query references, then does the same for each child view. DecompressEntityAsync reverses
        /// this.
        /// </summary>
        public async Task CompressEntityAsync(ViewCombineEntity entity)
        {
            // ReferenceFields is updated only when a query has been built; otherwise it keeps its
            // previous value.
            if (entity.AstPackage().Query is SqlFragment element)
            {
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(element);
            }

            _stopwatch.Start();
            var timestart = _stopwatch.ElapsedMilliseconds;

            foreach (var source in entity.Sources)
            {
                if (source.AstPackage().Where != null || source.AstPackage().Having != null)
                {
                    // The casts require Where and Having to be BooleanExpression nodes or null,
                    // and anything else throws InvalidCastException. A source with neither keeps
                    // its previous AstFilter.
                    var filter = new SqlExpressions
                    {
                        Where = (BooleanExpression)source.AstPackage().Where,
                        Having = (BooleanExpression)source.AstPackage().Having
                    };
                    source.AstFilter = _sqlAbstractSyntaxTree.CompressToXmlBinary(filter);
                    long timecost = _stopwatch.ElapsedMilliseconds - timestart;
                    _logger.LogInformation($"Compress filter object finished, timecost=[{timecost}ms]");
                }                
            }
            if (entity.Fills != null)
            {
                // Deleted fills are not excluded here: any fill whose expression holds a tree is
                // compressed, and the others keep their AstExpression.
                foreach (var fill in entity.Fills.Where(e => e.AstPackage().Expression is SqlFragment))
                {
                    var filter = new SqlExpressions { Fragment = (SqlFragment)fill.AstPackage().Expression };
                    fill.AstExpression = _sqlAbstractSyntaxTree.CompressToXmlBinary(filter);
                }
                long timecost = _stopwatch.ElapsedMilliseconds - timestart;
                _logger.LogInformation($"Compress columns object finished, timecost=[{timecost}ms]");
            }

            foreach (var item in entity.Views)
            {
                await this.CompressEntityAsync(item);
            }
            _stopwatch.Stop();
            await Task.CompletedTask;
        }

        /// <summary>
        /// part is a bit mask in which 2 restores source filters and 4 restores fill expressions,
        /// and the same mask is passed to child views. For example, part = 4 leaves the source
        /// trees untouched.
        /// </summary>
        public async Task DecompressEntityAsync(ViewCombineEntity entity, int part = (int)ExpressionPart.All)
        {
            _stopwatch.Start();
            var timestart = _stopwatch.ElapsedMilliseconds;

            foreach (var source in entity.Sources)
            {
                if ((part & 2) != 0 && source.AstFilter != null)
                {
                    // The SqlExpressions wrapper carries both parts, as CompressEntityAsync wrote
                    // them. Both Where and Having are overwritten, with null when a part was
                    // absent.
                    var filter = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(source.AstFilter);
                    source.AstPackage().Where = filter.Where;
                    source.AstPackage().Having = filter.Having;

                    long timecost = _stopwatch.ElapsedMilliseconds - timestart;
                    _logger.LogInformation($"Decompress filter object finished, timecost=[{timecost}ms]");
                }
            }
            
            if ((part & 4) != 0 && entity.Fills != null)
            {
                // Fills without stored bytes keep whatever tree they already hold.
                foreach (var fill in entity.Fills.Where(e => e.AstExpression != null))
                {
                    var filter = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(fill.AstExpression);
                    fill.AstPackage().Expression = filter.Fragment;
                }

                long timecost = _stopwatch.ElapsedMilliseconds - timestart;
                _logger.LogInformation($"Decompress columns object finished, timecost=[{timecost}ms]");
            }            

            foreach (var item in entity.Views)
            {
                await this.DecompressEntityAsync(item, part);
            }
            _stopwatch.Stop();
            await Task.CompletedTask;
        }
        
        /// <summary>
        /// Rebuilds raw filter and expression text from the trees with the given translator, then
        /// recurses into child views with the same translator.
        /// </summary>
        public async Task ReverseUpdateEntityAsync(ViewCombineEntity entity, IExpressionTreeReverseTranslator translator)
        {
            // Sheets are first looked up through the reference fields recorded during compression.
            // The fallback below runs only when that lookup returns nothing.
            var datasheet = await GetSheetAndFieldsAsync(new[] { entity.ReferenceFields });
            if (!datasheet.Any())
            {
                // The fallback takes table ids only from the child views' sources, not from this
                // entity's own sources, and its field projection leaves out NormalizedId.
                var limit = entity.Views.SelectMany(e => e.Sources).Select(e => e.TableId).ToList();
                System.Linq.Expressions.Expression<Func<DataSheetEntity, DataSheetEntity>> cmd =
                    e => new DataSheetEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Type = e.Type,
                        TableName = e.TableName,
                        Name = e.Name
                    };
                System.Linq.Expressions.Expression<Func<DataFieldEntity, DataFieldEntity>> b =
                    e => new DataFieldEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        BaseType = e.BaseType,
                        Column = e.Column,
                        Name = e.Name
                    };
                datasheet = await GetTemplateSheetAndFieldsAsync(e => limit.Contains(e.Id), cmd, b, false);
            }
            // Child calls reassign DataSheets, so this entity's sources and fills must be
            // translated before the recursion at the end.
            translator.DataSheets = datasheet;
            foreach (var source in entity.Sources)
            {
                if (source.AstPackage().Where != null || source.AstPackage().Having != null)
                {
                    var op1 = translator.Translate(source.AstPackage().Where);
                    var op2 = translator.Translate(source.AstPackage().Having);
                    // For example, Where text "a > 1" and Having text "count(b) > 2" give "a > 1"
                    // + HavingFragment + "count(b) > 2". When only Having has text, the result
                    // starts with HavingFragment. When both are empty, RawFilter keeps its old
                    // value.
                    if (!string.IsNullOrEmpty(op2))
                    {
                        source.RawFilter = op1 + translator.HavingFragment + op2;
                    }
                    else if(!string.IsNullOrEmpty(op1))
                    {
                        source.RawFilter = op1;
                    }
                }
            }
            foreach (var fill in entity.Fills)
            {
                // Only scalar select elements are translated, and only their inner Expression;
                // every other fill keeps its RawExpression.
                if (fill.AstPackage().Expression is SelectScalarExpression field)
                {
                    fill.RawExpression = translator.Translate(field.Expression);
                }
            }

            SyncUpdateTableName(datasheet, entity.Sources, null);

            foreach (var item in entity.Views)
            {
                await ReverseUpdateEntityAsync(item, translator);
            }
        }

        /// <summary>
        /// Sets each live column's Type from the .NET type of the same-named column in a schema
        /// table. The argument takes precedence over entity.DataTable, and nothing happens when
        /// either side has no columns.
        /// </summary>
        private void TransformFieldTypeFromSchema(ViewEntity entity, DataTable dataTable)
        {
            var schemaTable = dataTable ?? entity.DataTable;
            if (schemaTable == null || schemaTable.Columns.Count <= 0 || entity.Columns.Count <= 0)
            {
                return;
            }

            var columns = entity.Columns.Where(e => e.RowState != RowState.Deleted);
            foreach (var c in columns)
            {
                if (!string.IsNullOrEmpty(c.Column))
                {
                    // An unknown name yields no column and leaves Type unchanged, as does a
                    // DataType that has no non-null factory in _lazyHandle.
                    var dataColumn = schemaTable.Columns[c.Column];
                    if (dataColumn != null && _lazyHandle.Value.TryGetValue(dataColumn.DataType, out var func) && func != default)
                    {
                        c.Type = func();
                    }
                }
            }
        }
    }
}
