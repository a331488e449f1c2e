using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Zennemex.Renvevio.Sql.Visitor;

namespace Renvevio.Tests.Sql
{
    public class SqlParserTests
    {
        private static string Name(SqlFragment f) => f switch
        {
            ColumnReferenceExpression c => string.Join(".", c.MultiPartIdentifier.Identifiers.Select(i => i.Value)),
            TableReferenceExpression t => string.Join(".", t.MultiPartIdentifier.Identifiers.Select(i => i.Value)),
            _ => f?.GetType().Name,
        };

        [Fact]
        public void Select_with_join_where_subquery_group_and_order()
        {
            var text = SqlText.SelectStatement(
                "SELECT [订单].[客户], 合计([订单].[金额]) AS 总额 " +
                "FROM [订单] LEFT JOIN [客户] ON [订单].[客户] = [客户].[编号] " +
                "WHERE [订单].[状态] = 1 AND ([客户].[名称] LIKE N'%公司%' " +
                "OR [订单].[客户] IN (SELECT [客户].[编号] FROM [客户] WHERE [客户].[等级] > 2)) " +
                "GROUP BY [订单].[客户] ORDER BY [订单].[客户] DESC");

            Assert.Null(text.Failure);
            Assert.Empty(text.SyntaxErrors);
            var query = Assert.IsType<QuerySpecification>(Assert.IsType<SelectStatement>(text.Fragment).QueryExpression);

            Assert.Equal(2, query.SelectElements.Count);
            Assert.Equal("订单.客户", Name(Assert.IsType<SelectScalarExpression>(query.SelectElements[0]).Expression));
            var total = Assert.IsType<SelectScalarExpression>(query.SelectElements[1]);
            Assert.Equal("总额", total.ColumnName.Value);
            var sum = Assert.IsType<FunctionCall>(total.Expression);
            Assert.Equal("合计", sum.FunctionName.Value);
            Assert.Equal("订单.金额", Name(Assert.Single(sum.Parameters)));

            var join = Assert.IsType<QualifiedJoin>(Assert.Single(query.FromClause.TableReferences));
            Assert.Equal(QualifiedJoinType.LeftOuter, join.QualifiedJoinType);
            Assert.Equal("订单", Name(join.FirstTableReference));
            Assert.Equal("客户", Name(join.SecondTableReference));
            var on = Assert.IsType<BooleanComparisonExpression>(join.SearchCondition);
            Assert.Equal(("订单.客户", "客户.编号"), (Name(on.FirstExpression), Name(on.SecondExpression)));

            // AND binds tighter than OR; the parenthesised OR stays one node.
            var and = Assert.IsType<BooleanBinaryExpression>(query.WhereClause.SearchCondition);
            Assert.Equal(BooleanBinaryExpressionType.And, and.BinaryExpressionType);
            Assert.Equal(BooleanComparisonType.Equals, Assert.IsType<BooleanComparisonExpression>(and.FirstExpression).ComparisonType);
            var or = Assert.IsType<BooleanBinaryExpression>(Assert.IsType<BooleanParenthesisExpression>(and.SecondExpression).Expression);
            Assert.Equal(BooleanBinaryExpressionType.Or, or.BinaryExpressionType);
            var like = Assert.IsType<LikePredicate>(or.FirstExpression);
            Assert.Equal("N'%公司%'", Assert.IsType<StringLiteral>(like.SecondExpression).Value);
            var @in = Assert.IsType<InPredicate>(or.SecondExpression);
            Assert.Equal("订单.客户", Name(@in.Expression));
            var inner = Assert.IsType<QuerySpecification>(@in.Subquery.QueryExpression);
            Assert.Equal(BooleanComparisonType.GreaterThan,
                Assert.IsType<BooleanComparisonExpression>(inner.WhereClause.SearchCondition).ComparisonType);

            var group = Assert.IsType<ExpressionGroupingSpecification>(Assert.Single(query.GroupByClause.GroupingSpecifications));
            Assert.Equal("订单.客户", Name(group.Expression));
            var order = Assert.Single(query.OrderByClause.OrderByElements);
            Assert.Equal(SortOrder.Descending, order.SortOrder);
        }

