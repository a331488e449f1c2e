/*
 * Runs the query stored in a tree-view spec and returns its rows as a DataTable, optionally
 * narrowed by the filter bound to a template field. The filter comes from a stored expression
 * object, a compressed AST or filter text, in that order of preference. It is wrapped into the
 * query's WHERE clause. Sheet and field metadata is loaded into an expression context, and the
 * query is translated into a relational command with parameters. The command runs, and its reader
 * is loaded into the table.
 */
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        #region 批量提取树视图数据

        public async Task<Tuple<DataTable, int>> GetTreeEntityAstOutputAsync(DataSpecTreeEntity entity,
            DataSpecPagingRequest request)
        {
            // The spec's stored AST is assumed to be a SELECT whose body is a QuerySpecification;
            // query may still be null if the body is some other query expression.
            var treeAst = entity.AstPackage().Query as SelectStatement;
            var query = treeAst!.QueryExpression as QuerySpecification;
            BooleanExpression? bindingWhere = null;

            var @where = query?.WhereClause;

            // Table ids are copied into a list so the EF predicate below can translate Contains
            // into an IN filter.
            var sources = new List<int>(entity.Sources.Select(e => e.TableId));

            Expression<Func<DataSheetEntity, bool>> predicate = e => sources.Contains(e.Id);
            TemplateFieldSpecEntity? fieldSpec = null;

            if (request.FieldId > 0)
            {
                // Projects only the columns needed to pick and read the filter, without change
                // tracking.
                fieldSpec = await CurrentContext.Set<TemplateFieldSpecEntity>()
                    .AsNoTracking()
                    .Select(e => new TemplateFieldSpecEntity
                    {
                        Id = e.Id,
                        TemplateId = e.TemplateId,
                        TableId = e.TableId,
                        SpecId = e.SpecId,
                        SpecType = e.SpecType,
                        SpecFilter = e.SpecFilter,
                        SpecAstFilter = e.SpecAstFilter
                    })
                    .FirstOrDefaultAsync(e => e.Id == request.FieldId);
            }
            else
            {
                // With no positive FieldId, the caller may pass the spec object directly; anything
                // that is not a TemplateFieldSpecEntity leaves fieldSpec null and no binding
                // filter applies.
                fieldSpec = request.FieldSpecObject as TemplateFieldSpecEntity;
            }

            var correctBindingFilter = false;
            // Filter sources are tried in order: an already-built expression object, then the
            // compressed XML AST, then parsing the raw filter text.
            if (fieldSpec is not null)
            {
                if (fieldSpec.SpecFilterObject is BooleanExpression bindingWhereObject)
                {
                    bindingWhere = bindingWhereObject;
                }
                else if (fieldSpec.SpecAstFilter is not null)
                {
                    var ast = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(fieldSpec.SpecAstFilter);
                    bindingWhere = ast?.Where;
                }
                else if (!string.IsNullOrEmpty(fieldSpec.SpecFilter))
                {
                    var statement = _sqlAbstractSyntaxTree.Parser.Parse(fieldSpec.SpecFilter, 2, _logger) as BooleanExpression;
                    if (statement is null)
                    {
                        _logger.LogWarning("Can not parse filter expression as BooleanExpression, filter=[" +
                                           fieldSpec.SpecFilter + "]");
                    }

                    bindingWhere = statement;
                    // Only text-parsed filters are marked, so the resolver check below runs just
                    // for them.
                    correctBindingFilter = true;
                }

                // When a filter exists, the template's own sheets are loaded too, so the filter's
                // columns can be resolved against the model.
                if (bindingWhere is not null)
                {
                    // 绑定当前的表
                    predicate = (e => sources.Contains(e.Id) || e.Owner == fieldSpec!.TemplateId);
                }
            }

#pragma warning disable CA1861 // 避免将常量数组作为参数
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId
            };
#pragma warning restore CA1861 // 避免将常量数组作为参数
            var all = await GetTemplateSheetAndFields(predicate, sheetSelector, fieldSelector, true);
            // The context carries the loaded sheets and fields so that the resolver and translator
            // can map names in the AST to tables and columns.
            var expContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(all);

            if (bindingWhere is not null)
            {
                if (correctBindingFilter)
                {
                    // Any fragment the resolver returns counts as unrecognized; only the first is
                    // logged, and execution continues.
                    var fragments = _sqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(bindingWhere));
                    if (fragments is not null && fragments.Any())
                    {
                        _logger.LogWarning(
                            string.Format("Unrecognized expression fragment:{0}", fragments.First()));
                    }
                }

                if (@where is not null)
                {
                    // Each side is parenthesized so that operators inside either condition cannot
                    // regroup with the other when the two are combined.
                    var combine = new BooleanBinaryExpression
                    {
                        TokenId = 7,
                        FirstExpression = new BooleanParenthesisExpression
                        {
                            Expression = @where.SearchCondition
                        },
                        SecondExpression = new BooleanParenthesisExpression
                        {
                            Expression = bindingWhere
                        }
                    };
                    @where.SearchCondition = combine;
                }
                else if (query is not null)
                {
                    // With no existing WHERE, the binding filter becomes the whole WHERE clause.
                    query.WhereClause = new WhereClause
                    {
                        SearchCondition = bindingWhere
                    };
                }
            }

            // 生成的AST此处OFFSET_CLAUSE 会导致生成的sql语句中`TOP()` 选项缺失。因此强制设置为null
            query!.OffsetClause = null!;
            // Translation fills the context's command builder, which is built and run below.
            _sqlAbstractSyntaxTree.Translator.Translate(query!, expContext);

            // 端头参数化
            if (request.FieldId > 0 && !string.IsNullOrWhiteSpace(request.Param))
            {
                // The row-source parameter is registered only when a field id and a non-blank
                // Param are both given.
                expContext.ParameterValueProvider.TryAddRowSource(request.Param, out var p);
            }

            var dt = new DataTable();
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                using var reader
                    = await command.ExecuteReaderAsync(
                        DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider)));
                dt.Load(reader.DbDataReader);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so callers get an empty or partly loaded
                // table.
                _logger.LogWarning(ex, "Failed to execute dataspec-tree command");
            }

            // The second tuple item is always 0 here; no total row count is computed.
            return new Tuple<DataTable, int>(dt, 0);
        }

        #endregion
    }
}
