/*
 * Checks and converts the SQL-like text of a view into parsed syntax trees and back again, and
 * carries table and field renames into the expressions that refer to them. ParseEntityAsync parses
 * the view's filter, column expressions and join conditions against the sheets it uses, then
 * builds the FROM clause and the full query and stores them on the entity.
 * CheckViewEntityAstCommandAsync needs that stored query and expression context, and runs it once
 * against the database to prove it executes. CompressEntityAsync and DecompressEntityAsync pack
 * and unpack the stored trees. ReverseUpdateEntityAsync turns the trees back into editable text.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using LiteDB;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Antlr4.Runtime.Misc;
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.Repository
{
    internal partial class ViewRepository : RepositoryBase, IViewRepository   
    {
        /// <summary>
        /// Collects the renames between the old and new version of a combined view, then rewrites
        /// the sheet-level and field-level references that depend on them.
        /// </summary>
        public async Task UpdateTableFieldReferenceAsync(ViewCombineEntity oldEntity, ViewCombineEntity entity)
        {
            var changeList = new List<NameChangeInfo>();
            // A sheet rename is recorded only when the native name changed and a template is set;
            // its field id is 0, which later marks it as sheet-level.
            if (entity.NativeName != oldEntity.NativeName && entity.TemplateId > 0)
            {
                changeList.Add(new NameChangeInfo(entity.TemplateId, entity.Id, 0, entity.NativeName, oldEntity.NativeName,string.Empty, 3));
            }

            // Only existing (Id > 0) columns marked Modified are checked, each matched by Id to
            // its old version, and only a real name change is kept; columns missing from the old
            // entity are skipped.
            changeList.AddRange(entity.Columns.Where(e => e.Id > 0 && e.RowState == (int) RowState.Modified).Select(field => new
                {source = oldEntity.Columns.FirstOrDefault(e => e.Id == field.Id), field})
                .Where(a => a.source != null && a.source.Name != a.field.Name).Select(a => new NameChangeInfo(entity.TemplateId, entity.Id, a.field.Id,
                    a.field.Name, a.source.Name, entity.NativeName, 3)));

            // Nothing changed, so the reference lookup and both rewrites are skipped.
            if (!changeList.Any()) return;
            var sourceTemplateRefs = await GetChangeRefernceInfo(changeList);

            // Both rewrites use the same lookup result, split by field id: 0 means a sheet rename,
            // above 0 a field rename.
            await ReplaceDataSheetNameReference(changeList.Where(e=>e.SheetId>0&&e.FieldId==0).ToList(),sourceTemplateRefs);
            await ReplaceDataFieldNameReference(changeList.Where(e => e.SheetId > 0 && e.FieldId > 0).ToList(), sourceTemplateRefs);
        }

        /// <summary>
        /// Returns the first non-blank name reported by a reference check for the field, or null
        /// when the field or its owning sheet does not exist.
        /// </summary>
        public async Task<string> CheckDataFieldReferenceAsync(int field)
        {
            var datafield = await CurrentContext.Set<DataFieldEntity>().AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == field);
            if (datafield == null) { return null; }
            var datasheet = await CurrentContext.Set<DataSheetEntity>().AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == datafield.Owner);
            if (datasheet == null) { return null; }
            // The checks run in this order and stop at the first one that reports something; if
            // none does, the last check's result is returned as is.
            Func<DataSheetEntity, DataFieldEntity, Task<string>>[] invokeFuncs = {
                CheckReferenceInComboSpecification,
                CheckReferenceInListSpecification,
                CheckReferenceInQueryFormula
            };
            var name = string.Empty;
            foreach (var invokeFunc in invokeFuncs)
            {
                name = await invokeFunc.Invoke(datasheet, datafield);
                if (!string.IsNullOrWhiteSpace(name)) break;
            }
            return name;
        }

        /// <summary>
        /// Parses every expression of the view and builds its query tree; returns null on success
        /// or a localized message naming the first expression that failed to parse or used an
        /// unknown identifier.
        /// </summary>
        public async Task<string> ParseEntityAsync(ViewEntity entity)
        {
            _stopwatch.Start();
            // Timings in the log lines below are all measured from this point, as the stopwatch is
            // shared state and may already hold elapsed time.
            long timestart = _stopwatch.ElapsedMilliseconds;
            var limit = entity.Sources.Select(e => e.TableId).ToList();

            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = e =>
                new DataSheetEntity {Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name};
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = e => new DataFieldEntity
                {
                    Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name,
                    NormalizedId = e.NormalizedId,
                };

            // Loads only the sheets listed as sources, with the fields projected down to what name
            // resolution needs.
            var datasheets = await GetTemplateSheetAndFields(e => limit.Contains(e.Id), sheetSelector, fieldSelector, true);
            var expContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(datasheets);
            // The context is attached to the entity so CheckViewEntityAstCommandAsync can read it
            // back later.
            entity.WithAttribute(expContext);
            var timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Prepare datasheets data of context finished, count=[{datasheets.Count}],timecost=[{timecost}ms]");

            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                string where;
                var having = string.Empty;

                entity.Filter = entity.Filter.Trim(' ', '\t', '\r', '\n');
                // The filter holds both clauses in one string, split at the first "having", in any
                // case. Example: "a > 1 HAVING sum(b) > 2" gives where "a > 1" and having " sum(b)
                // > 2", as the 6 letters of the keyword are skipped.
                var havingindex = entity.Filter.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                if (havingindex != -1)
                {
                    where = havingindex > -1
                        ? entity.Filter.Substring(0, havingindex).TrimEnd(' ', '\t', '\r', '\n')
                        : entity.Filter;
                    having = havingindex > -1 ? entity.Filter.Substring(havingindex + 6) : string.Empty;
                }
                else
                {
                    where = entity.Filter;
                }

                if (!string.IsNullOrWhiteSpace(where))
                {
                    // Each fragment is parsed, bound to the context and resolved; any identifier
                    // the resolver cannot match ends the whole method with an error.
                    var whereFragment = _sqlAbstractSyntaxTree.Parser.Parse(where, 2, _logger);
                    if (whereFragment == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                    }
                    var templete=expContext.WithAstNode(whereFragment);
                    var refs=_sqlAbstractSyntaxTree.Resolver.Resolve(templete);
                    var identifier = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(refs);
                    if (identifier != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", identifier);
                    }

                    entity.AstPackage().Where = whereFragment;
                }

                // A filter that starts with "having" leaves where empty, so only the having part
                // is parsed.
                if (!string.IsNullOrWhiteSpace(having))
                {
                    var havingFragment =
                        _sqlAbstractSyntaxTree.Parser.Parse(having, 2, _logger);
                    if (havingFragment == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "Having表达式");
                    }
                    var templete = expContext.WithAstNode(havingFragment);
                    var refs = _sqlAbstractSyntaxTree.Resolver.Resolve(templete);
                    var identifier = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(refs);
                    if (identifier != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "Having表达式", identifier);
                    }
                    entity.AstPackage().Having = havingFragment;
                }
            }

            // Deleted columns are left out, so the number in the error message counts only the
            // remaining columns.
            var columns = entity.Columns.Where(e => e.RowState != (int) RowState.Deleted).ToList();
            for (int i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                if (!string.IsNullOrEmpty(column.Expression))
                {
                    // Column expressions are parsed with the select-list element rule, unlike
                    // filters and join conditions.
                    var columnFragment = _sqlAbstractSyntaxTree.Parser.Parse(column.Expression, parser => parser.select_list_elem(),_logger);
                    if (columnFragment == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个输出表达式");
                    }

                    var templete = expContext.WithAstNode(columnFragment);
                    var refs = _sqlAbstractSyntaxTree.Resolver.Resolve(templete);
                    var identifier = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(refs);
                    if (identifier != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{i + 1}个输出表达式", identifier);
                    }

                    // Columns without an expression keep whatever tree they already had.
                    column.AstPackage().Expression = columnFragment;
                }
            }

            // Join conditions are numbered by their position in the full Relations list.
            for (int i = 0; i < entity.Relations.Count; i++)
            {
                var relation = entity.Relations[i];
                if (!string.IsNullOrEmpty(relation.Condition))
                {
                    var conditionFragment = _sqlAbstractSyntaxTree.Parser.Parse(relation.Condition, 2, _logger);
                    if (conditionFragment == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个表联合条件");
                    }
                    var templete = expContext.WithAstNode(conditionFragment);
                    var refs = _sqlAbstractSyntaxTree.Resolver.Resolve(templete);
                    var identifier = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(refs);
                    if (identifier != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{i + 1}个表联合条件", identifier);
                    }
                    relation.AstPackage().Condition = conditionFragment;
                }
            }

            timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse expressions finished, timecost=[{timecost}ms]");

            // The relations and sources are passed as new lists, not as the entity's own
            // collections.
            entity.AstPackage().From = _sqlAbstractSyntaxTree.BuildFromExpression(new List<TableRelationEntity>(entity.Relations), new List<TableSourceEntity>(entity.Sources), datasheets, entity.Id);

            // Remaining columns get positional names in list order; with three columns and the
            // middle one deleted, the first becomes f0 and the third f1.
            var index = 0;
            foreach (var field in entity.Columns.Where(e => e.RowState != (int) RowState.Deleted).ToList())
            {
                field.Column = $"f{index}";
                index++;
            }

            // The query builder takes these generated names as the output column names.
            Func<ViewFieldEntity, string> selectFunc = f => f.Column;
            var queryExpression = _sqlAbstractSyntaxTree.BuildQueryExpression(entity, selectFunc);
            timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Build query expression finished, timecost=[{timecost}]ms");

            // A GROUP BY is generated only when the query is a plain query specification.
            if (queryExpression.QueryExpression is QuerySpecification querySpecification)
            {
                querySpecification.GroupByClause = _sqlAbstractSyntaxTree.GenerateGroupby(querySpecification);
            }
            entity.AstPackage().Query = queryExpression;
            timecost = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse entity finished, timecost=[{timecost}ms]");
            return null;
        }

        /// <summary>
        /// Runs the parsed view once against the database to prove it executes; returns null on
        /// success or a localized error message. ParseEntityAsync must have run first, or the
        /// NotNull checks fail.
        /// </summary>
        public async Task<string> CheckViewEntityAstCommandAsync(ViewEntity entity, UserContext profile)
        {
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, nameof(select));
            var query = select.QueryExpression as QuerySpecification;
            Check.NotNull(query, nameof(query));
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, nameof(expContext));

            // An ORDER BY on the first column with OFFSET 0 and FETCH 1 is added so the check
            // reads at most one row.
            query.OrderByClause = new OrderByClause
                { OrderByElements = new List<ExpressionWithSortOrder> { new ExpressionWithSortOrder { Expression = new IntegerLiteral { Value = "1" } } } };
            query.OffsetClause = new OffsetClause
                { OffsetExpression = new IntegerLiteral { Value= "0" }, FetchExpression = new IntegerLiteral { Value = "1" } };
            _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);

            string error = null;
            try
            {
                var relationalCommand = expContext.RelationalCommandBuilder.Build();
                // Every command parameter is mapped to the same value provider object of the
                // context.
                var parameterObject = DbContextProvider.CreateParameterObject(relationalCommand.Parameters.ToDictionary(e=>e.InvariantName,e=> (object)expContext.ParameterValueProvider));

                using (var dataReader = await relationalCommand.ExecuteReaderAsync(parameterObject))
                {
                    // Reading one row makes the database actually evaluate the query, so errors in
                    // the expressions surface here.
                    await dataReader.ReadAsync();
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception,"Failed to check view command");
                error = _localizer.GetString(LoggingEvents.CheckExpressionFailed, exception.Message);
            }
            finally
            {
                // The temporary paging clauses are removed whether or not the command failed, so
                // the stored query stays as ParseEntityAsync built it.
                query.OffsetClause = null;
                query.OrderByClause = null;
            }
            return error;
        }

        /// <summary>
        /// Records which fields the view's query refers to, then compresses every expression part.
        /// </summary>
        public async Task CompressEntityAsync(ViewEntity entity)
        {
            var expInfo = entity.ExpressionInfo();
            // Field extraction reads the query tree, so it happens before compression.
            if (expInfo.AstPackage().Query is SqlFragment query)
            {
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(query);
                _logger.LogDebug("ViewEntity id = {1}, extract reference field {2}",entity.Id, entity.ReferenceFields);
            }

            SqlAbstractSyntaxTree.CompressExpression(expInfo, ExpressionPart.All);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Decompresses only the parts named by the flag value; the default unpacks all of them.
        /// </summary>
        public async Task DecompressEntityAsync(ViewEntity entity,int part = (int)ExpressionPart.All)
        {
            var expInfo = entity.ExpressionInfo();
            _sqlAbstractSyntaxTree.DecompressExpression(expInfo, (ExpressionPart)part);
            await Task.CompletedTask;
        }

        //-reverse parse
        public async Task ReverseUpdateEntityAsync(ViewEntity entity,IExpressionTreeReverseTranslator translator)
        {
            var package = entity.AstPackage();
            // Sheets are looked up from the recorded reference fields first.
            var datasheets = await GetSheetAndFieldsAsync(entity.ReferenceFields);
            // With no result, the sheets are loaded from the source table ids, with the same
            // projections ParseEntityAsync uses.
            if (!datasheets.Any())
            {
                var limit = entity.Sources.Select(e => e.TableId).ToList(); 
                Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = e =>
                        new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name };
                Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = e => new DataFieldEntity
                        {
                            Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name, NormalizedId = e.NormalizedId,
                        };
                datasheets = await GetTemplateSheetAndFieldsAsync(e => limit.Contains(e.Id), sheetSelector, fieldSelector, true);
            }

            translator.DataSheets = datasheets;
            if (package.Where != null || package.Having != null)
            {
                // Both parts are translated even when only one is present.
                var where = translator.Translate(package.Where);
                var having = translator.Translate(package.Having);
                // A having part is appended after the where text, joined by the translator's
                // having fragment; when both are empty, RawFilter keeps its old value.
                if (!string.IsNullOrEmpty(having))
                {
                    entity.RawFilter = where + translator.HavingFragment + having;
                }
                else if (!string.IsNullOrEmpty(where))
                {
                    entity.RawFilter = where;
                }
            }

            foreach (var column in entity.Columns)
            {
                // Only column trees holding a scalar select expression are translated; other
                // columns keep their raw text.
                if (column.AstPackage().Expression is SelectScalarExpression expression)
                {
                    column.RawExpression=translator.Translate(expression.Expression);
                }
            }

            foreach (var relation in entity.Relations)
            {
                // Only relations whose condition tree is a boolean expression get new raw text.
                if (relation.AstPackage().Condition is BooleanExpression condition)
                {
                    relation.RawCondition = translator.Translate(condition);
                }
            }

            // Runs last, with the sheets used for translation.
            SyncUpdateTableName(datasheets,entity.Sources, entity.Relations);
        }
    }
}
