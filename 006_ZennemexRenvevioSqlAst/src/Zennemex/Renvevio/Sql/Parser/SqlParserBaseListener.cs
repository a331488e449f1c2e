namespace Zennemex.Renvevio.Sql.Parser {
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using IToken = Antlr4.Runtime.IToken;
using ParserRuleContext = Antlr4.Runtime.ParserRuleContext;

/// <summary>
/// This class provides an empty implementation of <see cref="ISqlParserListener"/>,
/// which can be extended to create a listener which only needs to handle a subset
/// of the available methods.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public class SqlParserBaseListener : ISqlParserListener
{
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.constInteger"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterConstInteger([NotNull] SqlParser.ConstIntegerContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.constInteger"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitConstInteger([NotNull] SqlParser.ConstIntegerContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.constDeciaml"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterConstDeciaml([NotNull] SqlParser.ConstDeciamlContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.constDeciaml"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitConstDeciaml([NotNull] SqlParser.ConstDeciamlContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.constString"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterConstString([NotNull] SqlParser.ConstStringContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.constString"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitConstString([NotNull] SqlParser.ConstStringContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.scalarFunction"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterScalarFunction([NotNull] SqlParser.ScalarFunctionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.scalarFunction"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitScalarFunction([NotNull] SqlParser.ScalarFunctionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.aggregateFunction"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAggregateFunction([NotNull] SqlParser.AggregateFunctionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.aggregateFunction"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAggregateFunction([NotNull] SqlParser.AggregateFunctionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.specificFunction"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSpecificFunction([NotNull] SqlParser.SpecificFunctionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.specificFunction"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSpecificFunction([NotNull] SqlParser.SpecificFunctionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.conversionFunction"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterConversionFunction([NotNull] SqlParser.ConversionFunctionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.conversionFunction"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitConversionFunction([NotNull] SqlParser.ConversionFunctionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.englishAggregate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterEnglishAggregate([NotNull] SqlParser.EnglishAggregateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.englishAggregate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitEnglishAggregate([NotNull] SqlParser.EnglishAggregateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.distinctCount"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDistinctCount([NotNull] SqlParser.DistinctCountContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.distinctCount"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDistinctCount([NotNull] SqlParser.DistinctCountContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.chineseAggregate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterChineseAggregate([NotNull] SqlParser.ChineseAggregateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.chineseAggregate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitChineseAggregate([NotNull] SqlParser.ChineseAggregateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.simpleCount"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSimpleCount([NotNull] SqlParser.SimpleCountContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.simpleCount"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSimpleCount([NotNull] SqlParser.SimpleCountContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.betweenCompare"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBetweenCompare([NotNull] SqlParser.BetweenCompareContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.betweenCompare"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBetweenCompare([NotNull] SqlParser.BetweenCompareContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.binaryPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBinaryPredicate([NotNull] SqlParser.BinaryPredicateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.binaryPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBinaryPredicate([NotNull] SqlParser.BinaryPredicateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.likePredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterLikePredicate([NotNull] SqlParser.LikePredicateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.likePredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitLikePredicate([NotNull] SqlParser.LikePredicateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.searchPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearchPredicate([NotNull] SqlParser.SearchPredicateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.searchPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearchPredicate([NotNull] SqlParser.SearchPredicateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.inPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterInPredicate([NotNull] SqlParser.InPredicateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.inPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitInPredicate([NotNull] SqlParser.InPredicateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.nullPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterNullPredicate([NotNull] SqlParser.NullPredicateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.nullPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitNullPredicate([NotNull] SqlParser.NullPredicateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.subqueryPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSubqueryPredicate([NotNull] SqlParser.SubqueryPredicateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.subqueryPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSubqueryPredicate([NotNull] SqlParser.SubqueryPredicateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.notInPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterNotInPredicate([NotNull] SqlParser.NotInPredicateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.notInPredicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitNotInPredicate([NotNull] SqlParser.NotInPredicateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.directTable"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDirectTable([NotNull] SqlParser.DirectTableContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.directTable"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDirectTable([NotNull] SqlParser.DirectTableContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.derivedTable"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDerivedTable([NotNull] SqlParser.DerivedTableContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.derivedTable"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDerivedTable([NotNull] SqlParser.DerivedTableContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.simpleCaseExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSimpleCaseExpression([NotNull] SqlParser.SimpleCaseExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.simpleCaseExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSimpleCaseExpression([NotNull] SqlParser.SimpleCaseExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.searchCaseEXpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearchCaseEXpression([NotNull] SqlParser.SearchCaseEXpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.searchCaseEXpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearchCaseEXpression([NotNull] SqlParser.SearchCaseEXpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.castFunction"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCastFunction([NotNull] SqlParser.CastFunctionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.castFunction"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCastFunction([NotNull] SqlParser.CastFunctionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.premitiveExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPremitiveExpression([NotNull] SqlParser.PremitiveExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.premitiveExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPremitiveExpression([NotNull] SqlParser.PremitiveExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.bracketExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBracketExpression([NotNull] SqlParser.BracketExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.bracketExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBracketExpression([NotNull] SqlParser.BracketExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.sysColumnExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSysColumnExpression([NotNull] SqlParser.SysColumnExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.sysColumnExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSysColumnExpression([NotNull] SqlParser.SysColumnExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.binaryExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBinaryExpression([NotNull] SqlParser.BinaryExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.binaryExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBinaryExpression([NotNull] SqlParser.BinaryExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.assignmentExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAssignmentExpression([NotNull] SqlParser.AssignmentExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.assignmentExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAssignmentExpression([NotNull] SqlParser.AssignmentExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.columnExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumnExpression([NotNull] SqlParser.ColumnExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.columnExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumnExpression([NotNull] SqlParser.ColumnExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.unaryExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterUnaryExpression([NotNull] SqlParser.UnaryExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.unaryExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitUnaryExpression([NotNull] SqlParser.UnaryExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.compareExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCompareExpression([NotNull] SqlParser.CompareExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.compareExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCompareExpression([NotNull] SqlParser.CompareExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.functionCallExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFunctionCallExpression([NotNull] SqlParser.FunctionCallExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.functionCallExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFunctionCallExpression([NotNull] SqlParser.FunctionCallExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.caseExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCaseExpression([NotNull] SqlParser.CaseExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.caseExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCaseExpression([NotNull] SqlParser.CaseExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.annotatePair"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAnnotatePair([NotNull] SqlParser.AnnotatePairContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.annotatePair"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAnnotatePair([NotNull] SqlParser.AnnotatePairContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.annotateIgnore"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAnnotateIgnore([NotNull] SqlParser.AnnotateIgnoreContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.annotateIgnore"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAnnotateIgnore([NotNull] SqlParser.AnnotateIgnoreContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.selectScalarExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSelectScalarExpression([NotNull] SqlParser.SelectScalarExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.selectScalarExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSelectScalarExpression([NotNull] SqlParser.SelectScalarExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.selectSetExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSelectSetExpression([NotNull] SqlParser.SelectSetExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.selectSetExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSelectSetExpression([NotNull] SqlParser.SelectSetExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterStatement([NotNull] SqlParser.StatementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitStatement([NotNull] SqlParser.StatementContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.select_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSelect_statement([NotNull] SqlParser.Select_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.select_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSelect_statement([NotNull] SqlParser.Select_statementContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.derived_table"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDerived_table([NotNull] SqlParser.Derived_tableContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.derived_table"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDerived_table([NotNull] SqlParser.Derived_tableContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.function_call"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFunction_call([NotNull] SqlParser.Function_callContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.function_call"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFunction_call([NotNull] SqlParser.Function_callContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExpression([NotNull] SqlParser.ExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExpression([NotNull] SqlParser.ExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.primitive_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPrimitive_expression([NotNull] SqlParser.Primitive_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.primitive_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPrimitive_expression([NotNull] SqlParser.Primitive_expressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.case_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCase_expression([NotNull] SqlParser.Case_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.case_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCase_expression([NotNull] SqlParser.Case_expressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.unary_operator_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterUnary_operator_expression([NotNull] SqlParser.Unary_operator_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.unary_operator_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitUnary_operator_expression([NotNull] SqlParser.Unary_operator_expressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.bracket_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBracket_expression([NotNull] SqlParser.Bracket_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.bracket_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBracket_expression([NotNull] SqlParser.Bracket_expressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.subquery"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSubquery([NotNull] SqlParser.SubqueryContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.subquery"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSubquery([NotNull] SqlParser.SubqueryContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.search_condition"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearch_condition([NotNull] SqlParser.Search_conditionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.search_condition"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearch_condition([NotNull] SqlParser.Search_conditionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.search_condition_half"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearch_condition_half([NotNull] SqlParser.Search_condition_halfContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.search_condition_half"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearch_condition_half([NotNull] SqlParser.Search_condition_halfContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.search_condition_and"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearch_condition_and([NotNull] SqlParser.Search_condition_andContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.search_condition_and"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearch_condition_and([NotNull] SqlParser.Search_condition_andContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.search_condition_and_half"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearch_condition_and_half([NotNull] SqlParser.Search_condition_and_halfContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.search_condition_and_half"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearch_condition_and_half([NotNull] SqlParser.Search_condition_and_halfContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.search_condition_not"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearch_condition_not([NotNull] SqlParser.Search_condition_notContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.search_condition_not"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearch_condition_not([NotNull] SqlParser.Search_condition_notContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.predicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPredicate([NotNull] SqlParser.PredicateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.predicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPredicate([NotNull] SqlParser.PredicateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.query_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterQuery_expression([NotNull] SqlParser.Query_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.query_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitQuery_expression([NotNull] SqlParser.Query_expressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.sql_union"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSql_union([NotNull] SqlParser.Sql_unionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.sql_union"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSql_union([NotNull] SqlParser.Sql_unionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.query_specification"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterQuery_specification([NotNull] SqlParser.Query_specificationContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.query_specification"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitQuery_specification([NotNull] SqlParser.Query_specificationContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.top_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTop_clause([NotNull] SqlParser.Top_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.top_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTop_clause([NotNull] SqlParser.Top_clauseContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.top_percent"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTop_percent([NotNull] SqlParser.Top_percentContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.top_percent"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTop_percent([NotNull] SqlParser.Top_percentContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.top_count"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTop_count([NotNull] SqlParser.Top_countContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.top_count"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTop_count([NotNull] SqlParser.Top_countContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.order_by_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOrder_by_clause([NotNull] SqlParser.Order_by_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.order_by_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOrder_by_clause([NotNull] SqlParser.Order_by_clauseContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.order_by_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOrder_by_expression([NotNull] SqlParser.Order_by_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.order_by_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOrder_by_expression([NotNull] SqlParser.Order_by_expressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.group_by_item"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterGroup_by_item([NotNull] SqlParser.Group_by_itemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.group_by_item"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitGroup_by_item([NotNull] SqlParser.Group_by_itemContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.select_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSelect_list([NotNull] SqlParser.Select_listContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.select_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSelect_list([NotNull] SqlParser.Select_listContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.expression_elem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExpression_elem([NotNull] SqlParser.Expression_elemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.expression_elem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExpression_elem([NotNull] SqlParser.Expression_elemContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.select_list_elem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSelect_list_elem([NotNull] SqlParser.Select_list_elemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.select_list_elem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSelect_list_elem([NotNull] SqlParser.Select_list_elemContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_sources"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_sources([NotNull] SqlParser.Table_sourcesContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_sources"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_sources([NotNull] SqlParser.Table_sourcesContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_source"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_source([NotNull] SqlParser.Table_sourceContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_source"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_source([NotNull] SqlParser.Table_sourceContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_source_item_joined"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_source_item_joined([NotNull] SqlParser.Table_source_item_joinedContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_source_item_joined"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_source_item_joined([NotNull] SqlParser.Table_source_item_joinedContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_source_item"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_source_item([NotNull] SqlParser.Table_source_itemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_source_item"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_source_item([NotNull] SqlParser.Table_source_itemContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.join_part"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterJoin_part([NotNull] SqlParser.Join_partContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.join_part"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitJoin_part([NotNull] SqlParser.Join_partContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.switch_section"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSwitch_section([NotNull] SqlParser.Switch_sectionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.switch_section"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSwitch_section([NotNull] SqlParser.Switch_sectionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.switch_search_condition_section"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSwitch_search_condition_section([NotNull] SqlParser.Switch_search_condition_sectionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.switch_search_condition_section"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSwitch_search_condition_section([NotNull] SqlParser.Switch_search_condition_sectionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.as_column_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAs_column_alias([NotNull] SqlParser.As_column_aliasContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.as_column_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAs_column_alias([NotNull] SqlParser.As_column_aliasContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.as_table_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAs_table_alias([NotNull] SqlParser.As_table_aliasContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.as_table_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAs_table_alias([NotNull] SqlParser.As_table_aliasContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_alias([NotNull] SqlParser.Table_aliasContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_alias([NotNull] SqlParser.Table_aliasContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.column_alias_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn_alias_list([NotNull] SqlParser.Column_alias_listContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.column_alias_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn_alias_list([NotNull] SqlParser.Column_alias_listContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.column_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn_alias([NotNull] SqlParser.Column_aliasContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.column_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn_alias([NotNull] SqlParser.Column_aliasContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_value_constructor"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_value_constructor([NotNull] SqlParser.Table_value_constructorContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_value_constructor"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_value_constructor([NotNull] SqlParser.Table_value_constructorContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.expression_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExpression_list([NotNull] SqlParser.Expression_listContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.expression_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExpression_list([NotNull] SqlParser.Expression_listContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.aggregate_windowed_function"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAggregate_windowed_function([NotNull] SqlParser.Aggregate_windowed_functionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.aggregate_windowed_function"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAggregate_windowed_function([NotNull] SqlParser.Aggregate_windowed_functionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.all_distinct_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAll_distinct_expression([NotNull] SqlParser.All_distinct_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.all_distinct_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAll_distinct_expression([NotNull] SqlParser.All_distinct_expressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.table_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_name([NotNull] SqlParser.Table_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.table_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_name([NotNull] SqlParser.Table_nameContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.column"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn([NotNull] SqlParser.ColumnContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.column"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn([NotNull] SqlParser.ColumnContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.annotation_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAnnotation_expression([NotNull] SqlParser.Annotation_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.annotation_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAnnotation_expression([NotNull] SqlParser.Annotation_expressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.annotation_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAnnotation_list([NotNull] SqlParser.Annotation_listContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.annotation_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAnnotation_list([NotNull] SqlParser.Annotation_listContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.annotation_pair"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAnnotation_pair([NotNull] SqlParser.Annotation_pairContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.annotation_pair"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAnnotation_pair([NotNull] SqlParser.Annotation_pairContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.sys_column"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSys_column([NotNull] SqlParser.Sys_columnContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.sys_column"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSys_column([NotNull] SqlParser.Sys_columnContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.null_notnull"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterNull_notnull([NotNull] SqlParser.Null_notnullContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.null_notnull"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitNull_notnull([NotNull] SqlParser.Null_notnullContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.scalar_function_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterScalar_function_name([NotNull] SqlParser.Scalar_function_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.scalar_function_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitScalar_function_name([NotNull] SqlParser.Scalar_function_nameContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.conversion_function"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterConversion_function([NotNull] SqlParser.Conversion_functionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.conversion_function"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitConversion_function([NotNull] SqlParser.Conversion_functionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.data_type"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterData_type([NotNull] SqlParser.Data_typeContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.data_type"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitData_type([NotNull] SqlParser.Data_typeContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.constant"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterConstant([NotNull] SqlParser.ConstantContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.constant"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitConstant([NotNull] SqlParser.ConstantContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.sign"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSign([NotNull] SqlParser.SignContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.sign"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSign([NotNull] SqlParser.SignContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.id"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterId([NotNull] SqlParser.IdContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.id"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitId([NotNull] SqlParser.IdContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.simple_id"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSimple_id([NotNull] SqlParser.Simple_idContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.simple_id"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSimple_id([NotNull] SqlParser.Simple_idContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.comparison_operator"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterComparison_operator([NotNull] SqlParser.Comparison_operatorContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.comparison_operator"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitComparison_operator([NotNull] SqlParser.Comparison_operatorContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlParser.assignment_operator"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAssignment_operator([NotNull] SqlParser.Assignment_operatorContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlParser.assignment_operator"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAssignment_operator([NotNull] SqlParser.Assignment_operatorContext context) { }

	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void EnterEveryRule([NotNull] ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void ExitEveryRule([NotNull] ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void VisitTerminal([NotNull] ITerminalNode node) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void VisitErrorNode([NotNull] IErrorNode node) { }
}
} // namespace Zennemex.Renvevio.Sql.Parser
