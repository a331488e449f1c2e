/*
 * Turns a parsed SQL syntax tree into text, with one ExplicitVisit override per node type. Each
 * override writes keywords, symbols and spaces through the base class's Generate helpers and
 * recurses into child nodes with GenerateFragmentIfNotNull, so the output order is simply the
 * order of calls inside each method. Statements are joined by semicolons and new lines, and query
 * clauses get their separators from the base class. ORDER BY and paging are shared by plain,
 * parenthesised and set-operation queries through GenerateOrderByAndPaging, with GenerateTop and
 * GenerateLimitOffset as the overridable paging hooks. Quoting of identifiers depends on
 * GenerationHelper.
 */
namespace Renvevio.Expressions
{
    using System;
    using Microsoft.EntityFrameworkCore.Storage;
    using Zennemex.Renvevio.Sql;
    using Zennemex.Renvevio.Sql.Ast;

    /// <summary>
    /// Writes a syntax tree as SQL text into CommandBuilder, one node at a time. Dialects override
    /// GenerateTop and GenerateLimitOffset for their paging; identifiers that were quoted in the
    /// source are delimited by GenerationHelper.
    /// </summary>
    public abstract class ExpressionSqlGenerator : SqlGeneratorBase
    {
        /// <summary>
        /// May be null. In that case Identifier falls back to fixed quote pairs and IsSqlServer is
        /// false, so GenerateTop writes nothing.
        /// </summary>
        protected abstract ISqlGenerationHelper GenerationHelper { get; }

        #region statements
        public override void ExplicitVisit(StatementList node)
        {
            // first suppresses the separator before the opening statement. Two statements come out
            // as A; newline B, with no semicolon after the last one.
            var first = true;
            foreach (var statement in node.Statements)
            {
                if (!first)
                {
                    GenerateSymbol(SqlTokenType.Semicolon);
                    NewLine();
                }
                first = false;
                GenerateFragmentIfNotNull(statement);
            }
        }

        public override void ExplicitVisit(SelectStatement node)
        {
            GenerateFragmentIfNotNull(node.QueryExpression);
        }

        public override void ExplicitVisit(QuerySpecification node)
        {
            GenerateKeyword(SqlTokenType.Select);
            // The unique-row filter and TOP are written before the space and column list, because
            // both belong between SELECT and the selected columns.
            GenerateUniqueRowFilter(node.UniqueRowFilter, true);
            GenerateTop(node);
            GenerateSpace();
            GenerateSelectElementsList(node.SelectElements);

            // Each optional clause is written only when present, always in the order FROM, WHERE,
            // GROUP BY, HAVING, with paging last.
            if (node.FromClause != null)
            {
                GenerateSeparatorForFromClause();
                GenerateFragmentIfNotNull(node.FromClause);
            }
            if (node.WhereClause != null)
            {
                GenerateSeparatorForWhereClause();
                GenerateFragmentIfNotNull(node.WhereClause);
            }
            if (node.GroupByClause != null)
            {
                GenerateSeparatorForGroupByClause();
                GenerateFragmentIfNotNull(node.GroupByClause);
            }
            if (node.HavingClause != null)
            {
                GenerateSeparatorForHavingClause();
                GenerateFragmentIfNotNull(node.HavingClause);
            }
            GenerateOrderByAndPaging(node);
        }

        /// <summary>
        /// ORDER BY, then the dialect's paging of the query.
        /// </summary>
        private void GenerateOrderByAndPaging(QueryExpression node)
        {
            if (node.OrderByClause != null)
            {
                GenerateSeparatorForOrderBy();
                GenerateFragmentIfNotNull(node.OrderByClause);
            }
            // A QuerySpecification that has an offset or a row filter hands its paging to the
            // dialect hook. Example on SQL Server with TOP 5 and no offset: GenerateTop already
            // wrote TOP (5) after SELECT, and the base GenerateLimitOffset returns at once.
            if (node is QuerySpecification query && (query.OffsetClause != null || query.TopRowFilter != null))
            {
                // When the dialect writes nothing here, only the line break is left.
                GenerateSeparatorForOffsetClause();
                GenerateLimitOffset(query);
            }
            else if (node.OffsetClause != null)
            {
                // Parenthesised and set-operation expressions have no dialect hook, so their
                // OffsetClause node is written as it stands.
                GenerateSeparatorForOffsetClause();
                GenerateFragmentIfNotNull(node.OffsetClause);
            }
        }

