/*
 * Builds SELECT statement trees for two kinds of message source. For a template e-mail entity, it
 * selects the subject and body. For an information entity, it selects the content and, optionally,
 * a receiver column, and it also builds the FROM clause from the tables whose columns are
 * referenced. Both builders AND any stored condition with a fixed test that the master table's RID
 * equals @RID, and both record the columns the query uses. The remaining helpers serve those
 * builders: a balanced AND/OR combiner, reporting of the first unresolved identifier, a comma list
 * of referenced column ids, and GROUP BY generation from the select list.
 */
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    /// <summary>
    /// 表达式的抽象语法(AST)
    /// </summary>
    partial class SqlAbstractSyntaxTree : ISqlAbstractSyntaxTree
    {
        /// <summary>
        /// The stored FROM, WHERE and HAVING objects are cast directly, so an object of another
        /// type throws InvalidCastException. The entity's InputParam is overwritten as a side
        /// effect of building the query.
        /// </summary>
        public SelectStatement BuildQueryExpression(TemplateEmailEntity entity)
        {
            QuerySpecification query = new QuerySpecification()
            {
                FromClause = (FromClause)entity.ExpressionFromObject,
                WhereClause = entity.ExpressionWhereObject == null ? null : new WhereClause
                {
                    SearchCondition = (BooleanExpression)entity.ExpressionWhereObject
                },
                HavingClause = entity.ExpressionHavingObject == null ? null : new HavingClause()
                {
                    SearchCondition = (BooleanExpression)entity.ExpressionHavingObject
                },
            };

            // An entity expression that is a SelectScalarExpression is reused and renamed to
            // [subject]. Any other value falls back to the plain Subject text.
            IdentifierOrValueExpression subject = new IdentifierOrValueExpression { Identifier = new Identifier { Value = "subject", QuoteType = QuoteType.SquareBracket } };
            if (entity.ObjectSubject is SelectScalarExpression subjectExpr)
            {
                subjectExpr.ColumnName = subject;
                query.SelectElements.Add(subjectExpr);
            }
            else
            {
                // Single quotes are doubled and the text is wrapped in quotes, so a subject of
                // It's becomes 'It''s'. A null subject concatenates to an empty literal ''.
                query.SelectElements.Add(new SelectScalarExpression() { Expression = new StringLiteral { Value = "'" + entity.Subject?.Replace("'", "''") + "'" }, ColumnName = subject });
            }

            IdentifierOrValueExpression body = new IdentifierOrValueExpression { Identifier = new Identifier { Value = "body", QuoteType = QuoteType.SquareBracket } };
            if (entity.ObjectBody  is SelectScalarExpression bodyExpr)
            {
                bodyExpr.ColumnName = body;
                query.SelectElements.Add(bodyExpr);
            }
            else
            {
                query.SelectElements.Add(new SelectScalarExpression() { Expression = new StringLiteral { Value = "'" + entity.Body?.Replace("'", "''") + "'" }, ColumnName = body });
            }

            // This expects the context model to hold an entry with Type 0. Its table name and id
            // build the [table].[RID] reference below.
            var master = entity.Attribute<ExpressionContext>().Model.FirstOrDefault(e => e.Type == 0);
            // 固定WHERE条件
            Identifier tableId = new Identifier { Value = master.TableName, QuoteType = QuoteType.SquareBracket };
            Identifier columnId = new Identifier { Value = "RID", QuoteType = QuoteType.SquareBracket };
            ColumnReferenceExpression where = new ColumnReferenceExpression()
            {
                // ColumnId 0 keeps this RID reference out of the column extraction further down,
                // because that filter requires ColumnId > 0.
                This = true,
                TableId = master.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            where.MultiPartIdentifier.Identifiers.Add(tableId);
            where.MultiPartIdentifier.Identifiers.Add(columnId);


            var booleanExpressions = new List<BooleanExpression>();
            if (query.WhereClause?.SearchCondition != null)
            {
                BooleanExpression boolean = query.WhereClause.SearchCondition;
                // The user condition is kept inside parentheses so that an OR within it stays
                // grouped when the RID test is ANDed alongside it.
                if (boolean is BooleanParenthesisExpression pBoolean)
                {
                    booleanExpressions.Add(pBoolean);
                }
                else
                {
                    booleanExpressions.Add(new BooleanParenthesisExpression { Expression = boolean });
                }
            }

            var compared = new BooleanComparisonExpression()
            {
                ComparisonType = BooleanComparisonType.Equals,
                FirstExpression = where,
                SecondExpression = new VariableReference { Name = "@RID" },
            };

            booleanExpressions.Add(compared);
            var where2 = query.WhereClause ?? new WhereClause();
            // The list holds either just the RID test or the parenthesised condition plus the RID
            // test. The result is therefore the comparison itself or a single binary AND.
            where2.SearchCondition = CombineBooleanExpressions(booleanExpressions, and: true);
            // An existing WHERE clause was already mutated in place, so it is only assigned when a
            // new clause had to be created.
            if (where2 != query.WhereClause)
            {
                query.WhereClause = where2;
            }

            // 提取参与列
            var func2 = new Func<SqlFragment, bool>(node => node is ColumnReferenceExpression col && col.This && col.TableId > 0 && col.ColumnId > 0);
            // Column references are grouped by table into distinct column ids. For example, (3,5),
            // (3,5) and (4,9) serialise as {"3":[5],"4":[9]}.
            var inputParam = _corrector.Extract(query, func2).Cast<ColumnReferenceExpression>().ToList().GroupBy(t => t.TableId).ToDictionary(e => e.Key, e => e.Select(f => f.ColumnId).Distinct().ToList());
            entity.InputParam = JsonConvert.SerializeObject(inputParam);

            return new SelectStatement() { QueryExpression = query };
        }

        /// <summary>
        /// Unlike the template overload, this takes WHERE and HAVING from the entity's expression
        /// package and builds the FROM clause itself from the referenced tables.
        /// </summary>
        public SelectStatement BuildQueryExpression(InformationEntity entity)
        {
            IExpressionPackage pkg = entity.AstPackage();
            var masterModel = entity.Attribute<ExpressionContext>().Model;

            QuerySpecification query = new QuerySpecification()
            {
                WhereClause = pkg.Where == null ? null : new WhereClause
                {
                    SearchCondition = (BooleanExpression)pkg.Where
                },
                HavingClause = pkg.Having == null ? null : new HavingClause()
                {
                    SearchCondition = (BooleanExpression)pkg.Having
                },
            };

            IdentifierOrValueExpression context = new IdentifierOrValueExpression { Identifier = new Identifier { Value = "Context", QuoteType = QuoteType.SquareBracket } };
            if (pkg.Expression is SelectScalarExpression contextExpr)
            {
                contextExpr.ColumnName = context;
                query.SelectElements.Add(contextExpr);
            }
            else
            {
                query.SelectElements.Add(new SelectScalarExpression() { Expression = new StringLiteral { Value = "'" + entity.Content?.Replace("'", "''") + "'" }, ColumnName = context });
            }

            // 指定消息接收对象 receiver 查询指定字段
            if (entity.ReceiverType == 2)
            {
                // Only the first sheet owning a child whose id equals the receiver converted to
                // int contributes. The added column has that child's id and carries no column
                // name.
                foreach (var sheet in masterModel)
                {
                    if (sheet.Children.Any(e => e.Id == Convert.ToInt32(entity.Receiver)))
                    {
                        var receiverExpr = new SelectScalarExpression
                        {
                            Expression = new ColumnReferenceExpression
                            {
                                TableId = sheet.Id,
                                ColumnId = sheet.Children.FirstOrDefault(e => e.Id == Convert.ToInt32(entity.Receiver)).Id
                            }
                        };

                        query.SelectElements.Add(receiverExpr);
                        break;
                    }
                }
            }

            // This is the same master lookup and fixed RID condition as the template overload.
            var master = masterModel.FirstOrDefault(e => e.Type == 0);
            // 固定WHERE条件
            Identifier tableId = new Identifier { Value = master.TableName, QuoteType = QuoteType.SquareBracket };
            Identifier columnId = new Identifier { Value = "RID", QuoteType = QuoteType.SquareBracket };
            ColumnReferenceExpression where = new ColumnReferenceExpression()
            {
                This = true,
                TableId = master.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            where.MultiPartIdentifier.Identifiers.Add(tableId);
            where.MultiPartIdentifier.Identifiers.Add(columnId);


            var booleanExpressions = new List<BooleanExpression>();
            if (query.WhereClause?.SearchCondition != null)
            {
                BooleanExpression boolean = query.WhereClause.SearchCondition;
                if (boolean is BooleanParenthesisExpression pBoolean)
                {
                    booleanExpressions.Add(pBoolean);
                }
                else
                {
                    booleanExpressions.Add(new BooleanParenthesisExpression { Expression = boolean });
                }
            }

            var compared = new BooleanComparisonExpression()
            {
                ComparisonType = BooleanComparisonType.Equals,
                FirstExpression = where,
                SecondExpression = new VariableReference { Name = "@RID" },
            };

            booleanExpressions.Add(compared);
            var where2 = query.WhereClause ?? new WhereClause();
            where2.SearchCondition = CombineBooleanExpressions(booleanExpressions, and: true);
            if (where2 != query.WhereClause)
            {
                query.WhereClause = where2;
            }


            // 收集参与计算的(源列)字段引用
            var deduplicator = new HashSet<int>(20);
            // The filter's side effect fills deduplicator with column ids. Duplicates make
            // HashSet.Add return false, and the extracted nodes themselves are not used.
            bool columnReferenceFilter(SqlFragment e) => e is ColumnReferenceExpression f && f.TableId > 0 && f.ColumnId > 0 && deduplicator.Add(f.ColumnId);

            Corrector.Extract(query, columnReferenceFilter);
            var sources = new List<TableSourceEntity>();
            foreach (var sheet in masterModel)
            {
                // Sheets are matched by column id alone, so a sheet is included when any of its
                // children's ids appears among the referenced ids.
                var found = sheet.Children.Any(e => deduplicator.Contains(e.Id));
                if (found)
                {
                    sources.Add(new TableSourceEntity { TableId = sheet.Id, TableName = sheet.TableName, NativeName = sheet.Name });
                }
            }

            // JOIN搜索列入主表（防止使用导致表达式错误）
            if (sources.All(e => e.TableId != master.Id))
            {
                // The master table is put first whenever no referenced column belongs to it,
                // because the RID condition always refers to it.
                sources.Insert(0, new TableSourceEntity { TableId = master.Id, TableName = master.TableName, NativeName = master.Name });
            }

            // This passes no explicit relations, the collected sources, the full model and the
            // entity id to the FROM builder.
            query.FromClause = BuildFromExpression(new List<TableRelationEntity>(), sources, masterModel.ToList(), entity.Id);

            return new SelectStatement() { QueryExpression = query };
        }

        /// <summary>
        /// Returns a display name for the first unresolved item, checked by kind rather than list
        /// position: a column reference first, then a table reference, then a user-id system
        /// variable. It returns null for a null or empty list or when nothing matches.
        /// </summary>
        public string ReportUnknownIdentifier(IList<SqlFragment> unkowns)
        {
            if (unkowns != null && unkowns.Any())
            {
                if (unkowns.FirstOrDefault(e => e is ColumnReferenceExpression) is ColumnReferenceExpression column)
                {
                    // Identifiers Orders and Total render as [Orders].[Total].
                    return '[' + string.Join("].[", column.MultiPartIdentifier.Identifiers.Select(e => e.Value)) + ']';
                }

                if (unkowns.FirstOrDefault(e => e is TableReferenceExpression) is TableReferenceExpression table)
                {
                    return '[' + string.Join("].[", table.MultiPartIdentifier.Identifiers.Select(e => e.Value)) + ']';
                }

                if (unkowns.FirstOrDefault(e => e is SystemVariable variable && variable.Id == SystemVariableType.UserId) is SystemVariable system)
                {
                    return "[系统变量." + system.Value + ']';
                }
            }

            return null;
        }

        /// <summary>
        /// Pairs neighbours level by level, so the tree depth grows logarithmically. Token id 7 is
        /// used when and is true, otherwise 112. An empty list returns null, and a single item is
        /// returned unchanged.
        /// </summary>
        public BooleanExpression CombineBooleanExpressions(IList<BooleanExpression> expressions, bool and)
        {
            if (expressions.Count == 1)
            {
                return expressions.First();
            }

            var current = new List<BooleanExpression>(expressions);
            var next = new List<BooleanExpression>(expressions.Count / 2 + 1);
            while (current.Count > 1)
            {
                // Rounds down to an even count, so with 5 items the first 4 are paired.
                var count = current.Count & ~1;
                for (var index = 0; index < count; index += 2)
                {
                    next.Add(new BooleanBinaryExpression { FirstExpression = current[index], SecondExpression = current[index + 1], TokenId = and ? 7 : 112 });
                }

                // The odd item is carried to the next level. For a, b, c, d, e the levels are
                // (ab)(cd)e, then ((ab)(cd))e, then one root.
                if (current.Count > count)
                {
                    next.Add(current.Last());
                }

                // The cleared list becomes the next output buffer, so the two lists are swapped
                // and reused rather than reallocated.
                current.Clear();
                var tmp = current;
                current = next;
                next = tmp;
            }

            return current.FirstOrDefault();
        }

        /// <summary>
        /// 提取被引用字段
        /// </summary>
        public string ExtractReferenceFields(SqlFragment fragment)
        {
            // 收集参与计算的源列
            var deduplicator = new HashSet<int>(20);
            bool columnReferenceFilter(SqlFragment e) => e is ColumnReferenceExpression f && f.TableId > 0 && f.ColumnId > 0 && deduplicator.Add(f.ColumnId);

            Corrector.Extract(fragment, columnReferenceFilter);
            // Distinct column ids are joined in the set's enumeration order between leading and
            // trailing zeros. Ids 5 and 9 give "0,5,9,0", and no references give "0,0".
            return string.Join(',', deduplicator.Prepend(0).Append(0));
        }

        /// <summary>
        /// Only the top-level expression of each scalar select element is inspected. A clause is
        /// returned only when there is at least one aggregate and at least one other column;
        /// otherwise the result is null.
        /// </summary>
        public GroupByClause GenerateGroupby(QuerySpecification query)
        {
            var hasFunction = false;
            var aggregateFunction = _corrector.AggregateFunction();
            var cols = new List<ScalarExpression>(query.SelectElements.Count);
            foreach (var element in query.SelectElements)
            {
                if (element is SelectScalarExpression selectElement)
                {
                    if (selectElement.Expression is Literal) continue;
                    // Aggregate calls only flag the query and are not grouped. A call whose
                    // parameters are all literals, including one with no parameters, is skipped.
                    if (selectElement.Expression is FunctionCall call)
                    {
                        if (aggregateFunction.Contains((SqlFunctionType)call.FunctionId))
                        {
                            hasFunction = true;
                            continue;
                        }

                        // 运行期决定忽略GROUPBY条件！
                        if (call.Parameters.All(e => e is Literal)) continue;
                    }

                    cols.Add(selectElement.Expression);
                }
            }

            GroupByClause groupby = null;
            // For SELECT Dept, SUM(Amount), 'x', only Dept is grouped. With no aggregate, no
            // clause is produced even when columns exist.
            if (hasFunction && cols.Any())
            {
                groupby = new GroupByClause();
                groupby.GroupingSpecifications.AddRange(cols.Select(e => new ExpressionGroupingSpecification { Expression = e }));
            }

            return groupby;
        }
    }
}
