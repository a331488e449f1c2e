/*
 * Turns query-formula and notification entities into SQL syntax-tree changes, and moves
 * syntax-tree parts in and out of a compressed binary form. The two matching builders edit a
 * QuerySpecification in place. The automatic one adds destination-sheet columns found in
 * WHERE/HAVING to the select list. The manual one adds ISNULL equality tests to WHERE. Both write
 * the ids they used to MatchFields as comma-separated text. CombineQueryExpressions folds a list
 * of queries pairwise into one binary tree. BuildCondition turns a condition into text, a JSON
 * table-to-columns map and reference fields. Compress/DecompressExpression handle each part picked
 * by a bit mask and recurse into columns and relations.
 */
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Options;
using Renvevio.Services;

namespace Renvevio.Expressions
{
    partial class SqlAbstractSyntaxTree : ISqlAbstractSyntaxTree
    {
        #region Build SqlStatement by entity
        /// <summary>
        /// Adds one select column for each destination-sheet column referenced in WHERE or HAVING
        /// that no entity column with an expression already uses. Attachment and image fields are
        /// skipped. The sheet with entity.TableId must be in datasheets, or First throws.
        /// </summary>
        private void BuildAutomaticMatchingQuery(QueryFormulaEntity entity, QuerySpecification query, IEnumerable<DataSheetEntity> datasheets)
        {
            List<int> fieldIdList = new List<int>(10);

            //
            // matching fields source
            //
            var dstSheet = datasheets.First(e => e.Id == entity.TableId);
            var dstSheetId = dstSheet.Id;

            // The selector's targetFields.Add is its last condition, so it runs only for matching
            // columns and returns false for an id already seen. Each column id is therefore
            // accepted once across both clauses.
            HashSet<int> targetFields = new HashSet<int>(10);

            Func<SqlFragment, bool> selector = (SqlFragment e) =>
            {
                return e is ColumnReferenceExpression column
                    && column.This
                    && column.TableId == dstSheetId
                    && column.ColumnId > 0
                    && targetFields.Add(column.ColumnId);
            };
            // A missing WHERE or HAVING clause adds nothing to the sequence, so a query with
            // neither adds no columns and leaves MatchFields empty.
            var searchFields = (query.WhereClause == null ? Enumerable.Empty<SqlFragment>() : _corrector.Extract(query.WhereClause, selector))
                .Concat(query.HavingClause == null ? Enumerable.Empty<SqlFragment>() : _corrector.Extract(query.HavingClause, selector));

            //
            // occupied fields
            //
            var occupiedFields = entity.Columns.Where(e => e.AstPackage().Expression != null).Select(e => e.FieldId).ToHashSet();

            //
            // make new column list
            //
            var effectiveColumns = searchFields.Where((SqlFragment e) =>
            {
                return e is ColumnReferenceExpression column && !occupiedFields.Contains(column.ColumnId);
            });

            // This bracket-quoted table name is shared as the first part of every multi-part
            // identifier built in the loop.
            var tableIdentifier = new Identifier
            {
                Value = dstSheet.TableName,
                QuoteType = QuoteType.SquareBracket
            };

            foreach (var column in effectiveColumns.OfType<ColumnReferenceExpression>())
            {
                if (column is null) { continue; }

                // find matching field
                DataFieldEntity field = dstSheet.Children.FirstOrDefault((DataFieldEntity e) => e.Id == column.ColumnId);

                // A referenced column id with no matching field among the sheet's children is
                // skipped and not recorded.
                if (field is null) { continue; }

                // Attachment and image fields are never used as matching columns.
                if (field.BaseType is ((int)DataFieldType.Attachment) or ((int)DataFieldType.Image))
                {
                    continue;
                }

                #region MULTI PART IDENTIFIER
                var columnIdentifier = new Identifier
                {
                    Value = field.Column,
                    QuoteType = QuoteType.SquareBracket
                };

                MultiPartIdentifier mpi = new MultiPartIdentifier();
                mpi.Identifiers.Add(tableIdentifier);
                mpi.Identifiers.Add(columnIdentifier);
                #endregion MULTI PART IDENTIFIER

                // The alias is the field id, so field 15 is selected as [15]. The reference keeps
                // This, the sheet id and the field id, so later passes can map it back to the
                // field.
                SelectScalarExpression sse = new SelectScalarExpression
                {
                    Expression = new ColumnReferenceExpression
                    {
                        This = true,
                        TableId = dstSheet.Id,
                        ColumnId = field.Id,
                        MultiPartIdentifier = mpi
                    },
                    ColumnName = new IdentifierOrValueExpression
                    {
                        Identifier = new Identifier
                        {
                            Value = field.Id.ToString(),
                            QuoteType = QuoteType.SquareBracket
                        }
                    },
                };

                //
                // add select column
                //
                query.SelectElements.Add(sse);
                // Only fields that were actually added to the select list are recorded.
                fieldIdList.Add(field.Id);
            }

            // For example, fields 3 and 8 give "3,8". If nothing was added, MatchFields becomes an
            // empty string.
            entity.MatchFields = string.Join(',', fieldIdList);
        }