        /// <summary>
        /// TOP (n) [PERCENT] after SELECT, for the dialects that have it (SQL Server). The others
        /// page in GenerateLimitOffset.
        /// </summary>
        protected virtual void GenerateTop(QuerySpecification query)
        {
            // Returns when there is no row filter, when an OFFSET clause exists (paging then goes
            // through GenerateLimitOffset instead), or when the helper is not SQL Server's. In
            // this base version, TOP and OFFSET are therefore never written together.
            if (query.TopRowFilter == null || query.OffsetClause != null || !IsSqlServer)
            {
                return;
            }
            GenerateSpaceAndKeyword(SqlTokenType.Top);
            GenerateSpace();
            GenerateSymbol(SqlTokenType.LeftParenthesis);
            GenerateFragmentIfNotNull(query.TopRowFilter.Expression);
            GenerateSymbol(SqlTokenType.RightParenthesis);
            // Example: a row filter of 10 with Percent set gives " TOP (10) PERCENT".
            if (query.TopRowFilter.Percent)
            {
                GenerateSpaceAndKeyword(SqlTokenType.Percent);
            }
        }

        /// <summary>
        /// OFFSET n ROWS [FETCH NEXT m ROWS ONLY], with the ORDER BY that form needs.
        /// </summary>
        protected virtual void GenerateLimitOffset(QuerySpecification query)
        {
            // Without an OFFSET clause the base version writes nothing, so a row filter alone
            // produces no output here.
            if (query.OffsetClause == null)
            {
                return;
            }
            // OFFSET needs an ORDER BY. When the query has none, ORDER BY (SELECT NULL) is written
            // as a placeholder ordering. An existing ORDER BY was already written by
            // GenerateOrderByAndPaging, so the two never both appear.
            if (query.OrderByClause == null)
            {
                GenerateKeywordAndSpace(SqlTokenType.Order);
                GenerateKeywordAndSpace(SqlTokenType.By);
                GenerateSymbol(SqlTokenType.LeftParenthesis);
                GenerateKeywordAndSpace(SqlTokenType.Select);
                GenerateKeyword(SqlTokenType.Null);
                GenerateSymbol(SqlTokenType.RightParenthesis);
                GenerateSpace();
            }
            // The clause's own visitor writes OFFSET ... ROWS and any FETCH part.
            GenerateFragmentIfNotNull(query.OffsetClause);
        }

        /// <summary>
        /// Recognises SQL Server by the helper's runtime type name, using an ordinal suffix match.
        /// A null helper or a null type name yields false.
        /// </summary>
        private bool IsSqlServer
            => GenerationHelper?.GetType().FullName?.EndsWith("SqlServerSqlGenerationHelper", StringComparison.Ordinal) == true;

        public override void ExplicitVisit(OffsetClause node)
        {
            // Example: offset 20 with fetch 10 gives OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY.
            // Without a fetch expression only OFFSET 20 ROWS is written.
            GenerateIdentifier("OFFSET");
            GenerateSpaceAndFragmentIfNotNull(node.OffsetExpression);
            GenerateSpaceAndIdentifier("ROWS");
            if (node.FetchExpression != null)
            {
                GenerateSpaceAndIdentifier("FETCH NEXT");
                GenerateSpaceAndFragmentIfNotNull(node.FetchExpression);
                GenerateSpaceAndIdentifier("ROWS ONLY");
            }
        }

        /// <summary>
        /// Only the row count: the dialect writes the keyword around it.
        /// </summary>
        public override void ExplicitVisit(TopRowFilter node)
        {
            GenerateFragmentIfNotNull(node.Expression);
        }

        public override void ExplicitVisit(QueryParenthesisExpression node)
        {
            // The inner query goes inside parentheses. The ORDER BY and paging of the
            // parenthesised node itself are written after the closing parenthesis, so they apply
            // to its result.
            GenerateQueryExpressionInParentheses(node.QueryExpression);
            GenerateOrderByAndPaging(node);
        }

