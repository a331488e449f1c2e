/*
 * Builds and checks the filters that a data-spec list query can carry, by editing the SQL syntax
 * tree of a query specification in place. CheckListEntityAstCommandAsync trial-runs an entity's
 * query for a single row and returns a localized error message, or null if it ran. The three Build
 * methods each add predicates to the query's WHERE clause and OR them onto any condition already
 * there. Two of them also register raw parameters on the shared ExpressionContext; the parameter
 * names they insert into the tree come from that context's generator, so the tree and the command
 * builder have to be built from the same context.
 */
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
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
        /// Returns null when the query translated, ran and read without throwing. The entity's
        /// AstPackage query must be a SelectStatement whose QueryExpression is a
        /// QuerySpecification; otherwise the dereference happens before the try block, and the
        /// exception reaches the caller instead of becoming a message.
        /// </summary>
        public async Task<string> CheckListEntityAstCommandAsync(DataSpecListEntity entity)
        {
            var selectStatement = entity.AstPackage().Query as SelectStatement;
            var oldQuery = selectStatement.QueryExpression;
            var query = oldQuery as QuerySpecification;
            // Keeps the original paging and ordering so the finally block can put them back after
            // the temporary probe clauses have been used.
            var oldPagination = query.OffsetClause;
            var oldOrderBy = query.OrderByClause;

            // Ordering by the literal 1 gives the OFFSET/FETCH clause below an ORDER BY to attach
            // to, without depending on the query's own ordering.
            query.OrderByClause = new OrderByClause
            {
                OrderByElements = new List<ExpressionWithSortOrder>
                {
                    new ExpressionWithSortOrder { Expression = new IntegerLiteral { Value = "1" } }
                }
            };

            // OFFSET 0 FETCH 1 limits the trial run to at most one row.
            query.OffsetClause = new OffsetClause
            {
                OffsetExpression = new IntegerLiteral { Value = "0" },
                FetchExpression = new IntegerLiteral { Value = "1" }
            };

            string error = null;
            try
            {
                var expContext = entity.Attribute<ExpressionContext>();
                Check.NotNull(expContext, nameof(expContext));
                _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);

                var command = expContext.RelationalCommandBuilder.Build();
                // Each parameter the translator emitted is keyed by its InvariantName when the
                // parameter object is built for the command.
                var dbParams = DbContextProvider.CreateParameterObject(command.Parameters
                    .ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));

                using (var dataReader = await command.ExecuteReaderAsync(dbParams))
                {
                    // Reading the first row makes any error the database raises while producing
                    // rows surface inside this try block.
                    await dataReader.ReadAsync();
                }
            }
            catch (Exception exp)
            {
                // Any failure, whether in translation, execution or reading, is turned into a
                // localized CheckExpressionFailed message that includes the exception text.
                error = _localizer.GetString(LoggingEvents.CheckExpressionFailed, exp.Message);
            }
            finally
            {
                // Runs on both success and failure, so the in-place edits to the tree never
                // outlive this call.
                query.OrderByClause = oldOrderBy;
                query.OffsetClause = oldPagination;
            }

            return error;
        }

        /// <summary>
        /// Only classfilter[0] is parsed. Each filter column that has a matching predicate
        /// parameter and a scalar select expression adds one equality test, and these tests are
        /// ORed together.
        /// </summary>
        private void BuildClassFilterExpression(ExpressionContext context, QuerySpecification query, IReadOnlyCollection<DataSpecListFieldEntity> filterColumns, string[] classfilter)
        {
            if (!filterColumns.Any() || classfilter == null || classfilter.Length < 1)
            {
                return;
            }

            var predicateParams = PredicateParam.Parse(classfilter[0]);
            if (!predicateParams.Any())
            {
                return;
            }

            // Used as the root of the OR chain. It starts with the existing WHERE condition on the
            // left, and the first new predicate fills its right side.
            var boolBinary = new BooleanBinaryExpression
            {
                TokenId = SqlDataTypes.Or,
                FirstExpression = query.WhereClause?.SearchCondition
            };

            if (boolBinary.FirstExpression != null &&
                boolBinary.FirstExpression is not BooleanParenthesisExpression)
            {
                boolBinary.FirstExpression = new BooleanParenthesisExpression { Expression = boolBinary.FirstExpression };
            }

            // Chooses the first argument passed to the DateDiffer function below: a bare literal
            // when the generation helper's type name ends in SqlServerSqlGenerationHelper, and the
            // quoted form otherwise.
            var dollarSign = context.RuntimeSqlGenerationHelper.GetType().FullName.EndsWith("SqlServerSqlGenerationHelper") ? "dd" : "'dd'";

            // Tracks the node whose right side receives the next predicate. This keeps the chain
            // right-nested without walking it again on each pass.
            var subCondition = boolBinary;
            for (var i = 0; i < filterColumns.Count; i++)
            {
                var col = filterColumns.ElementAt(i);
                // Columns are matched to parameters by Id. When several parameters share an Id,
                // only the first is used.
                var predParam = predicateParams.FirstOrDefault(e => e.Identifier == col.Id);
                if (predParam == null)
                {
                    continue;
                }

                if (col.AstPackage().Expression is not SelectScalarExpression selectScalar)
                {
                    continue;
                }

                var selectScalarExp = selectScalar.Expression;
                var booleanExp = new BooleanComparisonExpression
                {
                    ComparisonType = BooleanComparisonType.Equals
                };

                var paramName = context.ParameterNameGenerator.GenerateNext();
                var variableRef = new VariableReference
                {
                    Name = context.RuntimeSqlGenerationHelper.GenerateParameterName(paramName)
                };

                // MultipleChoice values become DateDiffer(dollarSign, column, @p) = 0. Every other
                // type becomes a plain (column) = @p.
                if (predParam.Type == DataSpecPredicateParamType.MultipleChoice)
                {
                    booleanExp.FirstExpression = new FunctionCall
                    {
                        FunctionId = (int)Zennemex.Renvevio.Sql.SqlFunctionType.DateDiffer,
                        Parameters = new List<ScalarExpression>
                            {
                                new StringLiteral { Value = dollarSign },
                                selectScalarExp,
                                variableRef
                            }
                    };
                    booleanExp.SecondExpression = new IntegerLiteral { Value = "0" };
                }
                else
                {
                    // Wraps the column expression in parentheses only if it is not already
                    // parenthesised.
                    booleanExp.FirstExpression = selectScalarExp is ParenthesisExpression ? selectScalarExp : new ParenthesisExpression { Expression = selectScalarExp };
                    booleanExp.SecondExpression = variableRef;
                }

                var dbType = System.Data.DbType.String;
                object parameterValue = predParam.Value;
                switch (predParam.Type)
                {
                    case DataSpecPredicateParamType.Number:
                        {
                            dbType = System.Data.DbType.Decimal;
                            // A failed parse leaves the value as the default, so "abc" is sent as
                            // 0. Dates fall back to DateTime.MinValue in the same way.
                            double.TryParse(predParam.Value, out var number);
                            parameterValue = number;
                            break;
                        }

                    case DataSpecPredicateParamType.Date:
                        {
                            dbType = System.Data.DbType.DateTime;
                            DateTime.TryParse(predParam.Value, out var date);
                            parameterValue = date;
                            break;
                        }
                }

                context.RelationalCommandBuilder.AddRawParameter(paramName, dbType, parameterValue);

                // Trace for existing W and matches A then B: A fills boolBinary's right side,
                // giving (W) OR A. B finds that side occupied, so A OR B replaces it and becomes
                // the new subCondition, giving (W) OR (A OR B).
                if (subCondition.SecondExpression != null)
                {
                    var newSubCondition = new BooleanBinaryExpression
                    {
                        TokenId = SqlDataTypes.Or,
                        FirstExpression = subCondition.SecondExpression,
                        SecondExpression = booleanExp
                    };

                    subCondition.SecondExpression = newSubCondition;
                    subCondition = newSubCondition;
                }
                else
                {
                    subCondition.SecondExpression = booleanExp;
                }
            }

            // With no prior WHERE, only the OR chain of new predicates is used, so no empty left
            // operand is emitted.
            var searchCondition = boolBinary.FirstExpression == null ? boolBinary.SecondExpression : boolBinary;
            if (searchCondition != null)
            {
                query.WhereClause = new WhereClause { SearchCondition = searchCondition };
            }
        }

        /// <summary>
        /// Adds a LIKE predicate for each parsed condition that has an identifier, a non-empty
        /// value and a column with a scalar select expression. These predicates are combined and
        /// ORed onto the existing WHERE.
        /// </summary>
        private void BuildQueryFilterExpression(ExpressionContext context, QuerySpecification query, IReadOnlyDictionary<int, DataSpecListFieldEntity> columns, string conditions)
        {
            if (!columns.Any())
            {
                return;
            }

            var predicateParams = PredicateParam.Parse(conditions);
            if (!predicateParams.Any())
            {
                return;
            }

            var boolBinary = new BooleanBinaryExpression
            {
                TokenId = SqlDataTypes.Or,
                FirstExpression = query.WhereClause?.SearchCondition
            };

            if (boolBinary.FirstExpression != null &&
                boolBinary.FirstExpression is not BooleanParenthesisExpression)
            {
                boolBinary.FirstExpression = new BooleanParenthesisExpression { Expression = boolBinary.FirstExpression };
            }

            var expLst = new List<BooleanExpression>();
            foreach (var item in predicateParams)
            {
                if (!item.Identifier.HasValue ||
                    string.IsNullOrEmpty(item.Value))
                {
                    continue;
                }

                // The identifier is looked up directly as a key in the columns dictionary, and
                // conditions naming unknown columns are skipped.
                if (!columns.TryGetValue(item.Identifier.Value, out var column))
                {
                    continue;
                }

                if (column.AstPackage().Expression is not SelectScalarExpression selectScalar)
                {
                    continue;
                }

                var selectScalarExp = selectScalar.Expression;
                var likePredicate = new LikePredicate
                {
                    NotTokenId = SqlDataTypes.Undefined,
                    LikeTokenId = SqlDataTypes.Like,
                    FirstExpression = selectScalarExp
                };

                var paramName = context.ParameterNameGenerator.GenerateNext();
                var variableRef = new VariableReference
                {
                    Name = context.RuntimeSqlGenerationHelper.GenerateParameterName(paramName)
                };
                var dbType = System.Data.DbType.String;
                // Adds wildcards on both sides unless the user supplied one at either end. For
                // example, "abc" becomes "%abc%", while "abc%" is sent unchanged.
                object paramValue = (item.Value.StartsWith('%') || item.Value.EndsWith('%')) ? item.Value : $"%{item.Value}%";
                context.RelationalCommandBuilder.AddRawParameter(paramName, dbType, paramValue);
                likePredicate.SecondExpression = variableRef;
                expLst.Add(likePredicate);
            }

            var searchCondition = query.WhereClause?.SearchCondition;
            if (expLst.Any())
            {
                // The combined predicates are wrapped in parentheses below, so their internal
                // operators stay grouped apart from the existing condition.
                var combinedExp = _sqlAbstractSyntaxTree.CombineBooleanExpressions(expLst, true);
                if (searchCondition == null)
                {
                    searchCondition = combinedExp;
                }
                else
                {
                    searchCondition = new BooleanBinaryExpression
                    {
                        TokenId = SqlDataTypes.Or,
                        FirstExpression = searchCondition is not BooleanParenthesisExpression ? new BooleanParenthesisExpression { Expression = searchCondition } : searchCondition,
                        SecondExpression = new BooleanParenthesisExpression { Expression = combinedExp }
                    };
                }
            }

            // The WHERE clause is replaced only when a new condition was actually built, so a call
            // that adds nothing leaves query.WhereClause as it was.
            if (searchCondition != null &&
                searchCondition != query.WhereClause?.SearchCondition)
            {
                query.WhereClause = new WhereClause { SearchCondition = searchCondition };
            }
        }

        /// <summary>
        /// Filters on one shared value across every selected column that is marked Queryable and
        /// has some expression. The select element's column alias must parse as the column's
        /// integer Id.
        /// </summary>
        private void BuildDynamicQueryFilter(DataSpecListEntity entity, QuerySpecification query, ScalarExpression filterValue)
        {
            if (entity.Columns == null || !entity.Columns.Any())
            {
                return;
            }

            var searchCondition = query.WhereClause?.SearchCondition;
            var queryableCols = entity.Columns.Where(e =>
                e.Queryable == true &&
                (e.AstExpression != null || e.AstPackage().Expression != null || !string.IsNullOrEmpty(e.Expression))).ToList();

            // The corrector is used only to detect aggregates, which this method keeps out of the
            // row-level WHERE predicates it adds.
            var exprCorrector = _sqlAbstractSyntaxTree.Corrector;

            var expLst = new List<BooleanExpression>();
            foreach (SelectElement item in query.SelectElements)
            {
                // Skips non-scalar elements, elements without an expression or alias, aliases that
                // are not a queryable column Id, and aggregate expressions.
                if (item is not SelectScalarExpression scalar || 
                    scalar.Expression == null || 
                    scalar.ColumnName == null || 
                    !int.TryParse(scalar.ColumnName.Identifier.Value, out var colId) ||
                    !queryableCols.Any(e => e.Id == colId) ||
                    exprCorrector.HasAggregateFunction(scalar.Expression))
                {
                    continue;
                }

                // Every predicate reuses the same filterValue node as its right side, so all
                // columns are compared against one value.
                expLst.Add(new LikePredicate
                {
                    NotTokenId = SqlDataTypes.Undefined,
                    LikeTokenId = SqlDataTypes.Like,
                    FirstExpression = scalar.Expression,
                    SecondExpression = filterValue
                });
            }

            if (expLst.Any())
            {
                // The second argument differs from the one used in BuildQueryFilterExpression. The
                // result is still ORed onto any existing condition in the same way.
                var combinedExp = _sqlAbstractSyntaxTree.CombineBooleanExpressions(expLst, false);
                if (searchCondition == null)
                {
                    searchCondition = combinedExp;
                }
                else
                {
                    searchCondition = new BooleanBinaryExpression
                    {
                        TokenId = SqlDataTypes.Or,
                        FirstExpression = searchCondition is not BooleanParenthesisExpression ? new BooleanParenthesisExpression { Expression = searchCondition } : searchCondition,
                        SecondExpression = new BooleanParenthesisExpression { Expression = combinedExp }
                    };
                }
            }

            // Compared by reference with the current condition, so WHERE is rebuilt only when
            // predicates were added.
            if (searchCondition != null &&
                searchCondition != query.WhereClause?.SearchCondition)
            {
                query.WhereClause = new WhereClause { SearchCondition = searchCondition };
            }
        }
    }
}