        [Fact]
        public void Chinese_condition_keywords_keep_their_token_ids()
        {
            var text = SqlText.SearchCondition(
                "[订单].[金额] 介于 1 并且 100 或者 不满足 [订单].[备注] 形如 '%急%' 或者 [订单].[状态] 不属于集合 (1, 2)");

            Assert.Empty(text.SyntaxErrors);
            var outer = Assert.IsType<BooleanBinaryExpression>(text.Fragment);
            Assert.Equal(5012, outer.TokenId);
            var first = Assert.IsType<BooleanBinaryExpression>(outer.FirstExpression);
            var between = Assert.IsType<BooleanTernaryExpression>(first.FirstExpression);
            Assert.Equal((0, 5004, 5002), (between.NotId, between.BetweenId, between.AndId));
            Assert.Equal(("1", "100"), (((Literal)between.SecondExpression).Value, ((Literal)between.ThirdExpression).Value));
            var not = Assert.IsType<BooleanNotExpression>(first.SecondExpression);
            Assert.Equal(5008, not.TokenId);
            Assert.Equal(5007, Assert.IsType<LikePredicate>(not.Expression).LikeTokenId);
            var notIn = Assert.IsType<InPredicate>(outer.SecondExpression);
            Assert.Equal(5009, notIn.NotTokenId);
            Assert.Equal(new[] { "1", "2" }, notIn.Values.Cast<Literal>().Select(v => v.Value));
        }

        [Theory]
        [InlineData("取子串([订单].[备注], 1, 10)", "FunctionCall:取子串(订单.备注,1,10)")]
        [InlineData("DATEADD(day, 1, [订单].[日期])", "FunctionCall:DATEADD(day,1,订单.日期)")]
        [InlineData("计数(*)", "FunctionCall:计数(*)")]
        [InlineData("数值转字符([订单].[金额] AS varchar(20))", "CastCall:5020 varchar(20)")]
        [InlineData("[订单].[单价] + [订单].[数量] * 2", "BinaryExpression:Add(订单.单价,Multiply)")]
        [InlineData("系统变量.当前用户ID", "SystemVariable")]
        public void Expressions_build_their_nodes(string formula, string expected)
        {
            var text = SqlText.Expression(formula);

            Assert.Empty(text.SyntaxErrors);
            string Arg(ScalarExpression e) => e is Literal l ? l.Value : Name(e);
            var actual = text.Fragment switch
            {
                FunctionCall f => $"FunctionCall:{f.FunctionName.Value}({string.Join(",", f.Parameters.Select(Arg))})",
                CastCall c => $"CastCall:{c.TokenId} {((SqlDataTypeReference)c.DataType).Name[0].Value}" +
                              $"({string.Join(",", ((SqlDataTypeReference)c.DataType).Parameters.Select(p => p.Value))})",
                BinaryExpression b => $"BinaryExpression:{b.BinaryExpressionType}({Name(b.FirstExpression)}," +
                                      $"{((BinaryExpression)b.SecondExpression).BinaryExpressionType})",
                var f => Name(f),
            };
            Assert.Equal(expected, actual);
        }

        [Fact]
        public void Case_expressions()
        {
            var searched = Assert.IsType<SearchedCaseExpression>(SqlText.Expression(
                "CASE WHEN [订单].[金额] >= 100 THEN '大' ELSE '小' END").Fragment);
            var when = Assert.Single(searched.WhenClauses);
            Assert.Equal(BooleanComparisonType.GreaterThanOrEqualTo,
                Assert.IsType<BooleanComparisonExpression>(when.WhenExpression).ComparisonType);
            Assert.Equal("'大'", ((Literal)when.ThenExpression).Value);
            Assert.Equal("'小'", ((Literal)searched.ElseExpression).Value);

            var simple = Assert.IsType<SimpleCaseExpression>(SqlText.Expression(
                "CASE [订单].[状态] WHEN 1 THEN '新' WHEN 2 THEN '旧' END").Fragment);
            Assert.Equal("订单.状态", Name(simple.InputExpression));
            Assert.Equal(new[] { "1", "2" }, simple.WhenClauses.Select(w => ((Literal)w.WhenExpression).Value));
            Assert.Null(simple.ElseExpression);
        }