        /// <summary>
        /// For every entity column that has an expression and the Match operator, adds
        /// ISNULL(expression, default) = ISNULL(sheet column, default) to the query's WHERE
        /// condition. It records the ids of fields that were found.
        /// </summary>
        private void BuildManualMatchingQuery(QueryFormulaEntity entity, QuerySpecification query, IEnumerable<DataSheetEntity> datasheets)
        {
            List<int> fieldIdList = new List<int>(10);

            // existing fields
            var columns = entity.Columns.Where(e => e.AstPackage().Expression != null && e.Operator == (int)ExpressionOperator.Match).ToList();

            // Check existing 'Equals' operator.
            if (columns.Any())
            {
                // The root keeps the existing WHERE search condition, which may be null, as its
                // first operand. The new comparisons are chained under its second operand.
                BooleanBinaryExpression root = new BooleanBinaryExpression
                {
                    TokenId = 7,
                    FirstExpression = query.WhereClause?.SearchCondition,
                    SecondExpression = null
                };

                var dstSheet = datasheets.First(e => e.Id == entity.TableId);

                #region MULTI PART IDENTIFIERS
                var tableIdentifier = new Identifier
                {
                    Value = dstSheet.TableName,
                    QuoteType = QuoteType.SquareBracket
                };
                #endregion MULTI PART IDENTIFIERS

                // cur is the node whose second operand takes the next comparison. With comparisons
                // c1, c2, c3 the result is root(W, next1(c1, next2(c2, c3))), nested to the right.
                BooleanBinaryExpression cur = root;
                foreach (var fieldEntity in columns)
                {
                    // find matching field
                    DataFieldEntity field = dstSheet.Children.FirstOrDefault((DataFieldEntity e) => e.Id == fieldEntity.FieldId);

                    // Fields missing from the sheet get no comparison and are not recorded.
                    if (field is null) continue;

                    // The id is recorded before the comparison is built, so every field found in
                    // the sheet ends up in MatchFields.
                    fieldIdList.Add(field.Id);

                    #region FunctionCall Parameters
                    // The same default is substituted on both sides, so two NULLs become equal
                    // values and compare equal. A single literal object serves as the second
                    // parameter of both calls.
                    var defaultValue = GetDefaultValueOfField(field);

                    StringLiteral defaultValueExpression = new StringLiteral { Value = defaultValue };
                    #endregion FunctionCall Parameters

                    #region MULTI PART IDENTIFIERS
                    var columnIdentifier = new Identifier
                    {
                        Value = field.Column,
                        QuoteType = QuoteType.SquareBracket
                    };

                    MultiPartIdentifier mpi = new MultiPartIdentifier();
                    mpi.Identifiers.Add(tableIdentifier);
                    mpi.Identifiers.Add(columnIdentifier);
                    #endregion MULTI PART IDENTIFIERS

                    FunctionCall left = new FunctionCall
                    {
                        FunctionId = 4002,
                        FunctionName = new Identifier { Value = "ISNULL" }
                    };
                    // The left side is the entity column's own scalar expression. If its package
                    // expression is not a SelectScalarExpression, the first parameter added is
                    // null.
                    left.Parameters.Add((fieldEntity.AstPackage().Expression as SelectScalarExpression)?.Expression);
                    left.Parameters.Add(defaultValueExpression);

                    FunctionCall right = new FunctionCall
                    {
                        FunctionId = 4002,
                        FunctionName = new Identifier { Value = "ISNULL" }
                    };
                    // The right side refers to the destination sheet's physical column, built the
                    // same way as in the automatic matching query.
                    right.Parameters.Add(new ColumnReferenceExpression
                    {
                        This = true,
                        TableId = dstSheet.Id,
                        ColumnId = field.Id,
                        MultiPartIdentifier = mpi
                    });
                    right.Parameters.Add(defaultValueExpression);

                    BooleanComparisonExpression comparison = new BooleanComparisonExpression
                    {
                        ComparisonType = BooleanComparisonType.Equals,
                        FirstExpression = left,
                        SecondExpression = right
                    };

                    if (cur.SecondExpression is null)
                    {
                        cur.SecondExpression = comparison;
                    }
                    else
                    {
                        BooleanBinaryExpression next = new BooleanBinaryExpression
                        {
                            TokenId = 7,
                            FirstExpression = cur.SecondExpression,
                            SecondExpression = comparison
                        };
                        cur.SecondExpression = next;
                        cur = next;
                    }
                }

                // If no comparison was added, the original condition is kept. If there was no
                // original WHERE, the comparisons stand alone. Otherwise the root joins both. For
                // example, no WHERE plus one comparison gives just that comparison.
                var condition = root.SecondExpression is null ? root.FirstExpression : (root.FirstExpression is null ? root.SecondExpression : root);
                var where = query.WhereClause ?? new WhereClause();
                where.SearchCondition = condition;

                // An existing WHERE clause is changed in place. A new clause is attached only when
                // there is a condition to hold.
                if (where != query.WhereClause && condition is not null)
                {
                    query.WhereClause = where;
                }
            }

            // This also runs when no Match columns exist, and then MatchFields is set to an empty
            // string.
            entity.MatchFields = string.Join(',', fieldIdList);
        }