        public override void ExplicitVisit(BinaryQueryExpression node)
        {
            // Each operand goes on its own line, with the set operator between them. The operator
            // token is looked up by operator type, and ALL is appended when the node asks for it.
            GenerateFragmentIfNotNull(node.FirstQueryExpression);
            NewLine();
            GenerateToken(GetValueForEnumKey(_binaryQueryExpressionTypeGenerators, node.BinaryQueryExpressionType));
            if (node.All)
            {
                GenerateSpaceAndKeyword(SqlTokenType.All);
            }
            NewLine();
            GenerateFragmentIfNotNull(node.SecondQueryExpression);
            // Ordering and paging are written after the second operand, so they apply to the
            // combined result and not to that operand alone.
            GenerateOrderByAndPaging(node);
        }

        public override void ExplicitVisit(UpdateStatement node)
        {
            GenerateFragmentIfNotNull(node.UpdateSpecification);
        }

        public override void ExplicitVisit(UpdateSpecification node)
        {
            // Writes UPDATE and the target, then SET on a new line, followed by the
            // comma-separated assignments. FROM and WHERE follow only when present.
            GenerateKeyword(SqlTokenType.Update);
            GenerateSpaceAndFragmentIfNotNull(node.Target);
            NewLine();
            GenerateKeywordAndSpace(SqlTokenType.Set);
            GenerateCommaSeparatedList(node.SetClauses);
            if (node.FromClause != null)
            {
                GenerateSeparatorForFromClause();
                GenerateFragmentIfNotNull(node.FromClause);
            }
            if (node.WhereClause != null)
            {
                GenerateSeparatorForWhereClause();
                GenerateFragmentIfNotNull(node.WhereClause);
            }
        }

        public override void ExplicitVisit(AssignmentSetClause node)
        {
            // The column is written when set, otherwise the variable. The cast gives the ??
            // operator a common type for the two node kinds.
            GenerateFragmentIfNotNull((SqlFragment)node.Column ?? node.Variable);
            GenerateSpace();
            GenerateSymbol(GetValueForEnumKey(_assignmentKindSymbols, node.AssignmentKind));
            GenerateSpaceAndFragmentIfNotNull(node.NewValue);
        }

        public override void ExplicitVisit(DeleteStatement node)
        {
            GenerateFragmentIfNotNull(node.DeleteSpecification);
        }

        public override void ExplicitVisit(DeleteSpecification node)
        {
            // Writes DELETE FROM and the target. A separate FROM clause for further table sources
            // and a WHERE clause follow only when present.
            GenerateKeyword(SqlTokenType.Delete);
            GenerateSpaceAndKeyword(SqlTokenType.From);
            GenerateSpaceAndFragmentIfNotNull(node.Target);
            if (node.FromClause != null)
            {
                GenerateSeparatorForFromClause();
                GenerateFragmentIfNotNull(node.FromClause);
            }
            if (node.WhereClause != null)
            {
                GenerateSeparatorForWhereClause();
                GenerateFragmentIfNotNull(node.WhereClause);
            }
        }

        public override void ExplicitVisit(OutputClause node)
        {
            // OUTPUT reuses the select-list writer, so its columns are formatted exactly like a
            // SELECT list.
            GenerateIdentifier("OUTPUT");
            GenerateSpace();
            GenerateSelectElementsList(node.SelectColumns);
        }
        #endregion

        #region clauses
        public override void ExplicitVisit(SelectScalarExpression node)
        {
            GenerateFragmentIfNotNull(node.Expression);
            // An alias is added only when ColumnName is set, giving expr AS name. Otherwise the
            // bare expression is written.
            if (node.ColumnName != null)
            {
                GenerateSpaceAndKeyword(SqlTokenType.As);
                GenerateSpaceAndFragmentIfNotNull(node.ColumnName);
            }
        }

        public override void ExplicitVisit(SelectSetVariable node)
        {
            GenerateFragmentIfNotNull(node.Variable);
            GenerateSpace();
            GenerateSymbol(GetValueForEnumKey(_assignmentKindSymbols, node.AssignmentKind));
            GenerateSpaceAndFragmentIfNotNull(node.Expression);
        }

        public override void ExplicitVisit(FromClause node)
        {
            // Several table references are separated by commas. Joins arrive as a single
            // QualifiedJoin reference.
            GenerateKeywordAndSpace(SqlTokenType.From);
            GenerateCommaSeparatedList(node.TableReferences);
        }

        public override void ExplicitVisit(WhereClause node)
        {
            GenerateKeywordAndSpace(SqlTokenType.Where);
            GenerateFragmentIfNotNull(node.SearchCondition);
        }

