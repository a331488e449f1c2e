/*
 * Parses, stores and rebuilds the SQL-like expressions of a data-spec tree entity, and handles its
 * paging, insert and delete. ParseEntityAsync loads the sheets and fields of the entity's source
 * tables into one expression context. It then parses and resolves the filter, HAVING,
 * output-column and join texts into AST packages, and finally builds the FROM and SELECT fragments
 * from them. CompressEntityAsync and DecompressEntityAsync pack and unpack those packages, and
 * ReverseUpdateEntityAsync turns stored ASTs back into raw text through a translator.
 * GenerateUniqueExpressions adds parameterised equality or IN conditions for a template's unique
 * field.
 */
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        /// <summary>
        /// 保证数量过大时，唯一性仍然可以被识别
        /// </summary>
        private void GenerateUniqueExpressions(ExpressionContext context, QuerySpecification query, TemplateFieldSpecEntity fieldSpec, JArray param, IList<BooleanExpression> expressions)
        {
            // The mapping is keyed by field number, and its value is used below as the column
            // alias of a select element; a value of zero or less means the field has no usable
            // alias.
            var mapping = fieldSpec.Mapping();
            var selects = query.SelectElements.OfType<SelectScalarExpression>().ToList();
            var varList = new List<VariableReference>();
            // Only the first positive number parsed from UniqueFields is used, so the loop body
            // runs at most once; any later unique fields add no condition.
            var firstField = fieldSpec.UniqueFields.SplitAndParseNumber(e => e > 0).Take(1);
            foreach (var f in firstField)
            {
                if (mapping.TryGetValue(f, out var value) && value > 0)
                {
                    var alias = value.ToString();
                    // The select element is matched on its column alias, not on its expression; if
                    // no element carries that alias, nothing is added to expressions.
                    var scalar = selects.FirstOrDefault(e => e.ColumnName?.Identifier?.Value == alias);
                    if (scalar != null)
                    {
                        // Each JObject in param that has the field's key adds one parameter, and
                        // rows without that key are skipped. Example: field 12 maps to 3, so alias
                        // "3" is used; param [{"12":5},{"12":8}] yields two parameters and an IN
                        // over both.
                        varList.Clear();
                        foreach (var col in param)
                        {
                            var fieldObj = col as JObject;
                            if (fieldObj != null && fieldObj.TryGetValue(f.ToString(), out var jToken) && jToken != null)
                            {
                                bool unSupport = false;
                                // A parameter name is taken from the generator before the type is
                                // known, so an unsupported token still uses up a name, but no
                                // parameter is registered for it and no variable is added.
                                var name = context.ParameterNameGenerator.GenerateNext();
                                var v = new VariableReference { Name = context.RuntimeSqlGenerationHelper.GenerateParameterName(name) };
                                // The JSON token type picks the DbType of the raw parameter; a
                                // JSON null becomes DBNull. Arrays, objects and other token types
                                // set unSupport and are left out of the condition.
                                switch (jToken.Type)
                                {
                                    case JTokenType.Integer:
                                        context.RelationalCommandBuilder.AddRawParameter(name, DbType.Int32, jToken.Value<int>());
                                        break;
                                    case JTokenType.Float:
                                        context.RelationalCommandBuilder.AddRawParameter(name, DbType.Decimal, jToken.Value<double>());
                                        break;
                                    case JTokenType.Boolean:
                                        context.RelationalCommandBuilder.AddRawParameter(name, DbType.Boolean, jToken.Value<bool>());
                                        break;
                                    case JTokenType.Null:
                                        context.RelationalCommandBuilder.AddRawParameter(name, DbType.Object, DBNull.Value);
                                        break;
                                    case JTokenType.Date:
                                        context.RelationalCommandBuilder.AddRawParameter(name, DbType.DateTime, jToken.Value<DateTime>());
                                        break;
                                    case JTokenType.Guid:
                                        context.RelationalCommandBuilder.AddRawParameter(name, DbType.Guid, jToken.Value<Guid>());
                                        break;
                                    case JTokenType.String:
                                        context.RelationalCommandBuilder.AddRawParameter(name, DbType.String, jToken.Value<string>());
                                        break;
                                    default:
                                        unSupport = true;
                                        break;
                                }
                                if (!unSupport)
                                {
                                    varList.Add(v);
                                }
                            }
                        }
                        // A single value gives "expression = @p", which keeps the SQL simple; two
                        // or more give "expression IN (@p1, @p2, ...)", so a large number of
                        // values still becomes one predicate.
                        if (varList.Any())
                        {
                            BooleanExpression exp = null;
                            if (varList.Count == 1)
                            {
                                exp = new BooleanComparisonExpression
                                {
                                    ComparisonType = BooleanComparisonType.Equals,
                                    FirstExpression = scalar.Expression,
                                    SecondExpression = varList.First()
                                };
                            }
                            else
                            {
                                var inExp = new InPredicate { Expression = scalar.Expression, NotTokenId = 99 };
                                inExp.Values.AddRange(varList);
                                exp = inExp;
                            }
                            if (exp != null)
                            {
                                expressions.Add(exp);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null on success and a localized message on the first parse or unknown-identifier
        /// failure. The steps run in order because later ones depend on earlier ones: the context
        /// needs the sheets, each expression is resolved against that context, and the FROM and
        /// SELECT builders read the AST packages filled here.
        /// </summary>
        public async Task<string> ParseEntityAsync(DataSpecTreeEntity entity)
        {
            string alert = null;
            IList<SqlFragment> result = null;
            _stopwatch.Start();
            var timestart = _stopwatch.ElapsedMilliseconds;
            var tmp = timestart;
            // The sheets and fields are limited to the tables listed in Sources, so any table or
            // column outside those is later reported as an unknown identifier.
            var limit = entity.Sources.Select(e => e.TableId).ToList();
            // The projections load only the columns that the context and the FROM builder read;
            // the field projection also keeps NormalizedId.
            Expression<Func<DataSheetEntity, DataSheetEntity>> select = e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name };
            Expression<Func<DataFieldEntity, DataFieldEntity>> selectField = e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name, NormalizedId = e.NormalizedId };
            var sheetList = await GetTemplateSheetAndFields(e => limit.Contains(e.Id), select, selectField);
            // 初始化ExpressionContext
            var expressionContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(sheetList);
            // Attributes of the entity are written into the context before any expression is
            // resolved against it.
            entity.WithAttribute(expressionContext);
            tmp = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Prepare datasheets data of context finished, count=[{sheetList.Count}],timecost=[{tmp}ms]");

            //解析筛选条件表达式
            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                var left = string.Empty;
                var right = string.Empty;
                // Leading and trailing whitespace is removed first, so a filter that starts with
                // "having" gets index 0 and an empty WHERE part.
                entity.Filter = entity.Filter.Trim(new char[] { ' ', '\t', '\r', '\n' });
                // The filter is split at the first case-insensitive "having". Example: "amount > 0
                // HAVING sum(amount) > 10" gives left "amount > 0" and right " sum(amount) > 10";
                // the +6 skips the six letters of the keyword.
                var havingIndex = entity.Filter.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                if (havingIndex != -1)
                {
                    left = havingIndex > -1 ? entity.Filter.Substring(0, havingIndex).TrimEnd(new char[] { ' ', '\t', '\r', '\n' }) : entity.Filter;
                    right = havingIndex > -1 ? entity.Filter.Substring(havingIndex + 6) : string.Empty;
                }
                else
                {
                    left = entity.Filter;
                }
                if (!string.IsNullOrWhiteSpace(left))
                {
                    // A null result from the parser means the text did not parse, and the method
                    // returns the localized parse-failure message.
                    var list = _sqlAbstractSyntaxTree.Parser.Parse(left, 2, _logger);
                    if (list == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                    }
                    // The resolver checks the table and column names against the context;
                    // ReportUnknownIdentifier returns null when every name was found.
                    result = _sqlAbstractSyntaxTree.Resolver.Resolve(expressionContext.WithAstNode(list)); //检查未知表和列的服务放到Resolver完成
                    alert = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(result);
                    if (alert != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", alert);
                    }
                    // The AST is saved only after it parsed and resolved, so a failed filter
                    // leaves the package's Where unchanged.
                    entity.AstPackage().Where = list; //解析正确后给AST包赋值
                }
                if (!string.IsNullOrWhiteSpace(right))
                {
                    var list = _sqlAbstractSyntaxTree.Parser.Parse(right, 2, _logger);
                    if (list == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "Having表达式");
                    }
                    result = _sqlAbstractSyntaxTree.Resolver.Resolve(expressionContext.WithAstNode(list)); //检查未知表和列的服务放到Resolver完成
                    alert = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(result);
                    if (alert != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "Having表达式", alert);
                    }
                    entity.AstPackage().Having = list; //解析正确后给AST包赋值
                }
            }

            //检查输出列表达式的正确性
            for (int i = 0; i < entity.Columns.Count; i++)
            {
                DataSpecTreeFieldEntity column = entity.Columns[i];
                if (!string.IsNullOrEmpty(column.Expression))
                {
                    // Unlike the filter, this parse uses the select_list_elem rule, which yields
                    // the SelectScalarExpression that ReverseUpdateEntityAsync reads back.
                    var list = _sqlAbstractSyntaxTree.Parser.Parse(column.Expression, (p) => p.select_list_elem(), _logger);
                    if (list == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个输出表达式");
                    }
                    result = _sqlAbstractSyntaxTree.Resolver.Resolve(expressionContext.WithAstNode(list)); //检查未知表和列的服务放到Resolver完成
                    alert = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(result);
                    if (alert != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{i + 1}个输出表达式", alert);
                    }
                    column.AstPackage().Expression = list; //解析正确后给AST包赋值
                }
            }

            //检查联合表达式的正确性
            for (int i = 0; i < entity.Relations.Count; i++)
            {
                DataSpecTreeRelationEntity relation = entity.Relations[i];
                if (!string.IsNullOrEmpty(relation.Condition))
                {
                    var list = _sqlAbstractSyntaxTree.Parser.Parse(relation.Condition, 2, _logger);
                    if (list == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个表联合条件");
                    }
                    result = _sqlAbstractSyntaxTree.Resolver.Resolve(expressionContext.WithAstNode(list)); //检查未知表和列的服务放到Resolver完成
                    alert = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(result);
                    if (alert != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{i + 1}个表联合条件", alert);
                    }
                    relation.AstPackage().Condition = list; //解析正确后给AST包赋值
                }
            }
            // Each logged time is measured from timestart, so the figures add up rather than
            // giving the time of each step.
            tmp = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse expressions finished ,timecost=[{tmp}ms]");

            //根据表联合关系提取表达式的FROM子句
            entity.AstPackage().From = _sqlAbstractSyntaxTree.BuildFromExpression(new List<TableRelationEntity>(entity.Relations),
                new List<TableSourceEntity>(entity.Sources), sheetList, entity.Id);

            //根据来源表、输出列和筛选条件生成SELECT语句
            entity.AstPackage().Query = _sqlAbstractSyntaxTree.BuildQueryExpression(entity);
            tmp = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse tree entity finished, timecost=[{tmp}ms]");
            // At this point alert is null, because every earlier non-null alert has already
            // returned, so success returns null.
            return alert;
        }

        /// <summary>
        /// Fills RawFilter, each column's RawExpression and each relation's RawCondition from the
        /// stored AST packages, so those packages must already be decompressed.
        /// </summary>
        public async Task ReverseUpdateEntityAsync(DataSpecTreeEntity entity, IExpressionTreeReverseTranslator translator)
        {
            //从缓存或数据库获取全部相关的sheet,field 信息
            IExpressionPackage package = entity.AstPackage();
            // The sheet lookup first uses the ReferenceFields string that CompressEntityAsync
            // extracted from the query.
            var sheetList = await GetSheetAndFieldsAsync(new string[] { entity.ReferenceFields });
            if (!sheetList.Any())
            {
                // The fallback loads sheets by source table id. Sorting lets First and Last bound
                // an id range, and Contains then keeps only the listed ids within that range.
                var limit = entity.Sources.Select(e => e.TableId).OrderBy(e => e).ToList();
                Expression<Func<DataSheetEntity, DataSheetEntity>> select = e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name };
                Expression<Func<DataFieldEntity, DataFieldEntity>> selectField = e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name };
                Expression<Func<DataSheetEntity, bool>> qualifer = e => e.Id >= limit.First() && e.Id <= limit.Last() && limit.Contains(e.Id);
                sheetList = await GetTemplateSheetAndFieldsAsync(qualifer, select, selectField);
            }
            // The translator needs the sheets before any Translate call so that it can map ids
            // back to names.
            translator.DataSheets = sheetList;

            //反向解析以上实体中的表达式
            if (package.Where != null || package.Having != null)
            {
                var left = translator.Translate(package.Where);
                var right = translator.Translate(package.Having);
                // The HAVING text is joined to the WHERE text with the translator's fragment only
                // when it is not empty; otherwise RawFilter is the WHERE text alone.
                if (!string.IsNullOrEmpty(right))
                {
                    entity.RawFilter = left + translator.HavingFragment + right;
                }
                else
                {
                    entity.RawFilter = left;
                }
                _logger.LogDebug("TreeEntity id = {1}, reverse filter expression {2}", entity.Id, entity.RawFilter);
            }
            foreach (var column in entity.Columns)
            {
                // Only a SelectScalarExpression is translated; any other package content,
                // including null, gives an empty string.
                if (column.AstPackage().Expression is SelectScalarExpression scalar)
                {
                    column.RawExpression = translator.Translate(scalar.Expression);
                }
                else
                {
                    column.RawExpression = string.Empty;
                }
                _logger.LogDebug("TreeEntity id = {1}, column id = {2}, reverse output expression {2}", entity.Id, column.Id, column.RawExpression);
            }
            foreach (DataSpecTreeRelationEntity relation in entity.Relations)
            {
                // A relation without a BooleanExpression condition gets an empty RawCondition
                // rather than keeping its old text.
                if (relation.AstPackage().Condition is BooleanExpression condition)
                {
                    relation.RawCondition = translator.Translate(condition);
                }
                else
                {
                    relation.RawCondition = string.Empty;
                }
                _logger.LogDebug("TreeEntity id = {1}, relation id = {2}, reverse join expression {2}", entity.Id, relation.Id, relation.RawCondition);
            }

            //可能会有部分的表名更改了，重新将TableName更新至数据库
            SyncUpdateTableName(sheetList, entity.Sources, entity.Relations);
        }

        /// <summary>
        /// Strips HTML labels from the raw filter, the join conditions and the output expressions.
        /// Null collections are skipped.
        /// </summary>
        public void FormatEntityOutput(DataSpecTreeEntity entity)
        {
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
            if (entity.Relations?.Any() == true)
            {
                // All is used only to visit every item: the lambda always returns true, so the
                // loop never stops early.
                entity.Relations.All(e =>
                {
                    e.RawCondition = RemoveHtmlLabel(e.RawCondition);
                    return true;
                });
            }
            if (entity.Columns?.Any() == true)
            {
                entity.Columns.All(e =>
                {
                    e.RawExpression = RemoveHtmlLabel(e.RawExpression);
                    return true;
                });
            }
        }

        /// <summary>
        /// The referenced fields are taken from the SELECT AST before CompressExpression packs
        /// every part, so they are stored along with the compressed package.
        /// </summary>
        public async Task CompressEntityAsync(DataSpecTreeEntity entity)
        {
            var package = entity.ExpressionInfo();
            if (package.AstPackage().Query is SqlFragment sql)
            {
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(sql);
            }
            SqlAbstractSyntaxTree.CompressExpression(package, ExpressionPart.All);
            // The work is synchronous; the completed task only keeps the asynchronous signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// part is cast straight to ExpressionPart, so callers pass that enum's value to choose
        /// which parts to unpack.
        /// </summary>
        public async Task DecompressEntityAsync(DataSpecTreeEntity entity, int part)
        {
            var package = entity.ExpressionInfo();
            SqlAbstractSyntaxTree.DecompressExpression(package, (ExpressionPart)part);
            await Task.CompletedTask;
        }

        /// <summary>
        /// 获取查询树实体分页列表
        /// </summary>
        public async Task<PagingResult<DataSpecTreeEntity>> GetTreeEntityPageListAsync(DataSpecPagingRequest request)
        {
            // Sorting by Id gives stable pages. The count and the page are two separate queries on
            // the same ordered source.
            var query = EntityQuery<DataSpecTreeEntity>(false).OrderBy(e => e.Id);
            var result = new PagingResult<DataSpecTreeEntity>(request.PageIndex, request.PageSize, await query.CountAsync(), await query.PagingQuery(request.PageIndex, request.PageSize).ToListAsync());
            var owners = result.Select(e => e.Id).ToList();
            // The relations of the whole page are loaded in one query on the Owner ids, then
            // grouped by owner.
            var list = await EntityQuery<DataSpecTreeRelationEntity>(false).Where(e => owners.Contains(e.Owner)).ToListAsync();
            var group = list.GroupBy(e => e.Owner).ToDictionary(e => e.Key, e => e.ToList());
            foreach (DataSpecTreeEntity tree in result)
            {
                // Trees with no relations keep whatever Relations value they had; only the trees
                // found in the group are given a list.
                if (!group.TryGetValue(tree.Id, out var relationList))
                {
                    continue;
                }
                tree.Relations = relationList;
            }
            return result;
        }

        /// <summary>
        /// 新增数据源树一个节点包含主表实体、输出表达式、联合表达式、联合关系表，四部分
        /// </summary>
        public async Task AddTreeEntityAsync(DataSpecTreeEntity entity)
        {
            //需要分配Id的实体项目数量为1+Columns+Sources+Relations
            var count = 1;
            // The generator is sized to the total number of ids needed. Example: 3 columns, 2
            // sources and 1 relation give a count of 1+3+2+1 = 7.
            if (entity.Columns != null)
            {
                count += entity.Columns.Count;
            }
            if (entity.Sources != null)
            {
                count += entity.Sources.Count;
            }
            if (entity.Relations != null)
            {
                count += entity.Relations.Count;
            }
            // The summary uses its own generator of size 1, separate from the block used by the
            // tree and its children.
            var identifier = CreateGenerator<DataSpecSummaryEntity>(1);
            var generator = CreateGenerator<DataSpecTreeEntity>(count);
            // The tree's Id must be assigned before the summary and child items are built, because
            // SpecId and every child's Owner copy it.
            entity.Id = await generator.NextAsync();
            var summary = new DataSpecSummaryEntity
            {
                Id = await identifier.NextAsync(),
                Type = entity.Type,
                SpecId = entity.Id,
                Name = entity.Name
            };
            await AddAsync(summary);
            await AddAsync(entity);
            if (entity.Columns != null && entity.Columns.Any())
            {
                // Seq numbers the columns from 1 in list order, which matches the 1-based column
                // numbers in ParseEntityAsync's messages.
                int seq = 1;
                entity.Columns.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    e.Seq = seq++;
                    return true;
                });
                // Columns, sources and relations each take the next ids in turn from the same
                // generator, in that order.
                AddRange(entity.Columns);
            }
            if (entity.Sources != null && entity.Sources.Any())
            {
                entity.Sources.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                AddRange(entity.Sources);
            }
            if (entity.Relations != null && entity.Relations.Any())
            {
                entity.Relations.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                AddRange(entity.Relations);
            }
        }

        /// <summary>
        /// 删除数据源树列表实体项目：包含主表实体、输出表达式、联合表达式、联合关系表
        /// </summary>
        public async Task DeleteTreeEntityListAsync(ICollection<int> list)
        {
            // Trees are matched on Id and their columns, sources and relations on Owner, so one id
            // list removes every part of each tree; an empty list matches nothing.
            RemoveRange(await EntityQuery<DataSpecTreeEntity>().Where(e => list.Contains(e.Id)).ToListAsync());
            RemoveRange(await EntityQuery<DataSpecTreeFieldEntity>().Where(e => list.Contains(e.Owner)).ToListAsync());
            RemoveRange(await EntityQuery<DataSpecTreeSourceEntity>().Where(e => list.Contains(e.Owner)).ToListAsync());
            RemoveRange(await EntityQuery<DataSpecTreeRelationEntity>().Where(e => list.Contains(e.Owner)).ToListAsync());
        }
    }
}