        /// <summary>
        /// Gives the SQL literal text used as the ISNULL substitute. Attachment, text and image
        /// give a quoted empty string, integer gives 0, and datetime gives a quoted date literal.
        /// Any other base type falls through and returns string.Empty.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static string GetDefaultValueOfField(DataFieldEntity field)
        {
            string defaultValue = string.Empty;
            switch ((DataFieldType)field.BaseType)
            {
                case DataFieldType.Attachment:
                case DataFieldType.Text:
                case DataFieldType.Image:
                    defaultValue = "''";
                    break;
                case DataFieldType.Integer:
                    defaultValue = "0";
                    break;
                case DataFieldType.Datetime:
                    defaultValue = "'1900-01-01'";
                    break;
            }

            return defaultValue;
        }

        /// <summary>
        /// Combine query expressions pairwise until a single expression remains.
        /// </summary>
        /// <param name="expressions">query expressions to combine.</param>
        /// <param name="union">union token id.</param>
        /// <param name="all">union all or union distinct</param>
        public QueryExpression CombineQueryExpressions(List<QueryExpression> expressions, int union, bool all)
        {
            // A single element is returned as it is. An empty list skips the loop, and
            // FirstOrDefault returns null.
            if (expressions.Count == 1)
            {
                return expressions.First();
            }

            // The input is copied, so the caller's list is not changed. left and right swap roles
            // as input and output on each round.
            List<QueryExpression> left = new List<QueryExpression>(expressions);
            List<QueryExpression> right = new List<QueryExpression>(expressions.Count / 2 + 1);

            while (left.Count > 1)
            {
                // Clearing the lowest bit rounds the count down to an even number, so 5 becomes 4
                // and 4 stays 4.
                var reduced = left.Count & ~1;

                // With a..e the first round gives (a,b), (c,d), e, the second gives ((a,b),(c,d)),
                // e, and the third gives one tree. The depth grows with the log of the count
                // rather than the count.
                for (int i = 0; i < reduced; i += 2)
                {
                    right.Add(new BinaryQueryExpression
                    {
                        FirstQueryExpression = left[i],
                        SecondQueryExpression = left[i + 1],
                        BinaryQueryExpressionType = (BinaryQueryExpressionType)union,
                        All = all
                    });
                }
                // The unpaired last element is carried unchanged into the next round.
                if (left.Count > reduced)
                {
                    // odd number of elements
                    right.Add(left.Last());
                }

                // The consumed input is cleared, so after the swap it becomes the empty output
                // list for the next round.
                left.Clear();

                // Swap the lists
                (right, left) = (left, right);
            }

            return left.FirstOrDefault();
        }
        #endregion