        public override void ExplicitVisit(HavingClause node)
        {
            GenerateKeywordAndSpace(SqlTokenType.Having);
            GenerateFragmentIfNotNull(node.SearchCondition);
        }

        public override void ExplicitVisit(GroupByClause node)
        {
            GenerateKeywordAndSpace(SqlTokenType.Group);
            GenerateKeywordAndSpace(SqlTokenType.By);
            GenerateCommaSeparatedList(node.GroupingSpecifications);
        }

        public override void ExplicitVisit(ExpressionGroupingSpecification node)
        {
            GenerateFragmentIfNotNull(node.Expression);
        }

        public override void ExplicitVisit(CompositeGroupingSpecification node)
        {
            // The items of a composite grouping are wrapped in one pair of parentheses, as in
            // GROUP BY (a, b).
            GenerateParenthesisedCommaSeparatedList(node.Items, true);
        }

        public override void ExplicitVisit(OrderByClause node)
        {
            GenerateKeywordAndSpace(SqlTokenType.Order);
            GenerateKeywordAndSpace(SqlTokenType.By);
            GenerateCommaSeparatedList(node.OrderByElements);
        }

        public override void ExplicitVisit(ExpressionWithSortOrder node)
        {
            GenerateFragmentIfNotNull(node.Expression);
            // With NotSpecified nothing follows the expression, so the database's default ordering
            // applies. Otherwise the direction token comes from the sort-order lookup.
            if (node.SortOrder != SortOrder.NotSpecified)
            {
                GenerateSpace();
                GenerateToken(GetValueForEnumKey(_sortOrderGenerators, node.SortOrder));
            }
        }
        #endregion

        #region table references
        public override void ExplicitVisit(TableReferenceExpression node)
        {
            GenerateFragmentIfNotNull(node.MultiPartIdentifier);
        }

        public override void ExplicitVisit(TableReferenceWithAlias node)
        {
            GenerateSpaceAndAlias(node.Alias);
        }

        public override void ExplicitVisit(TableReferenceWithAliasAndColumns node)
        {
            GenerateTableAndColumnAliases(node);
        }

        public override void ExplicitVisit(QueryDerivedTable node)
        {
            GenerateQueryExpressionInParentheses(node.QueryExpression);
            GenerateTableAndColumnAliases(node);
        }

        public override void ExplicitVisit(QualifiedJoin node)
        {
            // The join keyword starts a new line after the first table. ON and its condition are
            // written only when a condition exists.
            GenerateFragmentIfNotNull(node.FirstTableReference);
            NewLine();
            GenerateTokenList(GetValueForEnumKey(_qualifiedJoinTypeGenerators, node.QualifiedJoinType));
            GenerateSpaceAndFragmentIfNotNull(node.SecondTableReference);
            if (node.SearchCondition != null)
            {
                GenerateSpaceAndKeyword(SqlTokenType.On);
                GenerateSpaceAndFragmentIfNotNull(node.SearchCondition);
            }
        }
        #endregion

        #region boolean expressions
        public override void ExplicitVisit(BooleanComparisonExpression node)
        {
            GenerateFragmentIfNotNull(node.FirstExpression);
            GenerateSpace();
            GenerateBinaryOperator(node.ComparisonType);
            GenerateSpaceAndFragmentIfNotNull(node.SecondExpression);
        }

        public override void ExplicitVisit(BooleanBinaryExpression node)
        {
            // AND and OR are written without added parentheses. Any grouping the logic needs must
            // already be in the tree as BooleanParenthesisExpression nodes.
            GenerateFragmentIfNotNull(node.FirstExpression);
            GenerateSpace();
            GenerateBinaryOperator(node.BinaryExpressionType);
            GenerateSpaceAndFragmentIfNotNull(node.SecondExpression);
        }

        public override void ExplicitVisit(BooleanNotExpression node)
        {
            GenerateKeywordAndSpace(SqlTokenType.Not);
            GenerateFragmentIfNotNull(node.Expression);
        }

        public override void ExplicitVisit(BooleanParenthesisExpression node)
        {
            GenerateSymbol(SqlTokenType.LeftParenthesis);
            GenerateFragmentIfNotNull(node.Expression);
            GenerateSymbol(SqlTokenType.RightParenthesis);
        }

