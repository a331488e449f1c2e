namespace Zennemex.Renvevio.Sql.Parser {
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;
using IToken = Antlr4.Runtime.IToken;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="SqlParser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface ISqlParserListener : IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.constInteger"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConstInteger([NotNull] SqlParser.ConstIntegerContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.constInteger"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConstInteger([NotNull] SqlParser.ConstIntegerContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.constDeciaml"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConstDeciaml([NotNull] SqlParser.ConstDeciamlContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.constDeciaml"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConstDeciaml([NotNull] SqlParser.ConstDeciamlContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.constString"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConstString([NotNull] SqlParser.ConstStringContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.constString"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConstString([NotNull] SqlParser.ConstStringContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.scalarFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterScalarFunction([NotNull] SqlParser.ScalarFunctionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.scalarFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitScalarFunction([NotNull] SqlParser.ScalarFunctionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.aggregateFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggregateFunction([NotNull] SqlParser.AggregateFunctionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.aggregateFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggregateFunction([NotNull] SqlParser.AggregateFunctionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.specificFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSpecificFunction([NotNull] SqlParser.SpecificFunctionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.specificFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSpecificFunction([NotNull] SqlParser.SpecificFunctionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.conversionFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConversionFunction([NotNull] SqlParser.ConversionFunctionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.conversionFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConversionFunction([NotNull] SqlParser.ConversionFunctionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.englishAggregate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterEnglishAggregate([NotNull] SqlParser.EnglishAggregateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.englishAggregate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitEnglishAggregate([NotNull] SqlParser.EnglishAggregateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.distinctCount"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDistinctCount([NotNull] SqlParser.DistinctCountContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.distinctCount"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDistinctCount([NotNull] SqlParser.DistinctCountContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.chineseAggregate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterChineseAggregate([NotNull] SqlParser.ChineseAggregateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.chineseAggregate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitChineseAggregate([NotNull] SqlParser.ChineseAggregateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.simpleCount"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSimpleCount([NotNull] SqlParser.SimpleCountContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.simpleCount"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSimpleCount([NotNull] SqlParser.SimpleCountContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.betweenCompare"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBetweenCompare([NotNull] SqlParser.BetweenCompareContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.betweenCompare"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBetweenCompare([NotNull] SqlParser.BetweenCompareContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.binaryPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBinaryPredicate([NotNull] SqlParser.BinaryPredicateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.binaryPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBinaryPredicate([NotNull] SqlParser.BinaryPredicateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.likePredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLikePredicate([NotNull] SqlParser.LikePredicateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.likePredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLikePredicate([NotNull] SqlParser.LikePredicateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.searchPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearchPredicate([NotNull] SqlParser.SearchPredicateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.searchPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearchPredicate([NotNull] SqlParser.SearchPredicateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.inPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterInPredicate([NotNull] SqlParser.InPredicateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.inPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitInPredicate([NotNull] SqlParser.InPredicateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.nullPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNullPredicate([NotNull] SqlParser.NullPredicateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.nullPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNullPredicate([NotNull] SqlParser.NullPredicateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.subqueryPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSubqueryPredicate([NotNull] SqlParser.SubqueryPredicateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.subqueryPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSubqueryPredicate([NotNull] SqlParser.SubqueryPredicateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.notInPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNotInPredicate([NotNull] SqlParser.NotInPredicateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.notInPredicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNotInPredicate([NotNull] SqlParser.NotInPredicateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.directTable"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDirectTable([NotNull] SqlParser.DirectTableContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.directTable"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDirectTable([NotNull] SqlParser.DirectTableContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.derivedTable"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDerivedTable([NotNull] SqlParser.DerivedTableContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.derivedTable"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDerivedTable([NotNull] SqlParser.DerivedTableContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.simpleCaseExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSimpleCaseExpression([NotNull] SqlParser.SimpleCaseExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.simpleCaseExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSimpleCaseExpression([NotNull] SqlParser.SimpleCaseExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.searchCaseEXpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearchCaseEXpression([NotNull] SqlParser.SearchCaseEXpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.searchCaseEXpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearchCaseEXpression([NotNull] SqlParser.SearchCaseEXpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.castFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCastFunction([NotNull] SqlParser.CastFunctionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.castFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCastFunction([NotNull] SqlParser.CastFunctionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.premitiveExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPremitiveExpression([NotNull] SqlParser.PremitiveExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.premitiveExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPremitiveExpression([NotNull] SqlParser.PremitiveExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.bracketExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBracketExpression([NotNull] SqlParser.BracketExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.bracketExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBracketExpression([NotNull] SqlParser.BracketExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.sysColumnExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSysColumnExpression([NotNull] SqlParser.SysColumnExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.sysColumnExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSysColumnExpression([NotNull] SqlParser.SysColumnExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.binaryExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBinaryExpression([NotNull] SqlParser.BinaryExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.binaryExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBinaryExpression([NotNull] SqlParser.BinaryExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.assignmentExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAssignmentExpression([NotNull] SqlParser.AssignmentExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.assignmentExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAssignmentExpression([NotNull] SqlParser.AssignmentExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.columnExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumnExpression([NotNull] SqlParser.ColumnExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.columnExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumnExpression([NotNull] SqlParser.ColumnExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.unaryExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUnaryExpression([NotNull] SqlParser.UnaryExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.unaryExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUnaryExpression([NotNull] SqlParser.UnaryExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.compareExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCompareExpression([NotNull] SqlParser.CompareExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.compareExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCompareExpression([NotNull] SqlParser.CompareExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.functionCallExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFunctionCallExpression([NotNull] SqlParser.FunctionCallExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.functionCallExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFunctionCallExpression([NotNull] SqlParser.FunctionCallExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.caseExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCaseExpression([NotNull] SqlParser.CaseExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.caseExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCaseExpression([NotNull] SqlParser.CaseExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.annotatePair"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAnnotatePair([NotNull] SqlParser.AnnotatePairContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.annotatePair"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAnnotatePair([NotNull] SqlParser.AnnotatePairContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.annotateIgnore"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAnnotateIgnore([NotNull] SqlParser.AnnotateIgnoreContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.annotateIgnore"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAnnotateIgnore([NotNull] SqlParser.AnnotateIgnoreContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.selectScalarExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSelectScalarExpression([NotNull] SqlParser.SelectScalarExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.selectScalarExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSelectScalarExpression([NotNull] SqlParser.SelectScalarExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.selectSetExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSelectSetExpression([NotNull] SqlParser.SelectSetExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.selectSetExpression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSelectSetExpression([NotNull] SqlParser.SelectSetExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStatement([NotNull] SqlParser.StatementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStatement([NotNull] SqlParser.StatementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.select_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSelect_statement([NotNull] SqlParser.Select_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.select_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSelect_statement([NotNull] SqlParser.Select_statementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.derived_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDerived_table([NotNull] SqlParser.Derived_tableContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.derived_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDerived_table([NotNull] SqlParser.Derived_tableContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.function_call"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFunction_call([NotNull] SqlParser.Function_callContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.function_call"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFunction_call([NotNull] SqlParser.Function_callContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpression([NotNull] SqlParser.ExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpression([NotNull] SqlParser.ExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.primitive_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPrimitive_expression([NotNull] SqlParser.Primitive_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.primitive_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPrimitive_expression([NotNull] SqlParser.Primitive_expressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.case_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCase_expression([NotNull] SqlParser.Case_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.case_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCase_expression([NotNull] SqlParser.Case_expressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.unary_operator_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUnary_operator_expression([NotNull] SqlParser.Unary_operator_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.unary_operator_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUnary_operator_expression([NotNull] SqlParser.Unary_operator_expressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.bracket_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBracket_expression([NotNull] SqlParser.Bracket_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.bracket_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBracket_expression([NotNull] SqlParser.Bracket_expressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.subquery"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSubquery([NotNull] SqlParser.SubqueryContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.subquery"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSubquery([NotNull] SqlParser.SubqueryContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.search_condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearch_condition([NotNull] SqlParser.Search_conditionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.search_condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearch_condition([NotNull] SqlParser.Search_conditionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.search_condition_half"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearch_condition_half([NotNull] SqlParser.Search_condition_halfContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.search_condition_half"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearch_condition_half([NotNull] SqlParser.Search_condition_halfContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.search_condition_and"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearch_condition_and([NotNull] SqlParser.Search_condition_andContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.search_condition_and"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearch_condition_and([NotNull] SqlParser.Search_condition_andContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.search_condition_and_half"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearch_condition_and_half([NotNull] SqlParser.Search_condition_and_halfContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.search_condition_and_half"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearch_condition_and_half([NotNull] SqlParser.Search_condition_and_halfContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.search_condition_not"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearch_condition_not([NotNull] SqlParser.Search_condition_notContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.search_condition_not"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearch_condition_not([NotNull] SqlParser.Search_condition_notContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.predicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPredicate([NotNull] SqlParser.PredicateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.predicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPredicate([NotNull] SqlParser.PredicateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.query_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterQuery_expression([NotNull] SqlParser.Query_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.query_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitQuery_expression([NotNull] SqlParser.Query_expressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.sql_union"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSql_union([NotNull] SqlParser.Sql_unionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.sql_union"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSql_union([NotNull] SqlParser.Sql_unionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.query_specification"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterQuery_specification([NotNull] SqlParser.Query_specificationContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.query_specification"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitQuery_specification([NotNull] SqlParser.Query_specificationContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.top_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTop_clause([NotNull] SqlParser.Top_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.top_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTop_clause([NotNull] SqlParser.Top_clauseContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.top_percent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTop_percent([NotNull] SqlParser.Top_percentContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.top_percent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTop_percent([NotNull] SqlParser.Top_percentContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.top_count"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTop_count([NotNull] SqlParser.Top_countContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.top_count"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTop_count([NotNull] SqlParser.Top_countContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.order_by_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOrder_by_clause([NotNull] SqlParser.Order_by_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.order_by_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOrder_by_clause([NotNull] SqlParser.Order_by_clauseContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.order_by_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOrder_by_expression([NotNull] SqlParser.Order_by_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.order_by_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOrder_by_expression([NotNull] SqlParser.Order_by_expressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.group_by_item"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGroup_by_item([NotNull] SqlParser.Group_by_itemContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.group_by_item"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGroup_by_item([NotNull] SqlParser.Group_by_itemContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.select_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSelect_list([NotNull] SqlParser.Select_listContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.select_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSelect_list([NotNull] SqlParser.Select_listContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.expression_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpression_elem([NotNull] SqlParser.Expression_elemContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.expression_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpression_elem([NotNull] SqlParser.Expression_elemContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.select_list_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSelect_list_elem([NotNull] SqlParser.Select_list_elemContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.select_list_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSelect_list_elem([NotNull] SqlParser.Select_list_elemContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_sources"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_sources([NotNull] SqlParser.Table_sourcesContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_sources"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_sources([NotNull] SqlParser.Table_sourcesContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_source"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_source([NotNull] SqlParser.Table_sourceContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_source"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_source([NotNull] SqlParser.Table_sourceContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_source_item_joined"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_source_item_joined([NotNull] SqlParser.Table_source_item_joinedContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_source_item_joined"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_source_item_joined([NotNull] SqlParser.Table_source_item_joinedContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_source_item"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_source_item([NotNull] SqlParser.Table_source_itemContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_source_item"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_source_item([NotNull] SqlParser.Table_source_itemContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.join_part"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterJoin_part([NotNull] SqlParser.Join_partContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.join_part"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitJoin_part([NotNull] SqlParser.Join_partContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.switch_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSwitch_section([NotNull] SqlParser.Switch_sectionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.switch_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSwitch_section([NotNull] SqlParser.Switch_sectionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.switch_search_condition_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSwitch_search_condition_section([NotNull] SqlParser.Switch_search_condition_sectionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.switch_search_condition_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSwitch_search_condition_section([NotNull] SqlParser.Switch_search_condition_sectionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.as_column_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAs_column_alias([NotNull] SqlParser.As_column_aliasContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.as_column_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAs_column_alias([NotNull] SqlParser.As_column_aliasContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.as_table_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAs_table_alias([NotNull] SqlParser.As_table_aliasContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.as_table_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAs_table_alias([NotNull] SqlParser.As_table_aliasContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_alias([NotNull] SqlParser.Table_aliasContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_alias([NotNull] SqlParser.Table_aliasContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.column_alias_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn_alias_list([NotNull] SqlParser.Column_alias_listContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.column_alias_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn_alias_list([NotNull] SqlParser.Column_alias_listContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.column_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn_alias([NotNull] SqlParser.Column_aliasContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.column_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn_alias([NotNull] SqlParser.Column_aliasContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_value_constructor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_value_constructor([NotNull] SqlParser.Table_value_constructorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_value_constructor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_value_constructor([NotNull] SqlParser.Table_value_constructorContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpression_list([NotNull] SqlParser.Expression_listContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpression_list([NotNull] SqlParser.Expression_listContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.aggregate_windowed_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggregate_windowed_function([NotNull] SqlParser.Aggregate_windowed_functionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.aggregate_windowed_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggregate_windowed_function([NotNull] SqlParser.Aggregate_windowed_functionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.all_distinct_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAll_distinct_expression([NotNull] SqlParser.All_distinct_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.all_distinct_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAll_distinct_expression([NotNull] SqlParser.All_distinct_expressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_name([NotNull] SqlParser.Table_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_name([NotNull] SqlParser.Table_nameContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.column"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn([NotNull] SqlParser.ColumnContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.column"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn([NotNull] SqlParser.ColumnContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.annotation_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAnnotation_expression([NotNull] SqlParser.Annotation_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.annotation_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAnnotation_expression([NotNull] SqlParser.Annotation_expressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.annotation_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAnnotation_list([NotNull] SqlParser.Annotation_listContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.annotation_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAnnotation_list([NotNull] SqlParser.Annotation_listContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.annotation_pair"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAnnotation_pair([NotNull] SqlParser.Annotation_pairContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.annotation_pair"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAnnotation_pair([NotNull] SqlParser.Annotation_pairContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.sys_column"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSys_column([NotNull] SqlParser.Sys_columnContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.sys_column"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSys_column([NotNull] SqlParser.Sys_columnContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.null_notnull"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNull_notnull([NotNull] SqlParser.Null_notnullContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.null_notnull"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNull_notnull([NotNull] SqlParser.Null_notnullContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.scalar_function_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterScalar_function_name([NotNull] SqlParser.Scalar_function_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.scalar_function_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitScalar_function_name([NotNull] SqlParser.Scalar_function_nameContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.conversion_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConversion_function([NotNull] SqlParser.Conversion_functionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.conversion_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConversion_function([NotNull] SqlParser.Conversion_functionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.data_type"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterData_type([NotNull] SqlParser.Data_typeContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.data_type"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitData_type([NotNull] SqlParser.Data_typeContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.constant"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConstant([NotNull] SqlParser.ConstantContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.constant"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConstant([NotNull] SqlParser.ConstantContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.sign"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSign([NotNull] SqlParser.SignContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.sign"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSign([NotNull] SqlParser.SignContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterId([NotNull] SqlParser.IdContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitId([NotNull] SqlParser.IdContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.simple_id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSimple_id([NotNull] SqlParser.Simple_idContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.simple_id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSimple_id([NotNull] SqlParser.Simple_idContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.comparison_operator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterComparison_operator([NotNull] SqlParser.Comparison_operatorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.comparison_operator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitComparison_operator([NotNull] SqlParser.Comparison_operatorContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.assignment_operator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAssignment_operator([NotNull] SqlParser.Assignment_operatorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.assignment_operator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAssignment_operator([NotNull] SqlParser.Assignment_operatorContext context);
}
} // namespace Zennemex.Renvevio.Sql.Parser