        /// <summary>
        /// Builds three values from the entity's condition syntax tree and stores them with
        /// SetFrontExpression: the translated command text, a JSON map of table id to column ids,
        /// and the reference fields. With no condition, it stores empty strings and "{}".
        /// </summary>
        public void BuildCondition(NotificationEntityBase entity)
        {
            string frontExpression = string.Empty;
            string convertingTableMap = "{}";
            string refFields = string.Empty;

            IExpressionInfo eii = entity.ExpressionInfo();
            SqlFragment conditionExpression = eii.AstPackage().Condition as SqlFragment;

            if (conditionExpression is not null)
            {
                //
                // Translate column id to physical column name.
                //
                var context = entity.Attribute<ExpressionContext>();
                // The shared context is reset and set up with this option and translator before
                // Translate reads it. The builder's command text is read only after translation.
                context.Reset();
                context.WithOption(new ExpressionContextOption(true, false, false))
                    .WithTranslatorPlugin(new ExpressionWebTranslator())
                    ;

                Translator.Translate(conditionExpression, context);

                var builder = context.RelationalCommandBuilder;
                frontExpression = builder.Build().CommandText;

                //
                // correct normalized id's
                //
                var reservedSet = context.Model.SelectMany(e => e.Children.Where(a => a.NormalizedId > 0).Select(b => b.Id)).ToHashSet();

                // Keeps column references marked This with positive table and column ids, leaving
                // out ids of model fields that have a positive NormalizedId. It groups the
                // distinct column ids by table. References (2,5), (2,5), (2,7), (3,1) give
                // {2:[5,7], 3:[1]}.
                var map = Corrector.Extract(conditionExpression, (SqlFragment node) =>
                {
                    return node is ColumnReferenceExpression e
                        && e.This
                        && e.TableId > 0
                        && e.ColumnId > 0
                        && !reservedSet.Contains(e.ColumnId)
                        ;
                }).OfType<ColumnReferenceExpression>().ToList()
                .GroupBy(t => t.TableId).ToDictionary(e => e.Key, e => e.Select(f => f.ColumnId).Distinct().ToList());

                // Json.NET writes integer dictionary keys as strings, so the map above becomes
                // {"2":[5,7],"3":[1]} with no whitespace.
                convertingTableMap = JsonConvert.SerializeObject(map, Newtonsoft.Json.Formatting.None);

                //
                // Find reference fields
                //
                refFields = ExtractReferenceFields(conditionExpression);
            }

            // This runs whether or not there is a condition, so earlier front-expression values
            // are always overwritten.
            eii.SetFrontExpression(frontExpression, convertingTableMap, refFields);
        }

