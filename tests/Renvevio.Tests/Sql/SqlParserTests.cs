/*
 * Checks what the SQL parser builds for the grammar rules the repositories use: a full SELECT, a
 * search condition with keyword tokens, a select-list formula, the parts of UPDATE and DELETE, and
 * a malformed statement. Every test goes through Parse, which passes the rule as an int together
 * with a LogSink that keeps each log line for assertions. Name turns column and table references
 * into dotted names, so trees compare as short strings. NameCollector walks a hand-built statement
 * and lists the references a visitor meets, in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using ParserRuleType = Renvevio.DomainModels.ParserRuleType;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Xunit;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Visitor;

namespace Renvevio.Tests.Sql
{
    /// <summary>
    /// Text goes through the core's SqlAbstractSyntaxParser (a parameterless singleton in
    /// AddRenvevio) with a grammar rule from ParserRuleType, as the repositories call it.
    /// </summary>
    public class SqlParserTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the parser and _log hold only that test's
        /// state.
        /// </summary>
        private readonly ISqlAbstractSyntaxParser _parser = new SqlAbstractSyntaxParser();
        private readonly LogSink _log = new LogSink();

        private SqlFragment Parse(string text, ParserRuleType rule) => _parser.Parse(text, (int)rule, _log);

        /// <summary>
        /// For a reference, the identifier values joined with dots, e.g. [订单].[客户] gives 订单.客户; any
        /// other fragment gives its type name, and null gives null.
        /// </summary>
        private static string Name(SqlFragment f) => f switch
        {
            ColumnReferenceExpression c => string.Join(".", c.MultiPartIdentifier.Identifiers.Select(i => i.Value)),
            TableReferenceExpression t => string.Join(".", t.MultiPartIdentifier.Identifiers.Select(i => i.Value)),
            _ => f?.GetType().Name,
        };

        [Fact]
        public void Select_with_join_where_subquery_group_and_order()
        {
            // One statement covers each clause of the rule: a join, a nested boolean condition
            // with a subquery, GROUP BY and ORDER BY.
            var fragment = Parse(
                "SELECT [订单].[客户], 合计([订单].[金额]) AS 总额 " +
                "FROM [订单] LEFT JOIN [客户] ON [订单].[客户] = [客户].[编号] " +
                "WHERE [订单].[状态] = 1 AND ([客户].[名称] LIKE N'%公司%' " +
                "OR [订单].[客户] IN (SELECT [客户].[编号] FROM [客户] WHERE [客户].[等级] > 2)) " +
                "GROUP BY [订单].[客户] ORDER BY [订单].[客户] DESC", ParserRuleType.SelectStatement);

            var query = Assert.IsType<QuerySpecification>(Assert.IsType<SelectStatement>(fragment).QueryExpression);

            Assert.Equal("订单.客户", Name(Assert.IsType<SelectScalarExpression>(query.SelectElements[0]).Expression));
            var total = Assert.IsType<SelectScalarExpression>(query.SelectElements[1]);
            Assert.Equal("总额", total.ColumnName.Value);
            var sum = Assert.IsType<FunctionCall>(total.Expression);
            Assert.Equal("合计", sum.FunctionName.Value);
            Assert.Equal("订单.金额", Name(Assert.Single(sum.Parameters)));

            // The join arrives as one table reference that holds both sides, not as two
            // references.
            var join = Assert.IsType<QualifiedJoin>(Assert.Single(query.FromClause.TableReferences));
            Assert.Equal(QualifiedJoinType.LeftOuter, join.QualifiedJoinType);
            Assert.Equal(("订单", "客户"), (Name(join.FirstTableReference), Name(join.SecondTableReference)));
            var on = Assert.IsType<BooleanComparisonExpression>(join.SearchCondition);
            Assert.Equal(("订单.客户", "客户.编号"), (Name(on.FirstExpression), Name(on.SecondExpression)));

            // AND binds tighter than OR; the parenthesised OR stays one node.
            var and = Assert.IsType<BooleanBinaryExpression>(query.WhereClause.SearchCondition);
            Assert.Equal(BooleanBinaryExpressionType.And, and.BinaryExpressionType);
            var or = Assert.IsType<BooleanBinaryExpression>(Assert.IsType<BooleanParenthesisExpression>(and.SecondExpression).Expression);
            Assert.Equal(BooleanBinaryExpressionType.Or, or.BinaryExpressionType);
            // The literal keeps its N prefix and its quotes in Value.
            Assert.Equal("N'%公司%'", Assert.IsType<StringLiteral>(Assert.IsType<LikePredicate>(or.FirstExpression).SecondExpression).Value);
            var @in = Assert.IsType<InPredicate>(or.SecondExpression);
            // The IN subquery is a full QuerySpecification with its own WHERE.
            var inner = Assert.IsType<QuerySpecification>(@in.Subquery.QueryExpression);
            Assert.Equal(BooleanComparisonType.GreaterThan,
                Assert.IsType<BooleanComparisonExpression>(inner.WhereClause.SearchCondition).ComparisonType);

            var group = Assert.IsType<ExpressionGroupingSpecification>(Assert.Single(query.GroupByClause.GroupingSpecifications));
            Assert.Equal("订单.客户", Name(group.Expression));
            Assert.Equal(SortOrder.Descending, Assert.Single(query.OrderByClause.OrderByElements).SortOrder);
        }

        [Fact]
        public void Chinese_condition_keywords_keep_their_token_ids()
        {
            // The two disjunctions nest to the left: the outer node's first child joins the range
            // test and the negated LIKE, and its second child is the NOT IN.
            var outer = Assert.IsType<BooleanBinaryExpression>(Parse(
                "[订单].[金额] 介于 1 并且 100 或者 不满足 [订单].[备注] 形如 '%急%' 或者 [订单].[状态] 不属于集合 (1, 2)",
                ParserRuleType.SearchCondition));

            // Each node keeps the id of the keyword token that produced it, and the test pins
            // those values.
            Assert.Equal(5012, outer.TokenId);
            var first = Assert.IsType<BooleanBinaryExpression>(outer.FirstExpression);
            var between = Assert.IsType<BooleanTernaryExpression>(first.FirstExpression);
            Assert.Equal((0, 5004, 5002), (between.NotId, between.BetweenId, between.AndId));
            var not = Assert.IsType<BooleanNotExpression>(first.SecondExpression);
            Assert.Equal(5008, not.TokenId);
            Assert.Equal(5007, Assert.IsType<LikePredicate>(not.Expression).LikeTokenId);
            var notIn = Assert.IsType<InPredicate>(outer.SecondExpression);
            Assert.Equal(5009, notIn.NotTokenId);
            // The NOT IN list holds literals whose Value is their source text.
            Assert.Equal(new[] { "1", "2" }, notIn.Values.Cast<Literal>().Select(v => v.Value));
        }

        /// <summary>
        /// An output formula, parsed as a select-list element the way the repositories parse
        /// column expressions: CASE, a function call, arithmetic and a CAST in one.
        /// </summary>
        [Fact]
        public void Formula_with_case_function_call_and_cast()
        {
            // The SelectList rule returns a single element for this input, not a list.
            var element = Assert.IsType<SelectScalarExpression>(Parse(
                "CASE WHEN [订单].[单价] + [订单].[数量] * 2 >= 100 THEN 取子串([订单].[备注], 1, 10) " +
                "ELSE 数值转字符([订单].[金额] AS varchar(20)) END", ParserRuleType.SelectList));

            var @case = Assert.IsType<SearchedCaseExpression>(element.Expression);
            var when = Assert.Single(@case.WhenClauses);
            var compare = Assert.IsType<BooleanComparisonExpression>(when.WhenExpression);
            Assert.Equal(BooleanComparisonType.GreaterThanOrEqualTo, compare.ComparisonType);
            // The + node's right child is the * node, so multiplication binds tighter and >=
            // compares the whole sum.
            var add = Assert.IsType<BinaryExpression>(compare.FirstExpression);
            Assert.Equal(BinaryExpressionType.Add, add.BinaryExpressionType);
            Assert.Equal(BinaryExpressionType.Multiply, Assert.IsType<BinaryExpression>(add.SecondExpression).BinaryExpressionType);
            var call = Assert.IsType<FunctionCall>(when.ThenExpression);
            Assert.Equal("取子串", call.FunctionName.Value);
            // Literal parameters are compared by their text, references by their dotted name.
            Assert.Equal(new[] { "订单.备注", "1", "10" }, call.Parameters.Select(p => p is Literal l ? l.Value : Name(p)));
            // A function-style call whose argument ends in AS <type> is parsed as CastCall, not
            // FunctionCall.
            var cast = Assert.IsType<CastCall>(@case.ElseExpression);
            Assert.Equal(5020, cast.TokenId);
            var type = Assert.IsType<SqlDataTypeReference>(cast.DataType);
            // The data type keeps its name parts, and its length as a literal parameter.
            Assert.Equal(("varchar", "20"), (type.Name[0].Value, Assert.Single(type.Parameters).Value));
        }

        /// <summary>
        /// The grammar has no UPDATE or DELETE statement: the core builds them (as
        /// SqlAbstractSyntaxTree.BuildUpdateExpression does) around a parsed WHERE condition.
        /// </summary>
        [Fact]
        public void Update_and_delete_built_from_parsed_parts()
        {
            // The Expression rule yields a set clause for a compound assignment.
            var set = Assert.IsType<AssignmentSetClause>(Parse("[订单].[金额] += 10", ParserRuleType.Expression));
            Assert.Equal(AssignmentKind.AddEquals, set.AssignmentKind);
            var where = Assert.IsType<BooleanIsNullExpression>(Parse("[订单].[备注] IS NOT NULL", ParserRuleType.SearchCondition));
            Assert.True(where.IsNot);

            // Built by hand with one square-bracket identifier; the update and the delete share
            // this target and the same WHERE node.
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
            // With no SET clauses, the delete lists only the target and the WHERE column.
            Assert.Equal(new[] { "订单", "订单.备注" }, NameCollector.Names(delete));
        }

        /// <summary>
        /// The SLL pass bails (logged as information with the input), the LL pass recovers: the
        /// wrapper hands back a tree without the broken WHERE clause, and logs no warning.
        /// </summary>
        [Fact]
        public void Malformed_statement_falls_back_to_LL_and_drops_the_bad_part()
        {
            const string text = "SELECT [订单].[客户] FROM [订单] WHERE ([订单].[金额] > 1";

            var fragment = Parse(text, ParserRuleType.SelectStatement);

            var query = Assert.IsType<QuerySpecification>(Assert.IsType<SelectStatement>(fragment).QueryExpression);
            Assert.Equal("订单.客户", Name(Assert.IsType<SelectScalarExpression>(Assert.Single(query.SelectElements)).Expression));
            // The unclosed parenthesis leaves no WHERE clause in the recovered tree.
            Assert.Null(query.WhereClause);
            var entry = Assert.Single(_log.Entries);
            Assert.Equal(LogLevel.Information, entry.Level);
            Assert.EndsWith("use LL mode instead now, input=" + text, entry.Message);
        }

        /// <summary>
        /// Records the dotted name of each table and column reference the visitor reaches, in visit
        /// order; a new collector for each call keeps the lists apart.
        /// </summary>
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

        /// <summary>
        /// Captures each log call with its level and formatted message; IsEnabled returns true for
        /// every level, so nothing is filtered out.
        /// </summary>
        private sealed class LogSink : ILogger
        {
            public List<(LogLevel Level, string Message)> Entries { get; } = new List<(LogLevel, string)>();

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            /// <summary>
            /// The formatter is applied at once, so Entries stores the final text the assertions
            /// match.
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
                Func<TState, Exception, string> formatter) => Entries.Add((logLevel, formatter(state, exception)));
        }
    }
}