        public override void ExplicitVisit(BooleanIsNullExpression node)
        {
            GenerateFragmentIfNotNull(node.Expression);
            GenerateSpaceAndKeyword(SqlTokenType.Is);
            // Gives x IS NULL, or x IS NOT NULL when IsNot is set.
            if (node.IsNot)
            {
                GenerateSpaceAndKeyword(SqlTokenType.Not);
            }
            GenerateSpaceAndKeyword(SqlTokenType.Null);
        }

        public override void ExplicitVisit(BooleanTernaryExpression node)
        {
            GenerateFragmentIfNotNull(node.FirstExpression);
            GenerateSpace();
            // The operator tokens come from the ternary-type lookup, and the second and third
            // operands are joined by AND, as in x BETWEEN 1 AND 5.
            GenerateTokenList(GetValueForEnumKey(_ternaryExpressionTypeGenerators, node.TernaryExpressionType));
            GenerateSpaceAndFragmentIfNotNull(node.SecondExpression);
            GenerateSpaceAndKeyword(SqlTokenType.And);
            GenerateSpaceAndFragmentIfNotNull(node.ThirdExpression);
        }

        public override void ExplicitVisit(LikePredicate node)
        {
            GenerateFragmentIfNotNull(node.FirstExpression);
            // NotDefined places NOT before LIKE, as in name NOT LIKE 'a%'.
            if (node.NotDefined)
            {
                GenerateSpaceAndKeyword(SqlTokenType.Not);
            }
            GenerateSpaceAndKeyword(SqlTokenType.Like);
            GenerateSpaceAndFragmentIfNotNull(node.SecondExpression);
        }

        public override void ExplicitVisit(InPredicate node)
        {
            GenerateFragmentIfNotNull(node.Expression);
            if (node.NotDefined)
            {
                GenerateSpaceAndKeyword(SqlTokenType.Not);
            }
            GenerateSpaceAndKeyword(SqlTokenType.In);
            // A non-empty value list wins over the subquery, giving x IN (1, 2). With no values
            // the subquery is written instead.
            if (node.Values.Count > 0)
            {
                GenerateSpace();
                GenerateParenthesisedCommaSeparatedList(node.Values);
            }
            else
            {
                GenerateSpaceAndFragmentIfNotNull(node.Subquery);
            }
        }

        public override void ExplicitVisit(ExistsPredicate node)
        {
            GenerateKeyword(SqlTokenType.Exists);
            GenerateSpaceAndFragmentIfNotNull(node.Subquery);
        }
        #endregion

        #region scalar expressions
        public override void ExplicitVisit(BinaryExpression node)
        {
            GenerateFragmentIfNotNull(node.FirstExpression);
            GenerateSpace();
            GenerateBinaryOperator(node.BinaryExpressionType);
            GenerateSpaceAndFragmentIfNotNull(node.SecondExpression);
        }

        public override void ExplicitVisit(UnaryExpression node)
        {
            // The operator tokens are written directly before the operand with no space, as in -x.
            GenerateTokenList(GetValueForEnumKey(_unaryExpressionTypeGenerators, node.UnaryExpressionType));
            GenerateFragmentIfNotNull(node.Expression);
        }

        public override void ExplicitVisit(ParenthesisExpression node)
        {
            GenerateSymbol(SqlTokenType.LeftParenthesis);
            GenerateFragmentIfNotNull(node.Expression);
            GenerateSymbol(SqlTokenType.RightParenthesis);
        }

        public override void ExplicitVisit(ScalarSubquery node)
        {
            GenerateQueryExpressionInParentheses(node.QueryExpression);
        }

