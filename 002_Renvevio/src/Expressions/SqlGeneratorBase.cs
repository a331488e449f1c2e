/*
 * Writes SQL text by walking an AST as a SqlBaseFragmentVisitor, appending every token to the
 * shared CommandBuilder. Keywords and symbols are spelled through ScriptGeneratorHelper,
 * identifiers are appended upper-cased or verbatim, and child fragments are rendered by calling
 * Accept(this), so the derived visitor's overrides decide how each node looks. Operators are
 * written by looking the enum value up in static token-generator tables. CommandBuilder must be
 * assigned before any Generate call, because every helper dereferences it with the null-forgiving
 * operator and a null builder throws NullReferenceException.
 */
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Visitor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;

#nullable enable

namespace Renvevio.Expressions
{
    /// <summary>
    /// Sql Statement 출력을 도와주는 도구
    /// </summary>
    public class SqlGeneratorBase : SqlBaseFragmentVisitor
    {
        /// <summary>
        /// The output buffer shared by all helpers. Everything is appended in call order, so the
        /// order of Generate calls is the order of the SQL text.
        /// </summary>
        protected IRelationalCommandBuilder? CommandBuilder { get; set; }
        protected void NewLine()
        {
            CommandBuilder!.AppendLine();
        }

        protected void GenerateSpace()
        {
            CommandBuilder!.Append(" ");
        }

        /// <summary>
        /// The text comes from ScriptGeneratorHelper.GetUpperCase, so the casing of keywords does
        /// not depend on the caller.
        /// </summary>
        protected void GenerateKeyword(SqlTokenType keywordId)
        {
            CommandBuilder!.Append(ScriptGeneratorHelper.GetUpperCase(keywordId));
        }

        protected void GenerateKeywordAndSpace(SqlTokenType keywordId)
        {
            this.GenerateKeyword(keywordId);
            this.GenerateSpace();
        }


        protected void GenerateSpaceAndKeyword(SqlTokenType keywordId)
        {
            this.GenerateSpace();
            this.GenerateKeyword(keywordId);
        }

        /// <summary>
        /// Symbols are resolved through the same lookup as keywords, so a comma or parenthesis is
        /// just another SqlTokenType entry.
        /// </summary>
        protected void GenerateSymbol(SqlTokenType symbolId)
        {
            GenerateKeyword(symbolId);
        }

        /// <summary>
        /// tokenType is only null-checked and never used; the text is appended exactly as given.
        /// </summary>
        protected void GenerateToken(
            SqlTokenType tokenType,
            string text)
        {
            Check.NotNull(tokenType, "tokenType");
            Check.NotNull(text, "text");
            CommandBuilder!.Append(text);
        }

        protected void GenerateSpaceAndSymbol(SqlTokenType symbolId)
        {
            this.GenerateSpace();
            this.GenerateSymbol(symbolId);
        }

        protected void GenerateSymbolAndSpace(SqlTokenType symbolId)
        {
            this.GenerateSymbol(symbolId);
            this.GenerateSpace();
        }

        /// <summary>
        /// The identifier is upper-cased with the invariant culture, for example "orderId" becomes
        /// "ORDERID". Use GenerateIdentifierWithoutCheck to keep the original casing.
        /// </summary>
        protected void GenerateIdentifier(string identifier)
        {
            Check.NotNull(identifier, nameof(identifier));
            CommandBuilder!.Append(identifier.ToUpperInvariant());
        }

        public void GenerateIdentifierWithoutCheck(string identifier)
        {
            Check.NotNull(identifier, nameof(identifier));
            CommandBuilder!.Append(identifier);
        }

        protected void GenerateSpaceAndIdentifier(string identifier)
        {
            this.GenerateSpace();
            this.GenerateIdentifier(identifier);
        }

        protected void GenerateToken(ITokenGenerator generator)
        {
            generator.Generate(CommandBuilder!);
        }

        /// <summary>
        /// Each generator writes directly into CommandBuilder, in list order.
        /// </summary>
        protected void GenerateTokenList(List<ITokenGenerator> generatorList)
        {
            foreach (ITokenGenerator generator in generatorList)
                generator.Generate(CommandBuilder!);
        }

        /// <summary>
        /// A null fragment writes nothing. Otherwise double dispatch picks the Visit overload for
        /// the fragment's runtime type.
        /// </summary>
        protected void GenerateFragmentIfNotNull(SqlFragment? fragment)
        {
            if (fragment != null)
                fragment.Accept(this);
        }

        /// <summary>
        /// The space is written only when a fragment follows, so an absent optional part leaves no
        /// stray space.
        /// </summary>
        protected void GenerateSpaceAndFragmentIfNotNull(SqlFragment? fragment)
        {
            if (fragment == null)
                return;

            this.GenerateSpace();
            this.GenerateFragmentIfNotNull(fragment);
        }