        /// <summary>
        /// The grammar has no UPDATE or DELETE statement: Renvevio builds them (as
        /// SqlAbstractSyntaxTree.BuildUpdateExpression does) from a parsed SET assignment and
        /// WHERE condition. This parses those parts and walks the statements built from them.
        /// </summary>
        [Fact]
        public void Update_and_delete_built_from_parsed_parts()
        {
            var set = Assert.IsType<AssignmentSetClause>(SqlText.Expression("[订单].[金额] += 10").Fragment);
            Assert.Equal(AssignmentKind.AddEquals, set.AssignmentKind);
            Assert.Equal("订单.金额", Name(set.Column));
            Assert.Equal("10", ((Literal)set.NewValue).Value);
            var where = Assert.IsType<BooleanIsNullExpression>(SqlText.SearchCondition("[订单].[备注] IS NOT NULL").Fragment);
            Assert.True(where.IsNot);

            var target = new TableReferenceExpression { MultiPartIdentifier = new MultiPartIdentifier() };
            target.MultiPartIdentifier.Identifiers.Add(new Identifier { Value = "订单", QuoteType = QuoteType.SquareBracket });
            var update = new UpdateStatement
            {
                UpdateSpecification = new UpdateSpecification
                {
                    Target = target,
                    SetClauses = new List<SetClause> { set },
                    WhereClause = new WhereClause { SearchCondition = where },
                },
            };
            var delete = new DeleteStatement
            {
                DeleteSpecification = new DeleteSpecification { Target = target, WhereClause = new WhereClause { SearchCondition = where } },
            };

            // UpdateSpecification visits the target and WHERE before the SET clauses.
            Assert.Equal(new[] { "订单", "订单.备注", "订单.金额" }, NameCollector.Names(update));
            Assert.Equal(new[] { "订单", "订单.备注" }, NameCollector.Names(delete));
        }

        /// <summary>
        /// The SLL pass bails, the LL pass reports the error and recovers: no exception, so the
        /// Renvevio wrapper hands back a tree, here one without its WHERE clause.
        /// </summary>
        [Fact]
        public void Malformed_statement_reports_the_syntax_error()
        {
            var text = SqlText.SelectStatement("SELECT [订单].[客户] FROM [订单] WHERE ([订单].[金额] > 1");

            Assert.Equal("1:47 no viable alternative at input '([订单].[金额]>1'", Assert.Single(text.SyntaxErrors));
            Assert.Null(text.Failure);
            var query = Assert.IsType<QuerySpecification>(Assert.IsType<SelectStatement>(text.Fragment).QueryExpression);
            Assert.Null(query.WhereClause);
        }

        [Fact]
        public void Visitor_token_numbers_are_pinned()
        {
            Assert.Equal(new[] { 123, 124, 125, 126, 127, 128, 129, 130, 131 },
                new[] { SqlLexer.STAR, SqlLexer.DIVIDE, SqlLexer.MODULE, SqlLexer.PLUS, SqlLexer.MINUS,
                         SqlLexer.BIT_NOT, SqlLexer.BIT_OR, SqlLexer.BIT_AND, SqlLexer.BIT_XOR });
            Assert.Equal(new[] { 5, 14, 22, 33, 47, 65, 67, 70, 93 },
                new[] { SqlLexer.K_ASC, SqlLexer.K_DESC, SqlLexer.K_FULL, SqlLexer.K_LEFT, SqlLexer.K_RIGHT,
                         SqlLexer.K_CN_ASC, SqlLexer.K_CN_DESC, SqlLexer.K_CN_NOT, SqlLexer.K_CN_CAST });
        }

        private sealed class NameCollector : SqlBaseFragmentVisitor
        {
            private readonly List<string> _names = new List<string>();

            public static List<string> Names(SqlFragment fragment)
            {
                var collector = new NameCollector();
                fragment.Accept(collector);
                return collector._names;
            }

            public override void ExplicitVisit(TableReferenceExpression node) => _names.Add(Name(node));

            public override void ExplicitVisit(ColumnReferenceExpression node) => _names.Add(Name(node));
        }
    }
}
