namespace Zennemex.Renvevio.Sql.Parser {
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using IToken = Antlr4.Runtime.IToken;

/// <summary>
/// This class provides an empty implementation of <see cref="ISqlParserVisitor{Result}"/>,
/// which can be extended to create a visitor which only needs to handle a subset
/// of the available methods.
/// </summary>
/// <typeparam name="Result">The return type of the visit operation. Use <see cref="object"/> for
/// methods with no return value.</typeparam>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public class SqlParserBaseVisitor<Result> : AbstractParseTreeVisitor<Result>, ISqlParserVisitor<Result> {
	/// <summary>
	/// Visit a parse tree produced by the <c>constInteger</c>
	/// labeled alternative in <see cref="SqlParser.full_constant"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitConstInteger([NotNull] SqlParser.ConstIntegerContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>constDeciaml</c>
	/// labeled alternative in <see cref="SqlParser.full_constant"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitConstDeciaml([NotNull] SqlParser.ConstDeciamlContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>constString</c>
	/// labeled alternative in <see cref="SqlParser.full_constant"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitConstString([NotNull] SqlParser.ConstStringContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>scalarFunction</c>
	/// labeled alternative in <see cref="SqlParser.function_invocation"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitScalarFunction([NotNull] SqlParser.ScalarFunctionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>aggregateFunction</c>
	/// labeled alternative in <see cref="SqlParser.function_invocation"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAggregateFunction([NotNull] SqlParser.AggregateFunctionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>specificFunction</c>
	/// labeled alternative in <see cref="SqlParser.function_invocation"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSpecificFunction([NotNull] SqlParser.SpecificFunctionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>conversionFunction</c>
	/// labeled alternative in <see cref="SqlParser.function_invocation"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitConversionFunction([NotNull] SqlParser.ConversionFunctionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>englishAggregate</c>
	/// labeled alternative in <see cref="SqlParser.aggregate_windowed_function"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEnglishAggregate([NotNull] SqlParser.EnglishAggregateContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>distinctCount</c>
	/// labeled alternative in <see cref="SqlParser.aggregate_windowed_function"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDistinctCount([NotNull] SqlParser.DistinctCountContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>chineseAggregate</c>
	/// labeled alternative in <see cref="SqlParser.aggregate_windowed_function"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitChineseAggregate([NotNull] SqlParser.ChineseAggregateContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>simpleCount</c>
	/// labeled alternative in <see cref="SqlParser.aggregate_windowed_function"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSimpleCount([NotNull] SqlParser.SimpleCountContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>betweenCompare</c>
	/// labeled alternative in <see cref="SqlParser.predicate_expressions"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBetweenCompare([NotNull] SqlParser.BetweenCompareContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>binaryPredicate</c>
	/// labeled alternative in <see cref="SqlParser.predicate_expressions"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBinaryPredicate([NotNull] SqlParser.BinaryPredicateContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>likePredicate</c>
	/// labeled alternative in <see cref="SqlParser.predicate_expressions"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitLikePredicate([NotNull] SqlParser.LikePredicateContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>searchPredicate</c>
	/// labeled alternative in <see cref="SqlParser.predicate_expressions"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSearchPredicate([NotNull] SqlParser.SearchPredicateContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>inPredicate</c>
	/// labeled alternative in <see cref="SqlParser.predicate_expressions"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitInPredicate([NotNull] SqlParser.InPredicateContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>nullPredicate</c>
	/// labeled alternative in <see cref="SqlParser.predicate_expressions"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitNullPredicate([NotNull] SqlParser.NullPredicateContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>subqueryPredicate</c>
	/// labeled alternative in <see cref="SqlParser.predicate_expressions"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSubqueryPredicate([NotNull] SqlParser.SubqueryPredicateContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>notInPredicate</c>
	/// labeled alternative in <see cref="SqlParser.predicate_expressions"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitNotInPredicate([NotNull] SqlParser.NotInPredicateContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>directTable</c>
	/// labeled alternative in <see cref="SqlParser.table_source_item"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDirectTable([NotNull] SqlParser.DirectTableContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>derivedTable</c>
	/// labeled alternative in <see cref="SqlParser.table_source_item"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDerivedTable([NotNull] SqlParser.DerivedTableContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>simpleCaseExpression</c>
	/// labeled alternative in <see cref="SqlParser.case_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSimpleCaseExpression([NotNull] SqlParser.SimpleCaseExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>searchCaseEXpression</c>
	/// labeled alternative in <see cref="SqlParser.case_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSearchCaseEXpression([NotNull] SqlParser.SearchCaseEXpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>castFunction</c>
	/// labeled alternative in <see cref="SqlParser.conversion_function"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCastFunction([NotNull] SqlParser.CastFunctionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>premitiveExpression</c>
	/// labeled alternative in <see cref="SqlParser.primitive_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPremitiveExpression([NotNull] SqlParser.PremitiveExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>bracketExpression</c>
	/// labeled alternative in <see cref="SqlParser.bracket_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBracketExpression([NotNull] SqlParser.BracketExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>sysColumnExpression</c>
	/// labeled alternative in <see cref="SqlParser.expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSysColumnExpression([NotNull] SqlParser.SysColumnExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>binaryExpression</c>
	/// labeled alternative in <see cref="SqlParser.expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBinaryExpression([NotNull] SqlParser.BinaryExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>assignmentExpression</c>
	/// labeled alternative in <see cref="SqlParser.expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAssignmentExpression([NotNull] SqlParser.AssignmentExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>columnExpression</c>
	/// labeled alternative in <see cref="SqlParser.expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumnExpression([NotNull] SqlParser.ColumnExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>unaryExpression</c>
	/// labeled alternative in <see cref="SqlParser.expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUnaryExpression([NotNull] SqlParser.UnaryExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>compareExpression</c>
	/// labeled alternative in <see cref="SqlParser.expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCompareExpression([NotNull] SqlParser.CompareExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>functionCallExpression</c>
	/// labeled alternative in <see cref="SqlParser.expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFunctionCallExpression([NotNull] SqlParser.FunctionCallExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>caseExpression</c>
	/// labeled alternative in <see cref="SqlParser.expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCaseExpression([NotNull] SqlParser.CaseExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>annotatePair</c>
	/// labeled alternative in <see cref="SqlParser.annotation_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAnnotatePair([NotNull] SqlParser.AnnotatePairContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>annotateIgnore</c>
	/// labeled alternative in <see cref="SqlParser.annotation_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAnnotateIgnore([NotNull] SqlParser.AnnotateIgnoreContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>selectScalarExpression</c>
	/// labeled alternative in <see cref="SqlParser.select_list_elem"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSelectScalarExpression([NotNull] SqlParser.SelectScalarExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by the <c>selectSetExpression</c>
	/// labeled alternative in <see cref="SqlParser.select_list_elem"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSelectSetExpression([NotNull] SqlParser.SelectSetExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.statement"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitStatement([NotNull] SqlParser.StatementContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.select_statement"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSelect_statement([NotNull] SqlParser.Select_statementContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.derived_table"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDerived_table([NotNull] SqlParser.Derived_tableContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.function_call"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFunction_call([NotNull] SqlParser.Function_callContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExpression([NotNull] SqlParser.ExpressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.primitive_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPrimitive_expression([NotNull] SqlParser.Primitive_expressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.case_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCase_expression([NotNull] SqlParser.Case_expressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.unary_operator_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUnary_operator_expression([NotNull] SqlParser.Unary_operator_expressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.bracket_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBracket_expression([NotNull] SqlParser.Bracket_expressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.subquery"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSubquery([NotNull] SqlParser.SubqueryContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.search_condition"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSearch_condition([NotNull] SqlParser.Search_conditionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.search_condition_half"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSearch_condition_half([NotNull] SqlParser.Search_condition_halfContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.search_condition_and"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSearch_condition_and([NotNull] SqlParser.Search_condition_andContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.search_condition_and_half"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSearch_condition_and_half([NotNull] SqlParser.Search_condition_and_halfContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.search_condition_not"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSearch_condition_not([NotNull] SqlParser.Search_condition_notContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.predicate"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPredicate([NotNull] SqlParser.PredicateContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.query_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitQuery_expression([NotNull] SqlParser.Query_expressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.sql_union"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSql_union([NotNull] SqlParser.Sql_unionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.query_specification"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitQuery_specification([NotNull] SqlParser.Query_specificationContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.top_clause"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTop_clause([NotNull] SqlParser.Top_clauseContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.top_percent"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTop_percent([NotNull] SqlParser.Top_percentContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.top_count"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTop_count([NotNull] SqlParser.Top_countContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.order_by_clause"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOrder_by_clause([NotNull] SqlParser.Order_by_clauseContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.order_by_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOrder_by_expression([NotNull] SqlParser.Order_by_expressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.group_by_item"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitGroup_by_item([NotNull] SqlParser.Group_by_itemContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.select_list"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSelect_list([NotNull] SqlParser.Select_listContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.expression_elem"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExpression_elem([NotNull] SqlParser.Expression_elemContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.select_list_elem"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSelect_list_elem([NotNull] SqlParser.Select_list_elemContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.table_sources"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_sources([NotNull] SqlParser.Table_sourcesContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.table_source"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_source([NotNull] SqlParser.Table_sourceContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.table_source_item_joined"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_source_item_joined([NotNull] SqlParser.Table_source_item_joinedContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.table_source_item"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_source_item([NotNull] SqlParser.Table_source_itemContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.join_part"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitJoin_part([NotNull] SqlParser.Join_partContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.switch_section"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSwitch_section([NotNull] SqlParser.Switch_sectionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.switch_search_condition_section"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSwitch_search_condition_section([NotNull] SqlParser.Switch_search_condition_sectionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.as_column_alias"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAs_column_alias([NotNull] SqlParser.As_column_aliasContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.as_table_alias"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAs_table_alias([NotNull] SqlParser.As_table_aliasContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.table_alias"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_alias([NotNull] SqlParser.Table_aliasContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.column_alias_list"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_alias_list([NotNull] SqlParser.Column_alias_listContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.column_alias"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_alias([NotNull] SqlParser.Column_aliasContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.table_value_constructor"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_value_constructor([NotNull] SqlParser.Table_value_constructorContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.expression_list"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExpression_list([NotNull] SqlParser.Expression_listContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.aggregate_windowed_function"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAggregate_windowed_function([NotNull] SqlParser.Aggregate_windowed_functionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.all_distinct_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAll_distinct_expression([NotNull] SqlParser.All_distinct_expressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.table_name"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_name([NotNull] SqlParser.Table_nameContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.column"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn([NotNull] SqlParser.ColumnContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.annotation_expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAnnotation_expression([NotNull] SqlParser.Annotation_expressionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.annotation_list"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAnnotation_list([NotNull] SqlParser.Annotation_listContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.annotation_pair"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAnnotation_pair([NotNull] SqlParser.Annotation_pairContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.sys_column"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSys_column([NotNull] SqlParser.Sys_columnContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.null_notnull"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitNull_notnull([NotNull] SqlParser.Null_notnullContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.scalar_function_name"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitScalar_function_name([NotNull] SqlParser.Scalar_function_nameContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.conversion_function"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitConversion_function([NotNull] SqlParser.Conversion_functionContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.data_type"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitData_type([NotNull] SqlParser.Data_typeContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.constant"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitConstant([NotNull] SqlParser.ConstantContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.sign"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSign([NotNull] SqlParser.SignContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.id"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitId([NotNull] SqlParser.IdContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.simple_id"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSimple_id([NotNull] SqlParser.Simple_idContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.comparison_operator"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitComparison_operator([NotNull] SqlParser.Comparison_operatorContext context) { return VisitChildren(context);}
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlParser.assignment_operator"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(IRuleNode)"/> on <paramref name="context"/>.
	/// </para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAssignment_operator([NotNull] SqlParser.Assignment_operatorContext context) { return VisitChildren(context);}
}
} // namespace Zennemex.Renvevio.Sql.Parser