        /// <summary>
        /// For [a, b, c] with insertNewLine false this writes "a, b, c". With true, each comma is
        /// followed by a line break instead of a space.
        /// </summary>
        protected void GenerateCommaSeparatedList<T>(IList<T>? list, bool insertNewLine) where T : SqlFragment
        {
            GenerateList(
                list,
                () =>
                {
                    this.GenerateSymbol(SqlTokenType.Comma);
                    if (insertNewLine)
                        this.NewLine();
                    else
                        this.GenerateSpace();
                });
        }

        protected void GenerateCommaSeparatedList<T>(IList<T>? list) where T : SqlFragment
            =>
            this.GenerateCommaSeparatedList(list, false);

        /// <summary>
        /// Writes multipart names, for example [dbo, orders] gives "dbo.orders".
        /// </summary>
        protected void GenerateDotSeparatedList<T>(IList<T>? list) where T : SqlFragment
        {
            GenerateList(
                list,
                () => this.GenerateSymbol(SqlTokenType.Dot));
        }

        /// <summary>
        /// The separator is written before every element except the first. A null list writes
        /// nothing. A null element still gets its separator but no text, so [a, null, b] yields "a,
        /// , b".
        /// </summary>
        private void GenerateList<T>(IList<T>? list, Action gen) where T : SqlFragment
        {
            if (list == null)
                return;

            bool first = true;

            foreach (T value in list)
            {
                if (first)
                    first = false;
                else
                    gen();
                this.GenerateFragmentIfNotNull(value);
            }
        }

        /// <summary>
        /// A non-empty list gives "(a, b)". A null or empty list gives "()" only when
        /// alwaysGenerateParenthses is true, and nothing otherwise.
        /// </summary>
        protected void GenerateParenthesisedCommaSeparatedList<T>(IList<T>? list, bool alwaysGenerateParenthses) where T : SqlFragment
        {
            if (list != null && list.Count > 0)
            {
                this.GenerateSymbol(SqlTokenType.LeftParenthesis);
                this.GenerateCommaSeparatedList(list);
                this.GenerateSymbol(SqlTokenType.RightParenthesis);
            }
            else
            {
                if (!alwaysGenerateParenthses)
                    return;
                GenerateSymbol(SqlTokenType.LeftParenthesis);
                GenerateSymbol(SqlTokenType.RightParenthesis);
            }
        }

        protected void GenerateParenthesisedCommaSeparatedList<T>(IList<T>? list) where T : SqlFragment
            =>
            this.GenerateParenthesisedCommaSeparatedList(list, false);

        /// <summary>
        /// A missing key leaves the out value at default, so the method returns default(TValue)
        /// instead of throwing, which is null for list-valued tables.
        /// </summary>
        public static TValue GetValueForEnumKey<TKey, TValue>(
            IReadOnlyDictionary<TKey, TValue> dict,
            TKey key)
            where TKey : struct, IConvertible
        {
            TValue valueForEnumKey = default!;
            dict.TryGetValue(key, out valueForEnumKey!);
            return valueForEnumKey;
        }

        /// <summary>
        /// An operator absent from the table returns a null list, and the foreach in
        /// GenerateTokenList then throws NullReferenceException.
        /// </summary>
        protected void GenerateBinaryOperator(BinaryExpressionType operatorType)
        {
            GenerateTokenList(GetValueForEnumKey(_binaryExpressionTypeGenerators, operatorType)!);
        }

        /// <summary>
        /// NotSpecified writes nothing, not even the leading space. Distinct and All write their
        /// keyword after the optional space.
        /// </summary>
        protected void GenerateUniqueRowFilter(UniqueRowFilter uniqueRowFilter, bool spaceBefore)
        {
            if (uniqueRowFilter == UniqueRowFilter.NotSpecified)
                return;

            if (spaceBefore)
                GenerateSpace();
            if (uniqueRowFilter == UniqueRowFilter.Distinct)
                GenerateKeyword(SqlTokenType.Distinct);
            else if (uniqueRowFilter == UniqueRowFilter.All)
                GenerateKeyword(SqlTokenType.All);
        }

        protected void GenerateBinaryOperator(BooleanComparisonType operatorType)
        {
            GenerateTokenList(GetValueForEnumKey(_booleanComparisonTypeGenerators, operatorType)!);
        }

        protected void GenerateBinaryOperator(BooleanBinaryExpressionType operatorType)
        {
            GenerateTokenList(GetValueForEnumKey(_booleanBinaryExpressionTypeGenerators, operatorType)!);
        }

        protected void GenerateNewLineOrSpace(bool newline)
        {
            if (newline)
                this.NewLine();
            else
                this.GenerateSpace();
        }

        /// <summary>
        /// Every clause separator currently passes true, so ORDER BY, FROM, WHERE and the other
        /// clauses each start on a new line. Separate methods let one clause's layout change
        /// without touching the others.
        /// </summary>
        protected void GenerateSeparatorForOrderBy()
        {
            this.GenerateNewLineOrSpace(true);
        }

        protected void GenerateSeparatorForFromClause()
        {
            this.GenerateNewLineOrSpace(true);
        }

        protected void GenerateSeparatorForWhereClause()
        {
            this.GenerateNewLineOrSpace(true);
        }

