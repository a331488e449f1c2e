/*
 * Serves combo-box entities whose items come either from stored fixed nodes or from an SQL syntax
 * tree kept on the entity. Before storage, CompressEntityAsync records the fields the query
 * references and compresses the tree. ReverseUpdateEntityAsync later uses those ReferenceFields to
 * load sheets and turn the stored Where tree back into RawFilter text.
 * CheckComboEntityAstCommandAsync and GetComboEntityAstOutputAsync both edit the entity's own
 * query tree in place, translate it through an ExpressionContext into a relational command, and
 * run it. The check puts the tree back afterwards, while the output method leaves its changes on
 * the tree.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Options;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        /// <summary>
        /// Builds RawFilter text from the stored Where tree. Sheets and fields come from
        /// ReferenceFields first. If that lookup returns nothing, it falls back to the entity's own
        /// table, found by TableId, using reduced projections.
        /// </summary>
        public async Task ReverseUpdateEntityAsync(DataSpecComboEntity entity, IExpressionTreeReverseTranslator translator)
        {
            // No Ast empty exit.
            var package = entity.AstPackage();
            // With no syntax package there is nothing to translate, so RawFilter keeps its current
            // value.
            if (package.IsNull())
            {
                _logger.LogDebug("ComboEntity id = {1}, expression package is empty, reverse process skipped", entity.Id);
                return;
            }

            // ReferenceFields is wrapped in a single-element array because the lookup takes a
            // collection.
            var reverseDataSources = await GetSheetAndFieldsAsync(new[] { entity.ReferenceFields });
            if (!reverseDataSources.Any())
            {
                // The projections load only the sheet and field columns listed here instead of
                // whole entities.
                Expression<Func<DataSheetEntity, DataSheetEntity>> SheetProjection = e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name };
                Expression<Func<DataFieldEntity, DataFieldEntity>> FieldProjection = e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name };
                Expression<Func<DataSheetEntity, bool>> predicate = e => e.Id == entity.TableId;

                reverseDataSources = await GetTemplateSheetAndFieldsAsync(predicate, SheetProjection, FieldProjection, false);
            }

            // The sheets are assigned before Translate is called, so the translation works against
            // this set.
            translator.DataSheets = reverseDataSources;
            // If there is no Where tree, RawFilter is left as it was.
            if (package.Where != null)
            {
                entity.RawFilter = translator.Translate(package.Where);
                _logger.LogDebug("ComboEntity id = {1}, reverse filter expression {2}", entity.Id, entity.RawFilter);
            }
        }

        /// <summary>
        /// Only RawFilter is changed; it is passed through RemoveHtmlLabel for display.
        /// </summary>
        public void FormatEntityOutput(DataSpecComboEntity entity)
        {
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
        }

        /// <summary>
        /// 压缩entity中的ast信息
        /// </summary>
        public async Task CompressEntityAsync(DataSpecComboEntity entity)
        {
            // Extract before Compress
            IExpressionInfo expressionInfo = entity.ExpressionInfo();
            // Reference fields are taken only when the query is a SqlFragment; otherwise
            // ReferenceFields keeps its earlier value. ReverseUpdateEntityAsync later looks up
            // sheets by this value.
            if (expressionInfo.AstPackage().Query is SqlFragment sqlFragment)
            {
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(sqlFragment);
                _logger.LogDebug("ComboEntity id = {1}, extract reference field {2}", entity.Id, entity.ReferenceFields);
            }

            // Compress
            SqlAbstractSyntaxTree.CompressExpression(expressionInfo, ExpressionPart.All);

            // No asynchronous work happens here; awaiting a completed task only satisfies the
            // async signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// 解压缩entity中的ast信息
        /// </summary>
        public async Task DecompressEntityAsync(DataSpecComboEntity entity, int part)
        {
            var context = entity.ExpressionInfo();
            // part is cast straight to ExpressionPart with no range check, so the caller's int
            // must match that enum's values.
            SqlAbstractSyntaxTree.DecompressExpression(context, (ExpressionPart)part);

            await Task.CompletedTask;
        }

        /// <summary>
        /// 构造SelectStatement解释树对象
        /// </summary>
        private SelectStatement BuildQueryExpression(DataSpecComboEntity entity)
        {
            // Builds SELECT [DISTINCT] "table"."value" FROM "table" [WHERE ...] [ORDER BY
            // "table"."sort"] from the entity's ids. The ExpressionContext attribute, the sheet
            // with TableId and the value field must all exist, or Check.NotNull stops the build.
            var context = entity.Attribute<ExpressionContext>();
            Check.NotNull<ExpressionContext>(context, nameof(context));
            var sheet = context.Model.FirstOrDefault(e => e.Id == entity.TableId);
            Check.NotNull<DataSheetEntity>(sheet, nameof(sheet));
            var valueField = sheet.Children.FirstOrDefault(e => e.Id == entity.ValueFieldId);
            Check.NotNull<DataFieldEntity>(valueField, nameof(valueField));
            DataFieldEntity sortField = null;
            // A SortFieldId of zero or less means no sorting. A positive id that is not found also
            // leaves sortField null.
            if (entity.SortFieldId > 0)
                sortField = sheet.Children.FirstOrDefault(e => e.Id == entity.SortFieldId);


            //FromClause
            var tableIdentifier = new Zennemex.Renvevio.Sql.Ast.Identifier()
            {
                Value = sheet.TableName,
                QuoteType = QuoteType.DoubleQuote
            };

            // Table and column names are double-quoted, which keeps their case and lets reserved
            // words be used as names.
            var columnIdentifier = new Zennemex.Renvevio.Sql.Ast.Identifier()
            {
                Value = valueField.Column,
                QuoteType = QuoteType.DoubleQuote
            };

            var queryExpression = new QuerySpecification()
            {
                UniqueRowFilter = entity.Distinct ? UniqueRowFilter.Distinct : UniqueRowFilter.All,
                WhereClause = default(WhereClause),
                HavingClause = default(HavingClause)
            };

            //WhereClause
            var package = entity.AstPackage();
            // Where is cast with as, so a non-boolean Where still produces a WhereClause but with
            // a null SearchCondition.
            if (package.Where != null)
            {
                queryExpression.WhereClause = new WhereClause()
                {
                    SearchCondition = package.Where as BooleanExpression
                };
            }

            // Table relation expression
            var tableExpress = new TableReferenceExpression()
            {
                This = false,
                TableId = sheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };

            // The same tableIdentifier instance is shared by the FROM reference and every column
            // reference.
            tableExpress.MultiPartIdentifier.Identifiers.Add(tableIdentifier);

            // Output table expression
            queryExpression.FromClause = new FromClause();
            queryExpression.FromClause.TableReferences.Add(tableExpress);

            // Output field(column) relation expression
            var columnExpress = new ColumnReferenceExpression()
            {
                This = false,
                TableId = sheet.Id,
                ColumnId = valueField.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };

            // Column references are two-part identifiers, table then column.
            columnExpress.MultiPartIdentifier.Identifiers.Add(tableIdentifier);
            columnExpress.MultiPartIdentifier.Identifiers.Add(columnIdentifier);
            var selection = new SelectScalarExpression()
            {
                Expression = columnExpress
            };

            queryExpression.SelectElements.Add(selection);

            //OrderbyClause
            if (sortField != null)
            {
                var sortColumnIdentifier = new Zennemex.Renvevio.Sql.Ast.Identifier()
                {
                    Value = sortField.Column,
                    QuoteType = QuoteType.DoubleQuote
                };

                var sortColumnExpress = new ColumnReferenceExpression()
                {
                    This = false,
                    TableId = sheet.Id,
                    ColumnId = sortField.Id,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };

                sortColumnExpress.MultiPartIdentifier.Identifiers.Add(tableIdentifier);
                sortColumnExpress.MultiPartIdentifier.Identifiers.Add(sortColumnIdentifier);

                // Under SELECT DISTINCT, databases generally require ORDER BY columns to appear in
                // the select list, so the sort column is added as a second output. This happens
                // even when SortOrder produces no ORDER BY.
                if (entity.Distinct)
                {
                    queryExpression.SelectElements.Add(new SelectScalarExpression()
                    {
                        Expression = sortColumnExpress
                    });
                }

                // A SortOrder of -1 gives descending and 1 gives ascending. Any other value, such
                // as 0, gives no ORDER BY even when a sort field exists.
                if (entity.SortOrder == 1 || entity.SortOrder == -1)
                {
                    var oreder = entity.SortOrder == -1 ? Zennemex.Renvevio.Sql.Ast.SortOrder.Descending : Zennemex.Renvevio.Sql.Ast.SortOrder.Ascending;
                    var orderField = new ExpressionWithSortOrder()
                    {
                        Expression = sortColumnExpress,
                        SortOrder = oreder
                    };

                    var orderby = new OrderByClause();
                    orderby.OrderByElements.Add(orderField);

                    queryExpression.OrderByClause = orderby;
                }
            }

            //QueryExpression
            var queryStatement = new SelectStatement()
            {
                QueryExpression = queryExpression
            };

            // Only the statement tree is returned; nothing is translated or executed here.
            return queryStatement;
        }


        // 检查脚本语切是否通过.
        public async Task<string> CheckComboEntityAstCommandAsync(DataSpecComboEntity entity)
        {
            // Returns null when the probe query runs, and the exception message otherwise.
            string error = default;

            // 构造检测类型的Ast语法树
            var ast = entity.AstPackage();
            SelectStatement queryStatement = ast.Query as SelectStatement;
            QuerySpecification queryExpression = queryStatement.QueryExpression as QuerySpecification;
            // Only the QuerySpecification cast is guarded here.
            Check.NotNull(queryExpression, "query");

            // The original clauses are saved so that finally can restore them on the entity's own
            // tree, which the probe edits in place.
            var oldPagination = queryExpression.OffsetClause;
            var oldOrderBy = queryExpression.OrderByClause;
            // ORDER BY 1 sorts by the first select column. It is there because OFFSET/FETCH syntax
            // needs an ORDER BY. Together with offset 0 and fetch 1, the probe reads at most one
            // row.
            queryExpression.OrderByClause = new OrderByClause()
            {
                OrderByElements = new List<ExpressionWithSortOrder>() { new ExpressionWithSortOrder { Expression = new Zennemex.Renvevio.Sql.Ast.IntegerLiteral { Value = "1" } } }
            };


            queryExpression.OffsetClause = new OffsetClause()
            {
                OffsetExpression = new Zennemex.Renvevio.Sql.Ast.IntegerLiteral { Value = "0" },
                FetchExpression = new Zennemex.Renvevio.Sql.Ast.IntegerLiteral { Value = "1" }
            };

            // 通过翻译表达式进行检验
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull<ExpressionContext>(expContext, nameof(expContext));
            expContext.WithOption(new ExpressionContextOption(false, false, false));

            try
            {
                // Translation writes into expContext.RelationalCommandBuilder, which is why Build
                // is called only afterwards.
                _sqlAbstractSyntaxTree.Translator.Translate(queryExpression, expContext);

                var relationalBuilder = expContext.RelationalCommandBuilder;
                var relationalCommand = relationalBuilder.Build();

                var valueProvider = new Dictionary<string, object>();
                // Every command parameter maps, by its invariant name, to the same
                // ParameterValueProvider object.
                foreach (var parameter in relationalCommand.Parameters)
                    valueProvider[parameter.InvariantName] = expContext.ParameterValueProvider;

                var parameterObject = DbContextProvider.CreateParameterObject(valueProvider);
                using var dataReader = await relationalCommand.ExecuteReaderAsync(parameterObject);

                // Reading the first row makes the database actually run the query. An empty result
                // still counts as passing.
                var ret = await dataReader.ReadAsync();
            }
            catch (Exception e)
            {
                // Any failure, from translating the query through reading, becomes the returned
                // message. A null result means the query ran.
                error = e.Message;
            }
            finally
            {
                // The restore runs whether translation, execution or reading succeeded or failed.
                queryExpression.OrderByClause = oldOrderBy;
                queryExpression.OffsetClause = oldPagination;
            }

            return error;
        }


        /// <summary>
        /// 获取ComboBox数据列表，返回第一字段列表。
        /// </summary>
        public async Task<IEnumerable<string>> GetComboEntityOutputAsync(DataSpecComboEntity entity)
        {
            // Only the Fixed source type reads stored nodes; any other source type gets an empty
            // sequence here.
            if (entity.SourceType == (int)DataSourceType.Fixed)
            {
                // Takes only this entity's nodes whose State is true.
                var query = CurrentContext.Set<DataSpecComboNodeEntity>().AsNoTracking().Where(e => e.Owner == entity.Id && e.State);
                if (entity.Distinct)
                {
                    // Groups by Item text and orders each group by its largest Seq. For example,
                    // "A" at Seq 2 and 5 sorts by 5, so "B" at Seq 3 comes first. The query is
                    // returned unmaterialised and runs when enumerated.
                    return query
                        .GroupBy(e => e.Item)
                        .OrderBy(e => e.Max(t => t.Seq))
                        .Select(e => e.Key);
                }
                else
                {
                    // Without Distinct, the list is materialised here in Seq order and may contain
                    // repeated items.
                    return await query.OrderBy(e => e.Seq).Select(e => e.Item).ToListAsync();
                }
            }

            return Enumerable.Empty<string>();
        }


        /// <summary>
        /// 返回ComboEntityAst查询后得到的数据。
        /// </summary>
        /// <param name="entity">ComboBox对象</param>
        /// <param name="request">查询ComboBox的请求参数</param>
        public async Task<Tuple<DataTable, string>> GetComboEntityAstOutputAsync(DataSpecComboEntity entity, DataSpecPagingRequest request)
        {
            // The table and the error are returned together. The error is null on success, and the
            // table may be empty or partly filled when an error occurred.
            string error = default;

            // 构造语法树
            var ast = entity.AstPackage();
            SelectStatement queryStatement = ast.Query as SelectStatement;
            QuerySpecification queryExpression = queryStatement.QueryExpression as QuerySpecification;

            // Row limits and paging are removed from the entity's tree so all rows come back. They
            // are not restored afterwards.
            queryExpression.TopRowFilter = null;
            queryExpression.OffsetClause = null;

            #region 模板类型的绑定
            BooleanExpression bindingWhere = default;

            var whereClause = queryExpression.WhereClause;
            // By default only the entity's own sheet is loaded.
            Expression<Func<DataSheetEntity, bool>> predicate = e => e.Id == entity.TableId;

            TemplateFieldSpecEntity fieldSpec = default;
            // A positive FieldId loads the spec from the database; otherwise the spec object
            // carried on the request is used.
            if (request.FieldId > 0)
            {
                var specSet = CurrentContext.Set<TemplateFieldSpecEntity>().AsNoTracking().Select(e => new TemplateFieldSpecEntity
                {
                    Id = e.Id,
                    TemplateId = e.TemplateId,
                    TableId = e.TableId,
                    SpecId = e.SpecId,
                    SpecType = e.SpecType,
                    SpecFilter = e.SpecFilter,
                    SpecAstFilter = e.SpecAstFilter,
                });
                fieldSpec = await specSet.FirstOrDefaultAsync(e => e.Id == request.FieldId);
            }
            else
            {
                fieldSpec = request.FieldSpecObject as TemplateFieldSpecEntity;
            }

            bool correctBindingFilter = false;
            if (null != fieldSpec)
            {
                // Order of preference: the cached SpecFilterObject, then the compressed
                // SpecAstFilter, then parsing the SpecFilter text. Only the text path marks the
                // filter for the resolve check further down.
                if (fieldSpec.SpecFilterObject is BooleanExpression cacheObject)
                {
                    bindingWhere = cacheObject;
                }
                else if (null != fieldSpec.SpecAstFilter)
                {
                    var package = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(fieldSpec.SpecAstFilter);
                    bindingWhere = package?.Where;
                }
                else if (!string.IsNullOrEmpty(fieldSpec.SpecFilter))
                {
                    var fragment = _sqlAbstractSyntaxTree.Parser.Parse(fieldSpec.SpecFilter, 2) as BooleanExpression;
                    // When the parse result is not a BooleanExpression, bindingWhere becomes null
                    // and no binding filter is applied.
                    if (null == fragment)
                    {
                        _logger.LogWarning("Can not parse filter expression as BooleanExpression, filter=[" + fieldSpec.SpecFilter + "]");
                    }
                    bindingWhere = fragment;
                    correctBindingFilter = true;
                }

                if (null != bindingWhere)
                {
                    // With a binding filter, sheets owned by the spec's template are loaded as
                    // well as the entity's table.
                    predicate = e => e.Id == entity.TableId || e.Owner == fieldSpec.TemplateId;
                }
            }
            #endregion

            Expression<Func<DataSheetEntity, DataSheetEntity>> SheetProjection = e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name };
            Expression<Func<DataFieldEntity, DataFieldEntity>> FieldProjection = e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name, NormalizedId = e.NormalizedId };

            var ds = await GetTemplateSheetAndFields(predicate, SheetProjection, FieldProjection, true);

            //创建翻译上下文
            var expContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(ds);

            if (null != bindingWhere)
            {
                // 绑定的BooleanExpression
                if (correctBindingFilter)
                {
                    // Resolve returning any fragments is logged as unrecognised. Only the first
                    // one is logged, and the query still runs.
                    var fragments = _sqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(bindingWhere));
                    if (fragments != null && fragments.Any())
                    {
                        _logger.LogWarning($"Unrecognized expression fragment:{fragments.First()}");
                    }
                }


                // 本身的Filter与绑定的Filter进行合并 And 操作
                if (null != whereClause)
                {
                    // Both sides are wrapped in parentheses so that the operators inside either
                    // filter keep their grouping after the merge.
                    var merge = new BooleanBinaryExpression()
                    {
                        TokenId = 7,
                        FirstExpression = new BooleanParenthesisExpression { Expression = whereClause.SearchCondition },
                        SecondExpression = new BooleanParenthesisExpression { Expression = bindingWhere },
                    };

                    whereClause.SearchCondition = merge;
                }
                else
                {
                    // With no filter of its own, the binding filter becomes the whole WHERE.
                    queryExpression.WhereClause = new WhereClause
                    {
                        SearchCondition = bindingWhere
                    };
                }
            }

            //创建翻译选项
            expContext.WithOption(new ExpressionContextOption(false, false, false));

            //执行解析
            _sqlAbstractSyntaxTree.Translator.Translate(queryExpression, expContext);

            // Param is added as a row source only when FieldId is positive and Param is not blank;
            // the out result is discarded.
            if (request.FieldId > 0 && !string.IsNullOrWhiteSpace(request.Param))
            {
                expContext.ParameterValueProvider.TryAddRowSource(request.Param, out _);
            }

            var table = new DataTable();

            try
            {
                //创建关系命令
                var relationalBuilder = expContext.RelationalCommandBuilder;
                var relationalCommand = relationalBuilder.Build();

                var valueProvider = new Dictionary<string, object>();
                foreach (var parameter in relationalCommand.Parameters)
                    valueProvider[parameter.InvariantName] = expContext.ParameterValueProvider;

                var parameterObject = DbContextProvider.CreateParameterObject(valueProvider);
                using var dataReader = await relationalCommand.ExecuteReaderAsync(parameterObject);

                // DataTable.Load reads every remaining row and column from the reader.
                table.Load(dataReader.DbDataReader);
            }
            catch (Exception e)
            {
                // Failures while building, executing or loading are returned as the message.
                error = e.Message;
            }

            return new Tuple<DataTable, string>(table, error);
        }

    }
}