        public override void ExplicitVisit(FunctionCall node)
        {
            // A call target such as a schema or object name is written first and followed by a
            // dot.
            if (node.CallTarget != null)
            {
                GenerateFragmentIfNotNull(node.CallTarget);
                GenerateSymbol(SqlTokenType.Dot);
            }
            // The name is taken from FunctionName when set. Otherwise FunctionId is tried as a
            // keyword token, then as a function-type enum name. If neither defines it, no name is
            // written before the parenthesis.
            if (node.FunctionName != null)
            {
                GenerateFragmentIfNotNull(node.FunctionName);
            }
            else if (Enum.IsDefined(typeof(SqlTokenType), node.FunctionId))
            {
                GenerateKeyword((SqlTokenType)node.FunctionId);
            }
            else if (Enum.IsDefined(typeof(SqlFunctionType), node.FunctionId))
            {
                GenerateIdentifier(((SqlFunctionType)node.FunctionId).ToString());
            }
            GenerateSymbol(SqlTokenType.LeftParenthesis);
            GenerateUniqueRowFilter(node.UniqueRowFilter, false);
            if (node.UniqueRowFilter != UniqueRowFilter.NotSpecified && node.Parameters.Count > 0)
            {
                GenerateSpace();
            }
            // COUNT with no parameters is written as COUNT(*). This happens only when FunctionId
            // equals the Count token; other parameterless calls get empty parentheses.
            if (node.Parameters.Count == 0 && node.FunctionId == (int)SqlTokenType.Count)
            {
                GenerateSymbol(SqlTokenType.Star);
            }
            // Example: a unique-row filter with one parameter x gives a space between the filter
            // and x. Without a filter, parameters follow the parenthesis directly.
            GenerateCommaSeparatedList(node.Parameters);
            GenerateSymbol(SqlTokenType.RightParenthesis);
        }

        public override void ExplicitVisit(MultiPartIdentifierCallTarget node)
        {
            GenerateFragmentIfNotNull(node.MultiPartIdentifier);
        }

        public override void ExplicitVisit(CastCall node)
        {
            // Writes CAST(expression AS type).
            GenerateIdentifier("CAST");
            GenerateSymbol(SqlTokenType.LeftParenthesis);
            GenerateFragmentIfNotNull(node.Parameter);
            GenerateSpaceAndKeyword(SqlTokenType.As);
            GenerateSpaceAndFragmentIfNotNull(node.DataType);
            GenerateSymbol(SqlTokenType.RightParenthesis);
        }

        public override void ExplicitVisit(ConvertCall node)
        {
            // CONVERT takes the data type first, then the value, then an optional style, as in
            // CONVERT(type, x, 120).
            GenerateKeyword(SqlTokenType.Convert);
            GenerateSymbol(SqlTokenType.LeftParenthesis);
            GenerateFragmentIfNotNull(node.DataType);
            GenerateSymbol(SqlTokenType.Comma);
            GenerateSpaceAndFragmentIfNotNull(node.Parameter);
            if (node.Style != null)
            {
                GenerateSymbol(SqlTokenType.Comma);
                GenerateSpaceAndFragmentIfNotNull(node.Style);
            }
            GenerateSymbol(SqlTokenType.RightParenthesis);
        }

        public override void ExplicitVisit(SqlDataTypeReference node)
        {
            // A built-in type is written from the option lookup, otherwise the user-defined type
            // name. GenerateParameters then adds the type's parameters.
            if (node.SqlDataTypeOption != SqlDataTypeOption.None)
            {
                GenerateToken(GetValueForEnumKey(_sqlDataTypeOptionGenerators, node.SqlDataTypeOption));
            }
            else
            {
                GenerateFragmentIfNotNull(node.Name);
            }
            GenerateParameters(node);
        }

        public override void ExplicitVisit(SearchedCaseExpression node)
        {
            GenerateKeyword(SqlTokenType.Case);
            // Each WHEN clause follows after a space. GenerateCaseElse adds the optional ELSE and
            // always closes the expression with END.
            foreach (var clause in node.WhenClauses)
            {
                GenerateSpaceAndFragmentIfNotNull(clause);
            }
            GenerateCaseElse(node);
        }

        public override void ExplicitVisit(SimpleCaseExpression node)
        {
            GenerateKeyword(SqlTokenType.Case);
            GenerateSpaceAndFragmentIfNotNull(node.InputExpression);
            foreach (var clause in node.WhenClauses)
            {
                GenerateSpaceAndFragmentIfNotNull(clause);
            }
            GenerateCaseElse(node);
        }

        private void GenerateCaseElse(CaseExpression node)
        {
            if (node.ElseExpression != null)
            {
                GenerateSpaceAndKeyword(SqlTokenType.Else);
                GenerateSpaceAndFragmentIfNotNull(node.ElseExpression);
            }
            GenerateSpaceAndKeyword(SqlTokenType.End);
        }

        public override void ExplicitVisit(SearchedWhenClause node)
        {
            GenerateKeyword(SqlTokenType.When);
            GenerateSpaceAndFragmentIfNotNull(node.WhenExpression);
            GenerateSpaceAndKeyword(SqlTokenType.Then);
            GenerateSpaceAndFragmentIfNotNull(node.ThenExpression);
        }

