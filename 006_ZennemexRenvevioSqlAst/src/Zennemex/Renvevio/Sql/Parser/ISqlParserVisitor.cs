namespace Zennemex.Renvevio.Sql.Parser
{
    using Antlr4.Runtime.Misc;
    using Antlr4.Runtime.Tree;

    /// <summary>
    /// This interface defines a complete generic visitor for a parse tree produced
    /// by <see cref="SqlParser"/>.
    /// </summary>
    /// <typeparam name="Result">The return type of the visit operation.</typeparam>
    [System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
    [System.CLSCompliant(false)]
    public interface ISqlParserVisitor<Result> : IParseTreeVisitor<Result>
    {
        /// <summary>
        /// Visit a parse tree produced by the <c>constInteger</c>
        /// labeled alternative in <see cref="SqlParser.primitive_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitConstInteger([NotNull] SqlParser.ConstIntegerContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>constDeciaml</c>
        /// labeled alternative in <see cref="SqlParser.primitive_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitConstDeciaml([NotNull] SqlParser.ConstDeciamlContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>constString</c>
        /// labeled alternative in <see cref="SqlParser.primitive_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitConstString([NotNull] SqlParser.ConstStringContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>scalarFunction</c>
        /// labeled alternative in <see cref="SqlParser.function_call"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitScalarFunction([NotNull] SqlParser.ScalarFunctionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>aggregateFunction</c>
        /// labeled alternative in <see cref="SqlParser.function_call"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAggregateFunction([NotNull] SqlParser.AggregateFunctionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>specificFunction</c>
        /// labeled alternative in <see cref="SqlParser.function_call"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSpecificFunction([NotNull] SqlParser.SpecificFunctionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>conversionFunction</c>
        /// labeled alternative in <see cref="SqlParser.function_call"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitConversionFunction([NotNull] SqlParser.ConversionFunctionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>EnglishAggregate</c>
        /// labeled alternative in <see cref="SqlParser.aggregate_windowed_function"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitEnglishAggregate([NotNull] SqlParser.EnglishAggregateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>DistinctCount</c>
        /// labeled alternative in <see cref="SqlParser.aggregate_windowed_function"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitDistinctCount([NotNull] SqlParser.DistinctCountContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>ChineseAggregate</c>
        /// labeled alternative in <see cref="SqlParser.aggregate_windowed_function"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitChineseAggregate([NotNull] SqlParser.ChineseAggregateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>SimpleCount</c>
        /// labeled alternative in <see cref="SqlParser.aggregate_windowed_function"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSimpleCount([NotNull] SqlParser.SimpleCountContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>BetweenCompare</c>
        /// labeled alternative in <see cref="SqlParser.predicate"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBetweenCompare([NotNull] SqlParser.BetweenCompareContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>BinaryPredicate</c>
        /// labeled alternative in <see cref="SqlParser.predicate"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBinaryPredicate([NotNull] SqlParser.BinaryPredicateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>LikePredicate</c>
        /// labeled alternative in <see cref="SqlParser.predicate"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitLikePredicate([NotNull] SqlParser.LikePredicateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>SearchPredicate</c>
        /// labeled alternative in <see cref="SqlParser.predicate"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSearchPredicate([NotNull] SqlParser.SearchPredicateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>InPredicate</c>
        /// labeled alternative in <see cref="SqlParser.predicate"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitInPredicate([NotNull] SqlParser.InPredicateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>NullPredicate</c>
        /// labeled alternative in <see cref="SqlParser.predicate"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNullPredicate([NotNull] SqlParser.NullPredicateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>SubqueryPredicate</c>
        /// labeled alternative in <see cref="SqlParser.predicate"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSubqueryPredicate([NotNull] SqlParser.SubqueryPredicateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>NotInPredicate</c>
        /// labeled alternative in <see cref="SqlParser.predicate"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNotInPredicate([NotNull] SqlParser.NotInPredicateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>DirectTable</c>
        /// labeled alternative in <see cref="SqlParser.table_source_item"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitDirectTable([NotNull] SqlParser.DirectTableContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>derivedTable</c>
        /// labeled alternative in <see cref="SqlParser.table_source_item"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitDerivedTable([NotNull] SqlParser.DerivedTableContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>SimpleCaseExpression</c>
        /// labeled alternative in <see cref="SqlParser.case_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSimpleCaseExpression([NotNull] SqlParser.SimpleCaseExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>SearchCaseEXpression</c>
        /// labeled alternative in <see cref="SqlParser.case_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSearchCaseEXpression([NotNull] SqlParser.SearchCaseEXpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>CastFunction</c>
        /// labeled alternative in <see cref="SqlParser.case_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCastFunction([NotNull] SqlParser.CastFunctionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>premitiveExpression</c>
        /// labeled alternative in <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitPremitiveExpression([NotNull] SqlParser.PremitiveExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>bracketExpression</c>
        /// labeled alternative in <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBracketExpression([NotNull] SqlParser.BracketExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>sysColumnExpression</c>
        /// labeled alternative in <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSysColumnExpression([NotNull] SqlParser.SysColumnExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>binaryExpression</c>
        /// labeled alternative in <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBinaryExpression([NotNull] SqlParser.BinaryExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>assignmentExpression</c>
        /// labeled alternative in <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAssignmentExpression([NotNull] SqlParser.AssignmentExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>columnExpression</c>
        /// labeled alternative in <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitColumnExpression([NotNull] SqlParser.ColumnExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>unaryExpression</c>
        /// labeled alternative in <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitUnaryExpression([NotNull] SqlParser.UnaryExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>CompareExpression</c>
        /// labeled alternative in <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCompareExpression([NotNull] SqlParser.CompareExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>functionCallExpression</c>
        /// labeled alternative in <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFunctionCallExpression([NotNull] SqlParser.FunctionCallExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>caseExpression</c>
        /// labeled alternative in <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCaseExpression([NotNull] SqlParser.CaseExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>annotatePair</c>
        /// labeled alternative in <see cref="SqlParser.annotation_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAnnotatePair([NotNull] SqlParser.AnnotatePairContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>annotateIgnore</c>
        /// labeled alternative in <see cref="SqlParser.annotation_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAnnotateIgnore([NotNull] SqlParser.AnnotateIgnoreContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>SelectScalarExpression</c>
        /// labeled alternative in <see cref="SqlParser.select_list_elem"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSelectScalarExpression([NotNull] SqlParser.SelectScalarExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>SelectSetExpression</c>
        /// labeled alternative in <see cref="SqlParser.select_list_elem"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSelectSetExpression([NotNull] SqlParser.SelectSetExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.statement"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitStatement([NotNull] SqlParser.StatementContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.select_statement"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSelect_statement([NotNull] SqlParser.Select_statementContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.derived_table"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitDerived_table([NotNull] SqlParser.Derived_tableContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.function_call"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFunction_call([NotNull] SqlParser.Function_callContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExpression([NotNull] SqlParser.ExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.primitive_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitPrimitive_expression([NotNull] SqlParser.Primitive_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.case_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCase_expression([NotNull] SqlParser.Case_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.unary_operator_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitUnary_operator_expression([NotNull] SqlParser.Unary_operator_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.bracket_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBracket_expression([NotNull] SqlParser.Bracket_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.subquery"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSubquery([NotNull] SqlParser.SubqueryContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.search_condition"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSearch_condition([NotNull] SqlParser.Search_conditionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.search_condition_half"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSearch_condition_half([NotNull] SqlParser.Search_condition_halfContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.search_condition_and_half"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSearch_condition_and_half([NotNull] SqlParser.Search_condition_and_halfContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.search_condition_and"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSearch_condition_and([NotNull] SqlParser.Search_condition_andContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.search_condition_not"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSearch_condition_not([NotNull] SqlParser.Search_condition_notContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.predicate"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitPredicate([NotNull] SqlParser.PredicateContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.query_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitQuery_expression([NotNull] SqlParser.Query_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.sql_union"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSql_union([NotNull] SqlParser.Sql_unionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.query_specification"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitQuery_specification([NotNull] SqlParser.Query_specificationContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.top_clause"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTop_clause([NotNull] SqlParser.Top_clauseContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.top_percent"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTop_percent([NotNull] SqlParser.Top_percentContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.top_count"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTop_count([NotNull] SqlParser.Top_countContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.order_by_clause"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitOrder_by_clause([NotNull] SqlParser.Order_by_clauseContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.order_by_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitOrder_by_expression([NotNull] SqlParser.Order_by_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.group_by_item"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitGroup_by_item([NotNull] SqlParser.Group_by_itemContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.select_list"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSelect_list([NotNull] SqlParser.Select_listContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.expression_elem"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExpression_elem([NotNull] SqlParser.Expression_elemContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.select_list_elem"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSelect_list_elem([NotNull] SqlParser.Select_list_elemContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.table_sources"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTable_sources([NotNull] SqlParser.Table_sourcesContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.table_source"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTable_source([NotNull] SqlParser.Table_sourceContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.table_source_item_joined"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTable_source_item_joined([NotNull] SqlParser.Table_source_item_joinedContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.table_source_item"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTable_source_item([NotNull] SqlParser.Table_source_itemContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.join_part"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitJoin_part([NotNull] SqlParser.Join_partContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.switch_section"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSwitch_section([NotNull] SqlParser.Switch_sectionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.switch_search_condition_section"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSwitch_search_condition_section([NotNull] SqlParser.Switch_search_condition_sectionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.as_column_alias"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAs_column_alias([NotNull] SqlParser.As_column_aliasContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.as_table_alias"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAs_table_alias([NotNull] SqlParser.As_table_aliasContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.table_alias"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTable_alias([NotNull] SqlParser.Table_aliasContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.column_alias_list"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitColumn_alias_list([NotNull] SqlParser.Column_alias_listContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.column_alias"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitColumn_alias([NotNull] SqlParser.Column_aliasContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.table_value_constructor"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTable_value_constructor([NotNull] SqlParser.Table_value_constructorContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.expression_list"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExpression_list([NotNull] SqlParser.Expression_listContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.aggregate_windowed_function"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAggregate_windowed_function([NotNull] SqlParser.Aggregate_windowed_functionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.all_distinct_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAll_distinct_expression([NotNull] SqlParser.All_distinct_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.table_name"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTable_name([NotNull] SqlParser.Table_nameContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.column"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitColumn([NotNull] SqlParser.ColumnContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.annotation_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAnnotation_expression([NotNull] SqlParser.Annotation_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.annotation_list"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAnnotation_list([NotNull] SqlParser.Annotation_listContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.annotation_pair"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAnnotation_pair([NotNull] SqlParser.Annotation_pairContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.sys_column"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSys_column([NotNull] SqlParser.Sys_columnContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.null_notnull"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNull_notnull([NotNull] SqlParser.Null_notnullContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.scalar_function_name"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitScalar_function_name([NotNull] SqlParser.Scalar_function_nameContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.conversion_function"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitConversion_function([NotNull] SqlParser.Conversion_functionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.data_type"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitData_type([NotNull] SqlParser.Data_typeContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.constant"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitConstant([NotNull] SqlParser.ConstantContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.sign"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSign([NotNull] SqlParser.SignContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.id"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitId([NotNull] SqlParser.IdContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.simple_id"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSimple_id([NotNull] SqlParser.Simple_idContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.comparison_operator"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitComparison_operator([NotNull] SqlParser.Comparison_operatorContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="SqlParser.assignment_operator"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAssignment_operator([NotNull] SqlParser.Assignment_operatorContext context);
    }
}
