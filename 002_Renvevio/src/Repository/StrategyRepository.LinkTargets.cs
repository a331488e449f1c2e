/*
 * Answers link-target queries for the repository and prepares link targets for storage. To run a
 * target, its stored SELECT is taken from the target's AST package and resolved against a set of
 * sheets. Those sheets are the template sheets the target's DestId owns, or the source tables of a
 * chart's first data source or of a data list. The target's filter, with request JSON values bound
 * as parameters, is ANDed onto the WHERE, and the query is executed into a DataTable. Other
 * members compress the AST parts to binary, build InputParam JSON from the filter's column
 * references and rename result columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    internal partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        /// <summary>
        /// 获取筛选条件表单输出结果
        /// </summary>
        private async Task<(DataTable data, int rowsAffected)> GetStrategyLinkTargetForTemplateOutput(StrategyLinkTargetEntity target, StrategyPagingRequest request, UserContext profile)
        {
            var stopwatch = Stopwatch.StartNew();
            // The two selectors limit the loaded sheet and field entities to the members that
            // resolving and translating the query read.
            Expression<Func<DataSheetEntity, DataSheetEntity>> datasheetSelector = e => new DataSheetEntity()
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name,
            };
            Expression<Func<DataFieldEntity, DataFieldEntity>> dataFiledSelector = e => new DataFieldEntity()
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                FieldLength = e.FieldLength,
                Scale = e.Scale,
                NormalizedId = e.NormalizedId
            };
            // Picks every sheet whose Owner equals the target's DestId, so all sheets of that
            // template become the model the query resolves against.
            IList<DataSheetEntity> datasheets = await GetTemplateSheetAndFields(e => e.Owner == target.DestId, datasheetSelector, dataFiledSelector, true);
            return await GetStrategyLinkTargetOutput(target, request, datasheets);
        }

        /// <summary>
        /// Output of a link target on a chart (TargetType 0, the sheets of its first data source)
        /// or a data list (TargetType 2, the sheets of its sources); the rest as for a template.
        /// </summary>
        private async Task<(DataTable data, int rowsAffected)> GetStrategyLinkTargetForStrategyOutput(StrategyLinkTargetEntity target, StrategyPagingRequest request, UserContext profile)
        {
            // Collects sheet ids from the destination. It stays empty when the chart or data list
            // is not found, when the chart has no data source, or when TargetType is neither 0 nor
            // 2, and then the predicate below matches no sheet.
            var limit = new List<int>();
            if (target.TargetType == 0)
            {
                var chart = await GetStrategyChartEntityAsync(e => e.Id == target.DestId);
                var source = chart?.DataSources.FirstOrDefault();
                if (source != null) limit.AddRange(source.Sources.Select(e => e.TableId));
            }
            else if (target.TargetType == 2)
            {
                var dataList = await GetStrategyDataListEntityAsync(e => e.Id == target.DestId);
                if (dataList != null) limit.AddRange(dataList.Sources.Select(e => e.TableId));
            }

            var datasheets = await GetTemplateSheetAndFields(e => limit.Contains(e.Id),
                e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name },
                e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name, FieldLength = e.FieldLength, Scale = e.Scale, NormalizedId = e.NormalizedId },
                true);
            return await GetStrategyLinkTargetOutput(target, request, datasheets);
        }

        /// <summary>
        /// Runs the target's stored query over the given sheets, with the target's filter and the
        /// request's parameters ANDed onto its WHERE.
        /// </summary>
        private async Task<(DataTable data, int rowsAffected)> GetStrategyLinkTargetOutput(StrategyLinkTargetEntity target, StrategyPagingRequest request, IList<DataSheetEntity> datasheets)
        {
            // The context carries the sheet model, parameter naming and the command builder, so
            // the filter, its parameters and the translated query all end up in one command.
            ExpressionContext expContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(datasheets);
            var select = target.AstPackage().Query as SelectStatement;
            Check.NotNull(select, nameof(select));
            // originQuery is null when the query body is not a plain query specification (for
            // example a set operation). Then the filter is parsed but attached nowhere.
            var originQuery = select.QueryExpression as QuerySpecification;
            var originWhere = originQuery?.WhereClause;
            // Filter placeholders are bracketed names. For Param {"region":"N"}, every "[region]"
            // in the filter becomes the generated parameter name, and "N" is added as a string
            // parameter under that name.
            var filter = new StringBuilder(target.Filter);
            if (!string.IsNullOrWhiteSpace((string)request.Param))
            {
                try
                {
                    var param = JObject.Parse((string)request.Param);
                    foreach (var jProperty in param.Properties())
                    {
                        // Each JSON property gets a fresh name from the context's generator, so
                        // the names stay unique within this one command.
                        var paramName = expContext.ParameterNameGenerator.GenerateNext();
                        filter.Replace($"[{jProperty.Name}]", expContext.RuntimeSqlGenerationHelper.GenerateParameterName(paramName));
                        expContext.RelationalCommandBuilder.AddRawParameter(paramName, DbType.String, jProperty.Value.Value<string>());
                    }
                }
                catch (Exception e)
                {
                    // A malformed Param is only logged. Replacements made before the failure stay,
                    // the remaining properties are skipped, and the query still runs.
                    _logger.LogWarning(e, $"Parse json param[{request.Param}] failed");
                }
            }
            // The substituted filter is parsed as a bare search condition and resolved against the
            // sheet model before it is attached, so its names map to real tables and columns.
            BooleanExpression wherePredicate = _sqlAbstractSyntaxTree.Parser.Parse(filter.ToString(), (int)ParserRuleType.SearchCondition, null) as BooleanExpression;
            _sqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(wherePredicate!));
            if (originWhere != null)
            {
                // The existing condition stays first and the target filter second, so a stored
                // WHERE of "a = 1" becomes "a = 1 AND <filter>".
                BooleanBinaryExpression and = new BooleanBinaryExpression();
                and.TokenId = (int)SqlDataTypes.And;
                and.FirstExpression = originWhere.SearchCondition;
                and.SecondExpression = wherePredicate;
                originWhere.SearchCondition = and;
            }
            else if (originQuery != null)
            {
                originQuery.WhereClause = new WhereClause();
                originQuery.WhereClause.SearchCondition = wherePredicate;
            }

            // Translation writes the SQL text into the context's command builder. Build below
            // therefore needs the WHERE merged first.
            _sqlAbstractSyntaxTree.Translator.Translate(originQuery, expContext);

            DataTable tableData = new DataTable();
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                var parameterObject = DbContextProvider.CreateParameterObject(command.Parameters
                    .ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                // The reader is disposed once the table is loaded. Load consumes the whole result
                // into tableData.
                using (var reader = await command.ExecuteReaderAsync(parameterObject))
                {
                    tableData.Load(reader.DbDataReader);
                }
            }
            catch (Exception e)
            {
                // Execution failures are logged and rethrown, so callers still see the original
                // exception.
                _logger.LogWarning(e, $"Failed to execute strategy link command");
                throw;
            }

            // The row count is not read from the command; the second element is always 0.
            return (tableData, 0);
        }

        /// <summary>
        /// 序列化和压缩查询对象
        /// </summary>
        public async Task CompressEntityAsync(StrategyLinkTargetEntity entity)
        {
            // Each timing logged below is measured from the same start, so the figures are
            // cumulative rather than per step.
            var stopwatch = Stopwatch.StartNew();
            long start = stopwatch.ElapsedMilliseconds;
            long elapsed;
            // The statement is wrapped in a StatementList before compression, and the binary
            // result replaces AstQuery. When the package holds no SqlStatement, AstQuery is left
            // as it was.
            if (entity.AstPackage().Query is SqlStatement query)
            {
                StatementList statementList = new StatementList();
                statementList.Statements.Add(query);
                entity.AstQuery = _sqlAbstractSyntaxTree.CompressToXmlBinary(statementList);
                elapsed = stopwatch.ElapsedMilliseconds - start;
                _logger.LogInformation($"Compress query object finished, timecost=[{elapsed}ms]");
            }

            // WHERE and HAVING are compressed together into one AstFilter value when either is
            // present. The absent one is stored as null inside SqlExpressions.
            if (entity.AstPackage().Where != null || entity.AstPackage().Having != null)
            {
                SqlExpressions sqlExpressions = new SqlExpressions()
                {
                    Where = (BooleanExpression)entity.AstPackage().Where,
                    Having = (BooleanExpression)entity.AstPackage().Having
                };
                entity.AstFilter = _sqlAbstractSyntaxTree.CompressToXmlBinary(sqlExpressions);
                elapsed = stopwatch.ElapsedMilliseconds - start;
                _logger.LogInformation($"Compress filter object finished, timecost=[{elapsed}ms]");
            }

            if (entity.Nodes != null)
            {
                // Only nodes whose expression is a SqlFragment are rewritten. Other nodes keep
                // their current AstExpression.
                foreach (var node in entity.Nodes.Where(e => e.AstPackage().Expression is SqlFragment))
                {
                    SqlExpressions sqlExpressions = new SqlExpressions()
                    {
                        Fragment = (SqlFragment)node.AstPackage().Expression
                    };
                    node.AstExpression = _sqlAbstractSyntaxTree.CompressToXmlBinary(sqlExpressions);
                }
                elapsed = stopwatch.ElapsedMilliseconds - start;
                _logger.LogInformation($"Compress columns object finished, timecost=[{elapsed}ms]");
            }
            // The method does no asynchronous work; it completes synchronously.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Builds InputParam from each "this.[table].[column]" reference in the filter, grouped by
        /// table. For "this.[o].[amt] &gt; 1 and this.[o].[reg] = 'x'" it gives
        /// {"o":[{"name":"amt"},{"name":"reg"}]}. A null or empty filter returns early and leaves
        /// InputParam unchanged.
        /// </summary>
        public void FormatTargetInputParam(StrategyLinkTargetEntity target)
        {
            Dictionary<string, HashSet<string>> matches = new Dictionary<string, HashSet<string>>();
            // Each bracketed name may contain any character except square brackets. Group 1 is the
            // table and group 2 the column.
            Regex regex = new Regex(@"this\.\[([^[\]]+)\]\.\[([^[\]]+)\]");
            string filter = target.Filter;
            if (string.IsNullOrEmpty(filter))
            {
                return;
            }

            var parsedResult = regex.Matches(filter);
            HashSet<int> set = new HashSet<int>(parsedResult.Count);
            foreach (Match match in parsedResult)
            {
                // Repeated occurrences of the same reference text are skipped through their hash
                // codes. The per-table HashSet below also keeps each column once.
                if (set.Add(match.Value.GetHashCode()) && match.Groups.Count >= 3)
                {
                    var tableName = match.Groups[1].Value;
                    var colName = match.Groups[2].Value;
                    if (matches.ContainsKey(tableName))
                    {
                        matches[tableName].Add(colName);
                    }
                    else
                    {
                        matches.Add(tableName, new HashSet<string> { colName });
                    }
                }
            }
            // Each column becomes an object with a single "name" property, and each table key maps
            // to the list of those objects.
            var jParams = matches.ToDictionary(e => e.Key, e => e.Value.Select(g => new JObject()
            {
                ["name"] = g
            }).ToList());

            // An empty grouping serializes to "{}", which is also the fallback value.
            target.InputParam = JsonConvert.SerializeObject(jParams) ?? "{}";
        }

        /// <summary>
        /// table column convert to display field
        /// </summary>
        private class TableConverter : ITableConverter
        {
            /// <summary>
            /// Maps a result column ordinal to its display name. Only projections that are
            /// ExtSqlColumnExpression get an entry.
            /// </summary>
            private readonly IDictionary<int, string> _nameMapping;

            public TableConverter(IReadOnlyList<SqlExpression> projects, IReadOnlyDictionary<int, DataFieldEntity> mapping)
            {
                var builder = new Dictionary<int, string>();
                // The projection index is used as the column ordinal, so this relies on the
                // DataTable's columns arriving in projection order.
                for (int i = 0; i < projects.Count; i++)
                {
                    if (projects[i] is ExtSqlColumnExpression columnExpression)
                    {
                        builder[i] = GetOutputName(columnExpression);
                    }
                }
                this._nameMapping = builder;
            }

            public object Convert(DataTable table)
            {
                foreach (DataColumn column in table.Columns)
                {
                    // Columns with no mapping keep the name the reader gave them. The table is
                    // renamed in place and the same instance is returned.
                    if (this._nameMapping.TryGetValue(column.Ordinal, out var name))
                    {
                        column.ColumnName = name;
                    }
                }
                return table;
            }

            private static string GetOutputName(ExtSqlColumnExpression expression)
            {
                // Defined system columns get fixed display names. Any other column is named from
                // its ColumnId, so ColumnId 42 becomes "f_42".
                switch (expression.NormalizedId)
                {
                    case (int)DefinedColumn.Id:
                        return "rid";
                    case (int)DefinedColumn.Index:
                        return "index";
                    case (int)DefinedColumn.RIndex:
                        return "row";
                    case (int)DefinedColumn.CIndex:
                        return "col";
                    case (int)DefinedColumn.FillUid:
                        return "userName";
                    case (int)DefinedColumn.FiilDate:
                        return "fillDate";
                    case (int)DefinedColumn.FillOid:
                        return "dept_name";
                    case (int)DefinedColumn.ModUid:
                        return "lastModUser";
                    case (int)DefinedColumn.ModDate:
                        return "lastModDate";
                    case (int)DefinedColumn.Tag:
                        return "tag";
                    case (int)DefinedColumn.Lock:
                        return "lockState";
                    case (int)DefinedColumn.State:
                        return "reportStatus";
                    case (int)DefinedColumn.Workflow:
                        return "inWorkflow";
                    case (int)DefinedColumn.StringTag:
                        return "workflowStatus";
                    default:
                        return $"f_{expression.ColumnId}";
                }
            }
        }
    }
}