        /// <summary>
        /// 식체인 내부의 SqlStatement 에 대한 케시 용량을 압축하여 저장한다.
        /// </summary>
        public void CompressExpression(IExpressionInfo info, ExpressionPart expPart)
        {
            // For each part whose bit is set in expPart, the matching syntax-tree piece is
            // serialized to compressed XML binary and stored on info. A part whose piece is absent
            // or of another type keeps whatever was stored before.
            IExpressionPackage package = info.AstPackage();

            // A null package returns before the recursion at the end, so this entry's columns and
            // relations are not compressed either.
            if (package.IsNull())
            {
                // do nothing
                return;
            }

            // ExpressionPart is tested as bit flags, so one call can handle several parts.
            int part = (int)expPart;

            if ((part & (int)ExpressionPart.Query) != 0)
            {
                if (package.Query is SqlStatement root)
                {
                    // The statement is wrapped in a StatementList for serialization.
                    // DecompressExpression unwraps the first statement.
                    var list = new StatementList();
                    list.Statements.Add(root);

                    byte[] snap = _serializer.CompressToXmlBinary(list);
                    info.SetAstExpression(ExpressionPart.Query, snap);
                }
            }

            if ((part & (int)ExpressionPart.RuleFilter) != 0)
            {
                // Where and Having are stored together in one SqlExpressions object. When only one
                // is present, the other is stored as null.
                if (package.Where is BooleanExpression || package.Having is BooleanExpression)
                {
                    var exprs = new SqlExpressions
                    {
                        Where = (BooleanExpression)package.Where,
                        Having = (BooleanExpression)package.Having
                    };

                    byte[] snap = _serializer.CompressToXmlBinary(exprs);
                    info.SetAstExpression(ExpressionPart.RuleFilter, snap);
                }
            }

            if ((part & (int)ExpressionPart.Condition) != 0)
            {
                // The condition goes in the Where slot of SqlExpressions. DecompressExpression
                // reads it back from there.
                if (package.Condition is BooleanExpression condition)
                {
                    var exprs = new SqlExpressions
                    {
                        Where = condition
                    };

                    byte[] snap = _serializer.CompressToXmlBinary(exprs);
                    info.SetAstExpression(ExpressionPart.Condition, snap);
                }
            }

            if ((part & (int)ExpressionPart.Expression) != 0)
            {
                if (package.Expression is SqlFragment node)
                {
                    var exprs = new SqlExpressions
                    {
                        Fragment = node
                    };

                    byte[] snap = _serializer.CompressToXmlBinary(exprs);
                    info.SetAstExpression(ExpressionPart.Expression, snap);
                }
            }

            // BasicExpression also serializes package.Condition but stores it under its own key.
            // Both snapshots are restored into the same package field.
            if ((part & (int)ExpressionPart.BasicExpression) != 0)
            {
                if (package.Condition is BooleanExpression condition)
                {
                    var exprs = new SqlExpressions
                    {
                        Where = condition
                    };

                    byte[] snap = _serializer.CompressToXmlBinary(exprs);
                    info.SetAstExpression(ExpressionPart.BasicExpression, snap);
                }
            }

            // Columns and relations are handled with the same mask, so the whole expression chain
            // below info is compressed.
            foreach (var column in info.Columns())
            {
                CompressExpression(column, expPart);
            }
            foreach (var relation in info.Relations())
            {
                CompressExpression(relation, expPart);
            }
        }

        /// <summary>
        /// 식체인 내부의 SqlStatement 에 Restore 하여 비지니스 서비스에서 재사용할 수 있도록 복원한다.
        /// </summary>
        public void DecompressExpression(IExpressionInfo info, ExpressionPart expPart)
        {
            // Reverses CompressExpression. A part is restored only when its bit is set and a
            // snapshot was stored. A restored value overwrites the package field, and a null
            // deserialization result sets it to null.
            IExpressionPackage package = info.AstPackage();
            int part = (int)expPart;
            byte[] snap;
            if ((part & (int)ExpressionPart.Query) != 0
                && info.TryGetAstExpression(ExpressionPart.Query, out snap))
            {
                // Only the first statement of the stored list becomes the package query.
                var root = _serializer.DecompressFromXmlBinary<StatementList>(snap);
                package.Query = root?.Statements?.FirstOrDefault();
            }

            if ((part & (int)ExpressionPart.RuleFilter) != 0
                && info.TryGetAstExpression(ExpressionPart.RuleFilter, out snap))
            {
                var exprs = _serializer.DecompressFromXmlBinary<SqlExpressions>(snap);
                package.Where = exprs?.Where;
                package.Having = exprs?.Having;
            }

            if ((part & (int)ExpressionPart.Condition) != 0 
                && info.TryGetAstExpression(ExpressionPart.Condition, out snap))
            {
                var exprs = _serializer.DecompressFromXmlBinary<SqlExpressions>(snap);
                package.Condition = exprs?.Where;
            }

            if ((part & (int)ExpressionPart.Expression) != 0
                && info.TryGetAstExpression(ExpressionPart.Expression, out snap))
            {
                var exprs = _serializer.DecompressFromXmlBinary<SqlExpressions>(snap);
                package.Expression = exprs?.Fragment;
            }

            if ((part & (int)ExpressionPart.BasicExpression) != 0
                && info.TryGetAstExpression(ExpressionPart.BasicExpression, out snap))
            {
                // This runs after the Condition step, so when both bits are set and both snapshots
                // exist, BasicExpression's value is the one left in package.Condition.
                var exprs = _serializer.DecompressFromXmlBinary<SqlExpressions>(snap);
                package.Condition = exprs?.Where;
            }

            // The recursion follows the same column and relation order as compression, using the
            // same mask.
            foreach (var column in info.Columns())
            {
                DecompressExpression(column, expPart);
            }
            foreach (var relation in info.Relations())
            {
                DecompressExpression(relation, expPart);
            }
        }
    }
}
