/*
 * Maps SQL token types to their written text and holds fixed lookup tables, keyed by AST enum
 * values, of the generators that write each operator, set operator, join type, sort order and data
 * type. GetUpperCase is the one source of text: a token listed in Texts yields its symbol, and any
 * other token yields its enum name upper-cased. Token and Tokens wrap that lookup in
 * KeywordGeneratorV1 instances. Most of the static tables are built from them once, during type
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;

namespace Renvevio.Expressions
{
    /// <summary>
    /// Token texts and the operator tables the SQL generators write from.
    /// </summary>
    internal static class ScriptGeneratorHelper
    {
        /// <summary>
        /// Holds only tokens whose text differs from their upper-cased enum name: symbols, and
        /// keywords written with an underscore. Static initializers run in textual order, so this
        /// field is filled before the tables below call Token.
        /// </summary>
        private static readonly IReadOnlyDictionary<SqlTokenType, string> Texts = new Dictionary<SqlTokenType, string>
        {
            [SqlTokenType.Bang] = "!",
            [SqlTokenType.PercentSign] = "%",
            [SqlTokenType.Ampersand] = "&",
            [SqlTokenType.LeftParenthesis] = "(",
            [SqlTokenType.RightParenthesis] = ")",
            [SqlTokenType.LeftCurly] = "{",
            [SqlTokenType.RightCurly] = "}",
            [SqlTokenType.Star] = "*",
            [SqlTokenType.MultiplyEquals] = "*=",
            [SqlTokenType.Plus] = "+",
            [SqlTokenType.Comma] = ",",
            [SqlTokenType.Minus] = "-",
            [SqlTokenType.Dot] = ".",
            [SqlTokenType.Divide] = "/",
            [SqlTokenType.Colon] = ":",
            [SqlTokenType.DoubleColon] = "::",
            [SqlTokenType.Semicolon] = ";",
            [SqlTokenType.LessThan] = "<",
            [SqlTokenType.EqualsSign] = "=",
            [SqlTokenType.RightOuterJoin] = "=*",
            [SqlTokenType.GreaterThan] = ">",
            [SqlTokenType.Circumflex] = "^",
            [SqlTokenType.VerticalLine] = "|",
            [SqlTokenType.Tilde] = "~",
            [SqlTokenType.AddEquals] = "+=",
            [SqlTokenType.SubtractEquals] = "-=",
            [SqlTokenType.DivideEquals] = "/=",
            [SqlTokenType.ModEquals] = "%=",
            [SqlTokenType.BitwiseAndEquals] = "&=",
            [SqlTokenType.BitwiseOrEquals] = "|=",
            [SqlTokenType.BitwiseXorEquals] = "^=",
            [SqlTokenType.CurrentDate] = "CURRENT_DATE",
            [SqlTokenType.CurrentTime] = "CURRENT_TIME",
            [SqlTokenType.CurrentTimestamp] = "CURRENT_TIMESTAMP",
            [SqlTokenType.CurrentUser] = "CURRENT_USER",
            [SqlTokenType.SessionUser] = "SESSION_USER",
            [SqlTokenType.SystemUser] = "SYSTEM_USER",
            [SqlTokenType.TryConvert] = "TRY_CONVERT",
        };

        /// <summary>
        /// The text of a token: its symbol, or the keyword in upper case.
        /// </summary>
        public static string GetUpperCase(SqlTokenType token)
            => Texts.TryGetValue(token, out var text) ? text : token.ToString().ToUpperInvariant();

        /// <summary>
        /// Private alias passed to every KeywordGeneratorV1 as its text function, so all generated
        /// keywords and symbols go through the same Texts lookup and fallback.
        /// </summary>
        private static string Text(SqlTokenType token) => GetUpperCase(token);

        /// <summary>
        /// appendSpace defaults to false, so a lone Token carries no space flag; Tokens sets it on
        /// all but the last token, e.g. Tokens(Left, Outer, Join) flags Left and Outer but not
        /// Join.
        /// </summary>
        private static ITokenGenerator Token(SqlTokenType token, bool appendSpace = false)
            => new KeywordGeneratorV1(token, Text, appendSpace);

        /// <summary>Several keywords, one space between each.</summary>
        private static List<ITokenGenerator> Tokens(params SqlTokenType[] tokens)
            => tokens.Select((t, i) => Token(t, i < tokens.Length - 1)).ToList();

        /// <summary>
        /// Assignment kinds map to token types rather than generators; GetUpperCase turns each into
        /// text, e.g. AssignmentKind.ModEquals gives ModEquals, which Texts writes as "%=".
        /// </summary>
        public static readonly IReadOnlyDictionary<AssignmentKind, SqlTokenType> AssignmentKindSymbols =
            new Dictionary<AssignmentKind, SqlTokenType>
            {
                [AssignmentKind.Equals] = SqlTokenType.EqualsSign,
                [AssignmentKind.AddEquals] = SqlTokenType.AddEquals,
                [AssignmentKind.SubtractEquals] = SqlTokenType.SubtractEquals,
                [AssignmentKind.MultiplyEquals] = SqlTokenType.MultiplyEquals,
                [AssignmentKind.DivideEquals] = SqlTokenType.DivideEquals,
                [AssignmentKind.ModEquals] = SqlTokenType.ModEquals,
                [AssignmentKind.BitwiseAndEquals] = SqlTokenType.BitwiseAndEquals,
                [AssignmentKind.BitwiseOrEquals] = SqlTokenType.BitwiseOrEquals,
                [AssignmentKind.BitwiseXorEquals] = SqlTokenType.BitwiseXorEquals,
            };

        /// <summary>
        /// Set operators are single generators, not lists, and carry no space flag of their own;
        /// Union is not in Texts and falls back to its enum name, written UNION.
        /// </summary>
        public static readonly IReadOnlyDictionary<BinaryQueryExpressionType, ITokenGenerator> BinaryQueryExpressionTypeGenerators =
            new Dictionary<BinaryQueryExpressionType, ITokenGenerator>
            {
                [BinaryQueryExpressionType.Union] = Token(SqlTokenType.Union),
                [BinaryQueryExpressionType.Except] = Token(SqlTokenType.Except),
                [BinaryQueryExpressionType.Intersect] = Token(SqlTokenType.Intersect),
            };

        /// <summary>
        /// NotBetween uses Tokens, so NOT is flagged for a following space while BETWEEN is not.
        /// </summary>
        public static readonly IReadOnlyDictionary<BooleanTernaryExpressionType, List<ITokenGenerator>> TernaryExpressionTypeGenerators =
            new Dictionary<BooleanTernaryExpressionType, List<ITokenGenerator>>
            {
                [BooleanTernaryExpressionType.Between] = Tokens(SqlTokenType.Between),
                [BooleanTernaryExpressionType.NotBetween] = Tokens(SqlTokenType.Not, SqlTokenType.Between),
            };

        /// <summary>
        /// Each arithmetic and bitwise operator is a one-element list, and with a single token
        /// Tokens leaves appendSpace false.
        /// </summary>
        public static readonly IReadOnlyDictionary<BinaryExpressionType, List<ITokenGenerator>> BinaryExpressionTypeGenerators =
            new Dictionary<BinaryExpressionType, List<ITokenGenerator>>
            {
                [BinaryExpressionType.Add] = Tokens(SqlTokenType.Plus),
                [BinaryExpressionType.Subtract] = Tokens(SqlTokenType.Minus),
                [BinaryExpressionType.Multiply] = Tokens(SqlTokenType.Star),
                [BinaryExpressionType.Divide] = Tokens(SqlTokenType.Divide),
                [BinaryExpressionType.Modulo] = Tokens(SqlTokenType.PercentSign),
                [BinaryExpressionType.BitwiseAnd] = Tokens(SqlTokenType.Ampersand),
                [BinaryExpressionType.BitwiseOr] = Tokens(SqlTokenType.VerticalLine),
                [BinaryExpressionType.BitwiseXor] = Tokens(SqlTokenType.Circumflex),
            };

        /// <summary>
        /// Two-character comparisons are built from two Token calls in explicit lists rather than
        /// Tokens, so neither part gets appendSpace and "&gt;=" is written without a gap, where
        /// Tokens would flag the first part. NotLessThan and NotGreaterThan are written in their
        /// equivalent forms "&gt;=" and "&lt;=".
        /// </summary>
        public static readonly IReadOnlyDictionary<BooleanComparisonType, List<ITokenGenerator>> BooleanComparisonTypeGenerators =
            new Dictionary<BooleanComparisonType, List<ITokenGenerator>>
            {
                [BooleanComparisonType.Equals] = new List<ITokenGenerator> { Token(SqlTokenType.EqualsSign) },
                [BooleanComparisonType.EqualsTo] = new List<ITokenGenerator> { Token(SqlTokenType.EqualsSign) },
                [BooleanComparisonType.GreaterThan] = new List<ITokenGenerator> { Token(SqlTokenType.GreaterThan) },
                [BooleanComparisonType.LessThan] = new List<ITokenGenerator> { Token(SqlTokenType.LessThan) },
                [BooleanComparisonType.GreaterThanOrEqualTo] = new List<ITokenGenerator> { Token(SqlTokenType.GreaterThan), Token(SqlTokenType.EqualsSign) },
                [BooleanComparisonType.LessThanOrEqualTo] = new List<ITokenGenerator> { Token(SqlTokenType.LessThan), Token(SqlTokenType.EqualsSign) },
                [BooleanComparisonType.NotEqualToBrackets] = new List<ITokenGenerator> { Token(SqlTokenType.LessThan), Token(SqlTokenType.GreaterThan) },
                // "!=" is written as "<>", which every supported database reads.
                [BooleanComparisonType.NotEqualToExclamation] = new List<ITokenGenerator> { Token(SqlTokenType.LessThan), Token(SqlTokenType.GreaterThan) },
                [BooleanComparisonType.NotLessThan] = new List<ITokenGenerator> { Token(SqlTokenType.GreaterThan), Token(SqlTokenType.EqualsSign) },
                [BooleanComparisonType.NotGreaterThan] = new List<ITokenGenerator> { Token(SqlTokenType.LessThan), Token(SqlTokenType.EqualsSign) },
            };

        /// <summary>
        /// AND and OR come from the fallback path: neither token is in Texts, so their enum names
        /// are upper-cased.
        /// </summary>
        public static readonly IReadOnlyDictionary<BooleanBinaryExpressionType, List<ITokenGenerator>> BooleanBinaryExpressionTypeGenerators =
            new Dictionary<BooleanBinaryExpressionType, List<ITokenGenerator>>
            {
                [BooleanBinaryExpressionType.And] = Tokens(SqlTokenType.And),
                [BooleanBinaryExpressionType.Or] = Tokens(SqlTokenType.Or),
            };

        /// <summary>
        /// NotSpecified maps to EmptyGeneratorV1, so a lookup for it succeeds without writing a
        /// direction; the Cn variants use the same ASC and DESC keywords as the plain ones.
        /// </summary>
        public static readonly IReadOnlyDictionary<SortOrder, ITokenGenerator> SortOrderGenerators =
            new Dictionary<SortOrder, ITokenGenerator>
            {
                [SortOrder.NotSpecified] = new EmptyGeneratorV1(),
                [SortOrder.Ascending] = Token(SqlTokenType.Asc),
                [SortOrder.Descending] = Token(SqlTokenType.Desc),
                [SortOrder.CnAscending] = Token(SqlTokenType.Asc),
                [SortOrder.CnDescending] = Token(SqlTokenType.Desc),
            };

        /// <summary>
        /// Multi-word join types; with Tokens, FullOuter flags Full and Outer for a trailing space,
        /// giving FULL OUTER JOIN.
        /// </summary>
        public static readonly IReadOnlyDictionary<QualifiedJoinType, List<ITokenGenerator>> QualifiedJoinTypeGenerators =
            new Dictionary<QualifiedJoinType, List<ITokenGenerator>>
            {
                [QualifiedJoinType.Inner] = Tokens(SqlTokenType.Inner, SqlTokenType.Join),
                [QualifiedJoinType.LeftOuter] = Tokens(SqlTokenType.Left, SqlTokenType.Outer, SqlTokenType.Join),
                [QualifiedJoinType.RightOuter] = Tokens(SqlTokenType.Right, SqlTokenType.Outer, SqlTokenType.Join),
                [QualifiedJoinType.FullOuter] = Tokens(SqlTokenType.Full, SqlTokenType.Outer, SqlTokenType.Join),
            };

        /// <summary>
        /// Built by reflection over the enum: one IdentifierGeneratorV1 per value, given the enum
        /// name as declared and not passed through GetUpperCase. None is left out, so a lookup of
        /// None finds no entry.
        /// </summary>
        public static readonly IReadOnlyDictionary<SqlDataTypeOption, ITokenGenerator> SqlDataTypeOptionGenerators =
            Enum.GetValues(typeof(SqlDataTypeOption)).Cast<SqlDataTypeOption>()
                .Where(e => e != SqlDataTypeOption.None)
                .ToDictionary(e => e, e => (ITokenGenerator)new IdentifierGeneratorV1(e.ToString()));

        /// <summary>
        /// Unary signs reuse the binary symbol tokens; a single-token list flags no space after the
        /// sign.
        /// </summary>
        public static readonly IReadOnlyDictionary<UnaryExpressionType, List<ITokenGenerator>> UnaryExpressionTypeGenerators =
            new Dictionary<UnaryExpressionType, List<ITokenGenerator>>
            {
                [UnaryExpressionType.Positive] = Tokens(SqlTokenType.Plus),
                [UnaryExpressionType.Negative] = Tokens(SqlTokenType.Minus),
                [UnaryExpressionType.BitwiseNot] = Tokens(SqlTokenType.Tilde),
            };
    }
}