        public override void ExplicitVisit(SimpleWhenClause node)
        {
            GenerateKeyword(SqlTokenType.When);
            GenerateSpaceAndFragmentIfNotNull(node.WhenExpression);
            GenerateSpaceAndKeyword(SqlTokenType.Then);
            GenerateSpaceAndFragmentIfNotNull(node.ThenExpression);
        }

        public override void ExplicitVisit(ColumnReferenceExpression node)
        {
            // A wildcard becomes t.* when a qualifier with at least one part exists, otherwise a
            // plain *. The null-conditional check treats a missing identifier as having no
            // qualifier.
            if (node.ColumnType == ColumnType.Wildcard)
            {
                if (node.MultiPartIdentifier?.Identifiers.Count > 0)
                {
                    GenerateFragmentIfNotNull(node.MultiPartIdentifier);
                    GenerateSymbol(SqlTokenType.Dot);
                }
                GenerateSymbol(SqlTokenType.Star);
                return;
            }
            GenerateFragmentIfNotNull(node.MultiPartIdentifier);
        }

        public override void ExplicitVisit(MultiPartIdentifier node)
        {
            GenerateDotSeparatedList(node.Identifiers);
        }

        public override void ExplicitVisit(Identifier node)
        {
            // An unquoted name is written exactly as stored. A quoted name is re-delimited by the
            // helper in the target dialect's style, so a name quoted with brackets in the source
            // can come out with double quotes.
            if (node.QuoteType == QuoteType.NotQuoted)
            {
                GenerateIdentifierWithoutCheck(node.Value);
            }
            else if (GenerationHelper != null)
            {
                GenerateIdentifierWithoutCheck(GenerationHelper.DelimitIdentifier(node.Value));
            }
            else
            {
                // Without a helper, the source quote type decides the delimiters: brackets,
                // backquotes, or double quotes for any other type. Example: LOCKSTATE with
                // SquareBracket gives [LOCKSTATE].
                var (open, close) = node.QuoteType switch
                {
                    QuoteType.SquareBracket => ("[", "]"),
                    QuoteType.BackQuote => ("`", "`"),
                    _ => ("\"", "\""),
                };
                GenerateIdentifierWithoutCheck(open + node.Value + close);
            }
        }

        public override void ExplicitVisit(IdentifierOrValueExpression node)
        {
            // The identifier is preferred, then the value expression, then the raw value text.
            // When all three are null nothing is written.
            if (node.Identifier != null)
            {
                GenerateFragmentIfNotNull(node.Identifier);
            }
            else if (node.ValueExpression != null)
            {
                GenerateFragmentIfNotNull(node.ValueExpression);
            }
            else if (node.Value != null)
            {
                GenerateIdentifierWithoutCheck(node.Value);
            }
        }

        public override void ExplicitVisit(VariableReference node)
        {
            GenerateIdentifierWithoutCheck(node.Name);
        }

        public override void ExplicitVisit(GlobalVariableExpression node)
        {
            GenerateIdentifierWithoutCheck(node.Name);
        }

        public override void ExplicitVisit(IntegerLiteral node)
        {
            // Numeric literals are written as their stored text, unchanged.
            GenerateIdentifierWithoutCheck(node.Value);
        }

        public override void ExplicitVisit(RealLiteral node)
        {
            GenerateIdentifierWithoutCheck(node.Value);
        }

        public override void ExplicitVisit(NullLiteral node)
        {
            GenerateKeyword(SqlTokenType.Null);
        }

        public override void ExplicitVisit(IdentifierLiteral node)
        {
            GenerateIdentifierWithoutCheck(node.Value);
        }

        /// <summary>
        /// The parser and the core's builders keep a literal as written, quotes (and N) included.
        /// </summary>
        public override void ExplicitVisit(StringLiteral node)
        {
            // A null Value is written as two single quotes.
            GenerateIdentifierWithoutCheck(node.Value ?? "''");
        }

        /// <summary>
        /// A system variable the translators left alone is written as its text.
        /// </summary>
        public override void ExplicitVisit(SystemVariable node)
        {
            // Without stored text, the numeric form of Id is written instead.
            GenerateIdentifierWithoutCheck(node.Value ?? node.Id.ToString());
        }
        #endregion
    }
}