        protected void GenerateSeparatorForGroupByClause()
        {
            this.GenerateNewLineOrSpace(true);
        }

        protected void GenerateSeparatorForHavingClause()
        {
            this.GenerateNewLineOrSpace(true);
        }

        protected void GenerateSeparatorForOutputClause()
        {
            this.GenerateNewLineOrSpace(true);
        }

        protected void GenerateSeparatorForOffsetClause()
        {
            this.GenerateNewLineOrSpace(true);
        }

        /// <summary>
        /// The parentheses are written even when queryExpression is null, giving "()".
        /// </summary>
        protected void GenerateQueryExpressionInParentheses(QueryExpression? queryExpression)
        {
            this.GenerateSymbol(SqlTokenType.LeftParenthesis);
            if (queryExpression != null)
                GenerateFragmentIfNotNull(queryExpression);
            this.GenerateSymbol(SqlTokenType.RightParenthesis);
        }

        protected void GenerateSelectElementsList(IList<SelectElement> selectElements)
        {
            this.GenerateCommaSeparatedList(selectElements);
        }

        /// <summary>
        /// Parentheses appear only when parameters exist, so VARCHAR(50) keeps its length and a
        /// plain INT stays bare.
        /// </summary>
        protected void GenerateParameters(ParameterizedDataTypeReference node)
        {
            if (node.Parameters.Count <= 0)
                return;
            this.GenerateParenthesisedCommaSeparatedList(node.Parameters);
        }

        /// <summary>
        /// A semicolon is written for any non-null statement.
        /// </summary>
        protected void GenerateSemiColonWhenNecessary(SqlStatement? node)
        {
            if (node == null)
                return;
            this.GenerateSymbol(SqlTokenType.Semicolon);
        }

        /// <summary>
        /// Writes " AS alias". A null alias writes nothing, including the space.
        /// </summary>
        protected void GenerateSpaceAndAlias(Identifier? alias)
        {
            if (alias == null)
                return;
            this.GenerateSpaceAndKeyword(SqlTokenType.As);
            this.GenerateSpaceAndFragmentIfNotNull(alias);
        }

        /// <summary>
        /// For alias t with columns a and b this writes " AS t(a, b)". An empty column list adds
        /// nothing after the alias.
        /// </summary>
        protected void GenerateTableAndColumnAliases(TableReferenceWithAliasAndColumns node)
        {
            this.GenerateSpaceAndAlias(node.Alias);
            this.GenerateParenthesisedCommaSeparatedList(node.Columns);
        }
        #region Dictionaries
        /// <summary>
        /// Static tables shared by every generator instance, taken from ScriptGeneratorHelper when
        /// the type is first used. List-valued tables are written through GenerateTokenList, while
        /// single-generator tables are written through GenerateToken.
        /// </summary>
        protected static readonly IReadOnlyDictionary<AssignmentKind, SqlTokenType> _assignmentKindSymbols =
            ScriptGeneratorHelper.AssignmentKindSymbols;

        protected static readonly IReadOnlyDictionary<BinaryQueryExpressionType, ITokenGenerator> _binaryQueryExpressionTypeGenerators =
            ScriptGeneratorHelper.BinaryQueryExpressionTypeGenerators;

        protected static readonly IReadOnlyDictionary<BooleanTernaryExpressionType, List<ITokenGenerator>> _ternaryExpressionTypeGenerators =
            ScriptGeneratorHelper.TernaryExpressionTypeGenerators;

        protected static readonly IReadOnlyDictionary<BinaryExpressionType, List<ITokenGenerator>> _binaryExpressionTypeGenerators =
            ScriptGeneratorHelper.BinaryExpressionTypeGenerators;

        protected static readonly IReadOnlyDictionary<BooleanComparisonType, List<ITokenGenerator>> _booleanComparisonTypeGenerators =
            ScriptGeneratorHelper.BooleanComparisonTypeGenerators;

        protected static readonly IReadOnlyDictionary<BooleanBinaryExpressionType, List<ITokenGenerator>> _booleanBinaryExpressionTypeGenerators =
            ScriptGeneratorHelper.BooleanBinaryExpressionTypeGenerators;

        protected static readonly IReadOnlyDictionary<SortOrder, ITokenGenerator> _sortOrderGenerators =
            ScriptGeneratorHelper.SortOrderGenerators;

        protected static readonly IReadOnlyDictionary<QualifiedJoinType, List<ITokenGenerator>> _qualifiedJoinTypeGenerators =
            ScriptGeneratorHelper.QualifiedJoinTypeGenerators;

        protected static readonly IReadOnlyDictionary<SqlDataTypeOption, ITokenGenerator> _sqlDataTypeOptionGenerators =
            ScriptGeneratorHelper.SqlDataTypeOptionGenerators;

        protected static readonly IReadOnlyDictionary<UnaryExpressionType, List<ITokenGenerator>> _unaryExpressionTypeGenerators =
            ScriptGeneratorHelper.UnaryExpressionTypeGenerators;
        #endregion
    }
}
