/*
 * Converts an ANTLR parse tree produced by SqlParser into a tree of SqlFragment AST nodes by
 * overriding the generated base visitor. Dispatcher methods switch on the concrete labelled
 * context type and forward to a matching builder. An expression therefore flows from
 * VisitExpression into a specific visitor, which calls VisitExpression again for its operands,
 * then type-tests each returned fragment and attaches it. List rules return no collections: a
 * caller pushes a callback on the shared _actions stack, visits the list, and pops the callback,
 * while the list visitor hands each element to the callback on top. Left-associative chains such
 * as OR, AND, joins and unions are built by folding each new binary node onto the previous result.
 */
using Antlr4.Runtime.Tree;
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime;
using Zennemex.Renvevio.Sql.Ast;

namespace Zennemex.Renvevio.Sql.Parser
{
    /// <summary>
    /// The generic argument makes every visit return a SqlFragment. Builders return concrete
    /// subclasses, and callers narrow them with is-patterns, so an unexpected subclass is either
    /// silently skipped or rejected through ThrowInvalidCast, depending on the caller.
    /// </summary>
    public class SqlParserTreeVisitor : SqlParserBaseVisitor<SqlFragment>
    {
        /// <summary>
        /// Stack of element sinks for list rules. VisitSelect_list, VisitExpression_list and
        /// VisitAll_distinct_expression pass each element fragment to the top entry. Callers push a
        /// closure over the fragment they are building before the visit and pop it afterwards, so
        /// nested calls such as f(g(x)) each fill their own Parameters. When the stack is empty,
        /// those list visitors visit nothing at all.
        /// </summary>
        private readonly Stack<Action<SqlFragment>> _actions = new Stack<Action<SqlFragment>>();

        /// <summary>
        /// Delegates to the base, which calls tree.Accept(this) and so dispatches to the Visit
        /// method for the node's concrete context type.
        /// </summary>
        [return: NotNull]
        public override SqlFragment Visit([NotNull] IParseTree tree)
        {
            return base.Visit(tree);
        }

        /// <summary>
        /// Unwraps the labelled alternative and goes straight to the aggregate dispatcher instead
        /// of letting the base visit every child.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAggregateFunction([NotNull] SqlParser.AggregateFunctionContext context)
        {
            return this.VisitAggregate_windowed_function(context.aggregate_windowed_function());
        }

        /// <summary>
        /// Picks the builder by the runtime alternative type. An alternative not listed falls back
        /// to the base child traversal, whose result is the last child's fragment.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAggregate_windowed_function([NotNull] SqlParser.Aggregate_windowed_functionContext context)
        {
            switch (context)
            {
                case SqlParser.EnglishAggregateContext englishAggregate:
                    return this.VisitEnglishAggregate(englishAggregate);

                case SqlParser.ChineseAggregateContext chineseAggregate:
                    return this.VisitChineseAggregate(chineseAggregate);

                case SqlParser.SimpleCountContext simpleCount:
                    return this.VisitSimpleCount(simpleCount);

                case SqlParser.DistinctCountContext distinctCount:
                    return this.VisitDistinctCount(distinctCount);

                default:
                    return base.VisitAggregate_windowed_function(context);
            }
        }

        /// <summary>
        /// Element step of the callback protocol for an aggregate's argument. It visits the single
        /// expression, passes the fragment to the callback on top of _actions, and returns
        /// DefaultResult. The argument therefore reaches the aggregate only through that callback.
        /// With an empty stack the expression is not visited.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAll_distinct_expression([NotNull] SqlParser.All_distinct_expressionContext context)
        {
            if (this._actions.Any())
            {
                // The expression is visited before Peek is called. Any callback that a nested
                // function call pushed has already been popped by then, so Peek returns the
                // aggregate's own callback.
                var value = this.VisitExpression(context.expression());
                _actions.Peek()?.Invoke(value);
            }

            return this.DefaultResult;
        }

        /// <summary>
        /// Ignored annotations contribute nothing to the AST. DefaultResult, which is null for this
        /// reference type, is returned.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAnnotateIgnore([NotNull] SqlParser.AnnotateIgnoreContext context)
        {
            return this.DefaultResult;
        }

        /// <summary>
        /// Reads the note id and quoted value tokens but discards them, so an annotation pair
        /// produces no fragment and leaves no trace in the resulting tree.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAnnotatePair([NotNull] SqlParser.AnnotatePairContext context)
        {
            context.NOTE_ID();
            context.DOUBLE_QUOTE_ID();

            return this.DefaultResult;
        }

        /// <summary>
        /// Visits the annotation list when present and otherwise defers to the base traversal.
        /// Either way VisitColumn, the caller, ignores the result.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAnnotation_expression([NotNull] SqlParser.Annotation_expressionContext context)
        {
            var annotation = context.annotation_list();
            if (annotation == null)
                return base.VisitAnnotation_expression(context);

            return this.VisitAnnotation_list(annotation);
        }

        /// <summary>
        /// Visits each pair in source order only for its effects; the list itself always yields
        /// DefaultResult.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAnnotation_list([NotNull] SqlParser.Annotation_listContext context)
        {
            for (int i = 0, size = context.annotation_pair().Length; i < size; i++)
                VisitAnnotation_pair(context.annotation_pair(i));

            return this.DefaultResult;
        }

        /// <summary>
        /// Routes by alternative type to the two pair visitors, both of which return DefaultResult.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAnnotation_pair([NotNull] SqlParser.Annotation_pairContext context)
        {
            switch (context)
            {
                case SqlParser.AnnotatePairContext annotatePair:
                    return this.VisitAnnotatePair(annotatePair);

                case SqlParser.AnnotateIgnoreContext annotateIgnore:
                    return this.VisitAnnotateIgnore(annotateIgnore);

                default:
                    return base.VisitAnnotation_pair(context);
            }
        }

        [return: NotNull]
        public override SqlFragment VisitAssignmentExpression([NotNull] SqlParser.AssignmentExpressionContext context)
        {
            // The operator is visited first because that call allocates the AssignmentSetClause
            // the operands are attached to.
            var statement = this.VisitAssignment_operator(context.assignment_operator()) as AssignmentSetClause;

            var left = this.VisitExpression(context.expression(0));
            if (left is VariableReference variable)
            {
                statement.Variable = variable;
            }
            else if (left is ColumnReferenceExpression column)
            {
                statement.Column = column;
            }

            var right = this.VisitExpression(context.expression(1)) as ScalarExpression;
            if (right != null)
                statement.NewValue = right;

            return statement;
        }

        /// <summary>
        /// Maps the operator's prefix token to an AssignmentKind. The tests run in the order + - *
        /// / % &amp; ^ |, and the first token present decides the kind. An operator with none of
        /// these tokens throws.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAssignment_operator([NotNull] SqlParser.Assignment_operatorContext context)
        {
            var fragment = new AssignmentSetClause();

            if (context.PLUS() != null)
            {
                fragment.AssignmentKind = AssignmentKind.AddEquals;
            }
            else if (context.MINUS() != null)
            {
                fragment.AssignmentKind = AssignmentKind.SubtractEquals;
            }
            else if (context.STAR() != null)
            {
                fragment.AssignmentKind = AssignmentKind.MultiplyEquals;
            }
            else if (context.DIVIDE() != null)
            {
                fragment.AssignmentKind = AssignmentKind.DivideEquals;
            }
            else if (context.MODULE() != null)
            {
                fragment.AssignmentKind = AssignmentKind.ModEquals;
            }
            else if (context.BIT_AND() != null)
            {
                fragment.AssignmentKind = AssignmentKind.BitwiseAndEquals;
            }
            else if (context.BIT_XOR() != null)
            {
                fragment.AssignmentKind = AssignmentKind.BitwiseXorEquals;
            }
            else if (context.BIT_OR() != null)
            {
                fragment.AssignmentKind = AssignmentKind.BitwiseOrEquals;
            }
            else
            {
                throw new ArgumentNullException("AssignmentKind");
            }

            return fragment;
        }

        /// <summary>
        /// Returns the IdentifierOrValueExpression from VisitColumn_alias unchanged, so the caller
        /// sees the same fragment as for a bare alias.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAs_column_alias([NotNull] SqlParser.As_column_aliasContext context)
        {
            return this.VisitColumn_alias(context.column_alias());
        }

        /// <summary>
        /// Builds no fragment of its own; the result is whatever the base child traversal returns.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitAs_table_alias([NotNull] SqlParser.As_table_aliasContext context)
        {
            return base.VisitAs_table_alias(context);
        }

        /// <summary>
        /// Builds a BETWEEN test as a BooleanTernaryExpression. Each token id field gets one
        /// literal when its K_CN_ keyword is present and another otherwise. NotId is 0 when neither
        /// NOT token appears. Operands that are not ScalarExpression are left null rather than
        /// rejected, unlike in VisitBinaryExpression.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitBetweenCompare([NotNull] SqlParser.BetweenCompareContext context)
        {
            var fragment = new BooleanTernaryExpression()
            {
                NotId = context.K_CN_NOT() != null ? 5008 : context.K_NOT() != null ? 99 : 0,
                BetweenId = context.K_CN_BETWEEN() != null ? 5004 : 14,
                AndId = context.K_CN_AND() != null ? 5002 : 7,
            };

            // The three expressions are read by index in source order, as the tested value
            // followed by the two bounds.
            var first = this.VisitExpression(context.expression(0));
            if (first is ScalarExpression firstexp)
            {
                fragment.FirstExpression = firstexp;
            }

            var second = this.VisitExpression(context.expression(1));
            if (second is ScalarExpression secondexp)
            {
                fragment.SecondExpression = secondexp;
            }

            var third = this.VisitExpression(context.expression(2));
            if (third is ScalarExpression thirdexp)
            {
                fragment.ThirdExpression = thirdexp;
            }

            return fragment;
        }

        /// <summary>
        /// Builds an arithmetic or bitwise BinaryExpression for one parse node. Nesting such as a +
        /// b * c comes from the parse tree itself: each operand visit builds its own subtree. Both
        /// operands must be ScalarExpression, or InvalidCastException is thrown.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitBinaryExpression([NotNull] SqlParser.BinaryExpressionContext context)
        {
            var fragment = new BinaryExpression();

            var op = context.op;
            // The case labels are raw token type numbers compared with op.Type. A type not listed
            // throws, and the message reports op.GetType(), which is the token object's CLR type,
            // along with its text.
            switch (op.Type)
            {
                case 123: fragment.BinaryExpressionType = BinaryExpressionType.Multiply; break;
                case 124: fragment.BinaryExpressionType = BinaryExpressionType.Divide; break;
                case 125: fragment.BinaryExpressionType = BinaryExpressionType.Modulo; break;
                case 126: fragment.BinaryExpressionType = BinaryExpressionType.Add; break;
                case 127: fragment.BinaryExpressionType = BinaryExpressionType.Subtract; break;
                case 130: fragment.BinaryExpressionType = BinaryExpressionType.BitwiseAnd; break;
                case 131: fragment.BinaryExpressionType = BinaryExpressionType.BitwiseXor; break;
                case 129: fragment.BinaryExpressionType = BinaryExpressionType.BitwiseOr; break;
                default: throw new Exception($"unsupported binary operator(*,/,%,+,-,&,^,|) type={op.GetType()},text={op.Text}");
            }

            // Operands are visited only after the operator is classified, so an unsupported
            // operator throws before any child is visited.
            var first = this.VisitExpression(context.expression(0));
            if (first is ScalarExpression firstexp)
            {
                fragment.FirstExpression = firstexp;
            }
            else
            {
                ThrowInvalidCast(first, typeof(ScalarExpression));
            }

            var second = this.VisitExpression(context.expression(1));
            if (second is ScalarExpression secondexp)
            {
                fragment.SecondExpression = secondexp;
            }
            else
            {
                ThrowInvalidCast(second, typeof(ScalarExpression));
            }
            return fragment;
        }

        /// <summary>
        /// Same construction as VisitCompareExpression. The operator visitor allocates the
        /// BooleanComparisonExpression and sets ComparisonType, then both operands are attached and
        /// must be scalar or the method throws.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitBinaryPredicate([NotNull] SqlParser.BinaryPredicateContext context)
        {
            // The as-cast relies on VisitComparison_operator, which either returns a
            // BooleanComparisonExpression or throws.
            var fragment = this.VisitComparison_operator(context.comparison_operator()) as BooleanComparisonExpression;

            var first = this.VisitExpression(context.expression(0));
            if (first is ScalarExpression firstexp)
            {
                fragment.FirstExpression = firstexp;
            }
            else
            {
                ThrowInvalidCast(first, typeof(ScalarExpression));
            }

            var second = this.VisitExpression(context.expression(1));
            if (second is ScalarExpression secondexp)
            {
                fragment.SecondExpression = secondexp;
            }
            else
            {
                ThrowInvalidCast(second, typeof(ScalarExpression));
            }
            return fragment;
        }

        /// <summary>
        /// Unwraps the labelled alternative to the bracket rule.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitBracketExpression([NotNull] SqlParser.BracketExpressionContext context)
        {
            return this.VisitBracket_expression(context.bracket_expression());
        }

        /// <summary>
        /// Wraps a parenthesised scalar expression in ParenthesisExpression, or a parenthesised
        /// subquery in QueryParenthesisExpression, which keeps the grouping visible in the AST. The
        /// expression child is checked first. A fragment of the wrong type throws. With neither
        /// child present, DefaultResult is returned.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitBracket_expression([NotNull] SqlParser.Bracket_expressionContext context)
        {
            var content = context.expression();
            var query = context.subquery();

            if (content != null)
            {
                var fragment = this.VisitExpression(content);
                if (fragment is ScalarExpression scalar)
                {
                    return new ParenthesisExpression()
                    {
                        Expression = scalar
                    };
                }

                ThrowInvalidCast(fragment, typeof(ScalarExpression));
            }
            else if (query != null)
            {
                // The subquery visitor's result must be a QueryExpression for the wrapper to be
                // built; any other result goes to ThrowInvalidCast.
                var fragment = this.VisitSubquery(query);
                if (fragment is QueryExpression qexp)
                {
                    return new QueryParenthesisExpression()
                    {
                        QueryExpression = qexp
                    };
                }

                ThrowInvalidCast(fragment, typeof(QueryExpression));
            }

            return this.DefaultResult;
        }

        /// <summary>
        /// Unwraps the labelled alternative to the CASE rule.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitCaseExpression([NotNull] SqlParser.CaseExpressionContext context)
        {
            return this.VisitCase_expression(context.case_expression());
        }

        /// <summary>
        /// Chooses between the simple form, which has an input expression, and the searched form,
        /// which has conditions, by context type.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitCase_expression([NotNull] SqlParser.Case_expressionContext context)
        {
            switch (context)
            {
                case SqlParser.SimpleCaseExpressionContext caseContext:
                    return this.VisitSimpleCaseExpression(caseContext);

                case SqlParser.SearchCaseEXpressionContext ifContext:
                    return this.VisitSearchCaseEXpression(ifContext);

                default:
                    return base.VisitCase_expression(context);
            }
        }

        /// <summary>
        /// Builds a CastCall. TokenId is 5020 when the token type of fun is 93, and 0 otherwise.
        /// The operand and target type are attached only when they come back as ScalarExpression
        /// and DataTypeReference; otherwise those fields stay unset.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitCastFunction([NotNull] SqlParser.CastFunctionContext context)
        {
            var fragment = new CastCall()
            {
                TokenId = context.fun.Type == 93 ? 5020 : 0,
            };

            if (this.VisitExpression(context.expression()) is ScalarExpression expression)
                fragment.Parameter = expression;

            if (this.VisitData_type(context.data_type()) is DataTypeReference dataType)
                fragment.DataType = dataType;

            return fragment;
        }

        /// <summary>
        /// A null node yields DefaultResult instead of reaching the base traversal. Otherwise the
        /// base visits each child and combines the results through AggregateResult.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitChildren([NotNull] IRuleNode node)
        {
            if (node == null)
                return this.DefaultResult;

            return base.VisitChildren(node);
        }

        /// <summary>
        /// Builds a FunctionCall for the ChineseAggregate alternative. FunctionId is the raw token
        /// type of fun and the name is its unquoted text. The ALL or DISTINCT keyword sets
        /// UniqueRowFilter, which defaults to NotSpecified. The argument is collected through the
        /// _actions protocol.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitChineseAggregate([NotNull] SqlParser.ChineseAggregateContext context)
        {
            var fragment = new FunctionCall
            {
                FunctionId = context.fun.Type,
                FunctionName = new Identifier
                {
                    Value = context.fun.Text,
                    QuoteType = QuoteType.NotQuoted,
                }
            };

            // all_distinct_expression is read twice: here for its ALL or DISTINCT keyword, and
            // below for the argument expression it contains.
            var unique = context.all_distinct_expression();
            if (unique.K_ALL() != null)
            {
                fragment.UniqueRowFilter = UniqueRowFilter.All;
            }
            else if (unique.K_DISTINCT() != null)
            {
                fragment.UniqueRowFilter = UniqueRowFilter.Distinct;
            }
            else
            {
                fragment.UniqueRowFilter = UniqueRowFilter.NotSpecified;
            }

            // The closure captures this fragment, so the argument lands in this call even when the
            // argument itself contains nested calls that push their own closures. Non-scalar
            // results are dropped.
            var action = new Action<SqlFragment>(f =>
            {
                if (f is ScalarExpression expression)
                {
                    fragment.Parameters.Add(expression);
                }
            });

            // Push and Pop bracket exactly one visit, so the stack depth after this method equals
            // the depth before it.
            _actions.Push(action);
            this.VisitAll_distinct_expression(unique);
            _actions.Pop();

            return fragment;
        }

        /// <summary>
        /// Builds a two-part column reference. This is true when the table_name holds either this
        /// keyword. The table identifier comes from table_name's bracketed id token and the column
        /// from this rule's own, each passed to SetIdentifier as raw token text.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitColumn([NotNull] SqlParser.ColumnContext context)
        {
            var table = context.table_name();

            var fragment = new ColumnReferenceExpression()
            {
                This = table.K_CN_THIS() != null || table.K_THIS() != null,
            };

            // The annotation is visited only for its effects. Its result is discarded and nothing
            // from it reaches the column fragment.
            SqlParser.Annotation_expressionContext annotate = context.annotation_expression();
            if (annotate != null)
                this.VisitAnnotation_expression(annotate);
            
            Identifier identifier1 = new Identifier(), identifier2 = new Identifier();
            identifier1.SetIdentifier(table.SQUARE_BRACKET_ID().GetText());
            identifier2.SetIdentifier(context.SQUARE_BRACKET_ID().GetText());

            // Order matters: index 0 holds the table identifier and index 1 the column identifier.
            MultiPartIdentifier multi = new MultiPartIdentifier();
            multi.Identifiers.Add(identifier1);
            multi.Identifiers.Add(identifier2);

            fragment.MultiPartIdentifier = multi;
            return fragment;
        }

        /// <summary>
        /// Unwraps the labelled alternative to the column rule.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitColumnExpression([NotNull] SqlParser.ColumnExpressionContext context)
        {
            return this.VisitColumn(context.column());
        }

        /// <summary>
        /// An alias is either an id, stored in Identifier, or a STRING token, stored in
        /// ValueExpression. For a string, a leading N sets IsNational and is stripped: token text
        /// N'x' gives IsNational true and Value 'x'. If the id visitor returns anything other than
        /// an Identifier, the fragment comes back empty.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitColumn_alias([NotNull] SqlParser.Column_aliasContext context)
        {
            var fragment = new IdentifierOrValueExpression();

            if (context.id() != null)
            {
                if (this.VisitId(context.id()) is Identifier column)
                {
                    fragment.Identifier = column;
                }
            }
            else
            {
                var stringValue = context.STRING().GetText();
                var fragment_string = new StringLiteral()
                {
                    IsNational = stringValue.StartsWith('N'),
                };

                fragment_string.Value = fragment_string.IsNational ? stringValue.Substring(1) : stringValue;

                fragment.ValueExpression = fragment_string;
            }

            return fragment;
        }

        /// <summary>
        /// Builds nothing itself and returns the base traversal's result.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitColumn_alias_list([NotNull] SqlParser.Column_alias_listContext context)
        {
            return base.VisitColumn_alias_list(context);
        }

        /// <summary>
        /// The expression-level comparison. It builds exactly the same BooleanComparisonExpression
        /// as VisitBinaryPredicate, with both operands required to be scalar.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitCompareExpression([NotNull] SqlParser.CompareExpressionContext context)
        {
            var fragment = this.VisitComparison_operator(context.comparison_operator()) as BooleanComparisonExpression;

            var first = this.VisitExpression(context.expression(0));
            if (first is ScalarExpression firstexp)
            {
                fragment.FirstExpression = firstexp;
            }
            else
            {
                ThrowInvalidCast(first, typeof(ScalarExpression));
            }

            var second = this.VisitExpression(context.expression(1));
            if (second is ScalarExpression secondexp)
            {
                fragment.SecondExpression = secondexp;
            }
            else
            {
                ThrowInvalidCast(second, typeof(ScalarExpression));
            }
            return fragment;
        }

        /// <summary>
        /// Derives the comparison from which of the =, &lt; and &gt; tokens are present, not from
        /// their order. The ! token is checked first. Without it, two-token forms are tested before
        /// single tokens, so &lt;= is not read as &lt;. For example, &lt; with = gives
        /// LessThanOrEqualTo, and &lt; with &gt; gives NotEqualToBrackets. No tokens at all throws.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitComparison_operator([NotNull] SqlParser.Comparison_operatorContext context)
        {
            var fragment = new BooleanComparisonExpression();

            var equal = context.EQUAL();
            var less = context.LESS();
            var greater = context.GREATER();

            if (context.EXCLAMATION() != null)
            {
                // With ! present, = is tested before < and >. Any ! combination other than !=, !<
                // or !> throws.
                if (equal != null)
                {
                    fragment.ComparisonType = BooleanComparisonType.NotEqualToExclamation;
                }
                else if (less != null)
                {
                    fragment.ComparisonType = BooleanComparisonType.NotLessThan;
                }
                else if (greater != null)
                {
                    fragment.ComparisonType = BooleanComparisonType.NotGreaterThan;
                }
                else
                {
                    throw new Exception("Invalid combination for '!' operator");
                }

                return fragment;
            }

            if (less != null && equal != null)
            {
                fragment.ComparisonType = BooleanComparisonType.LessThanOrEqualTo;
            }
            else if (greater != null && equal != null)
            {
                fragment.ComparisonType = BooleanComparisonType.GreaterThanOrEqualTo;
            }
            else if (less != null && greater != null)
            {
                fragment.ComparisonType = BooleanComparisonType.NotEqualToBrackets;
            }
            else if (equal != null)
            {
                fragment.ComparisonType = BooleanComparisonType.Equals;
            }
            else if (less != null)
            {
                fragment.ComparisonType = BooleanComparisonType.LessThan;
            }
            else if (greater != null)
            {
                fragment.ComparisonType = BooleanComparisonType.GreaterThan;
            }
            else
            {
                throw new Exception("Invalid combination for '=' '>' '<' operator");
            }

            return fragment;
        }

        /// <summary>
        /// Routes a constant to the decimal, integer or string builder by alternative type.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitConstant([NotNull] SqlParser.ConstantContext context)
        {
            switch (context)
            {
                case SqlParser.ConstDeciamlContext constDecimal:
                    return this.VisitConstDeciaml(constDecimal);

                case SqlParser.ConstIntegerContext constInteger:
                    return this.VisitConstInteger(constInteger);

                case SqlParser.ConstStringContext constString:
                    return this.VisitConstString(constString);

                default:
                    return base.VisitConstant(context);
            }
        }

        /// <summary>
        /// Builds a RealLiteral whose Value is the optional sign text followed by the number text.
        /// A null sign concatenates as nothing: sign - with 1.5 gives "-1.5", and no sign gives
        /// "1.5".
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitConstDeciaml([NotNull] SqlParser.ConstDeciamlContext context)
        {
            var fragment = new RealLiteral();

            // REAL is preferred, and FLOAT is used only when REAL is absent. The as operator binds
            // tighter than ??, so it applies only to FLOAT().
            var data = context.REAL() ?? context.FLOAT() as ITerminalNode;
            var sign = context.sign();
            fragment.Value = (sign != null ? sign.GetText() : null) + data.GetText();

            return fragment;
        }

        /// <summary>
        /// Same construction for IntegerLiteral from the DECIMAL token: the optional sign text plus
        /// the digits, so sign + with 42 gives "+42".
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitConstInteger([NotNull] SqlParser.ConstIntegerContext context)
        {
            var fragment = new IntegerLiteral();

            var data = context.DECIMAL();
            var sign = context.sign();
            fragment.Value = (sign != null ? sign.GetText() : null) + data.GetText();

            return fragment;
        }

        /// <summary>
        /// Value keeps the full STRING token text, and IsNational is set when that text starts with
        /// N. Unlike VisitColumn_alias, the leading N is not stripped from Value here.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitConstString([NotNull] SqlParser.ConstStringContext context)
        {
            var fragment = new StringLiteral()
            {
                Value = context.STRING().GetText()
            };

            fragment.IsNational = fragment.Value.StartsWith('N');

            return fragment;
        }

        /// <summary>
        /// Unwraps the labelled alternative to the conversion rule.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitConversionFunction([NotNull] SqlParser.ConversionFunctionContext context)
        {
            return this.VisitConversion_function(context.conversion_function());
        }

        /// <summary>
        /// Only the cast alternative gets a builder; any other conversion alternative falls back to
        /// the base traversal.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitConversion_function([NotNull] SqlParser.Conversion_functionContext context)
        {
            switch (context)
            {
                case SqlParser.CastFunctionContext castFunction:
                    return this.VisitCastFunction(castFunction);

                default:
                    return base.VisitConversion_function(context);
            }
        }

        /// <summary>
        /// Builds a SqlDataTypeReference. The type name becomes a one-part SchemaObjectName when
        /// the id visitor yields an Identifier. Parameters hold either the F_EN_MAX token text as a
        /// StringLiteral, or one IntegerLiteral per DECIMAL token in source order. A type written
        /// with 10 and 2 gets the parameters "10" and "2". With neither, Parameters stays empty.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitData_type([NotNull] SqlParser.Data_typeContext context)
        {
            SqlDataTypeReference fragment = new SqlDataTypeReference();
            if ((this.VisitId(context.id())) is Identifier id)
            {
                fragment.Name = new SchemaObjectName();
                fragment.Name.Identifiers.Add(id);
            }

            // When F_EN_MAX is present, any DECIMAL tokens are not read.
            if (context.F_EN_MAX() != null)
            {
                fragment.Parameters.Add(new StringLiteral() { Value = context.F_EN_MAX().GetText() });
            }
            else
            {
                for (int i = 0, size = context.DECIMAL().Length; i < size; ++i)
                {
                    fragment.Parameters.Add(new IntegerLiteral() { Value = context.DECIMAL(i).GetText() });
                }
            }

            return fragment;
        }

        /// <summary>
        /// Unwraps the labelled alternative to the derived table rule.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitDerivedTable([NotNull] SqlParser.DerivedTableContext context)
        {
            return this.VisitDerived_table(context.derived_table());
        }

        /// <summary>
        /// Builds no fragment of its own; the result is whatever the base child traversal returns.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitDerived_table([NotNull] SqlParser.Derived_tableContext context)
        {
            return base.VisitDerived_table(context);
        }

        /// <summary>
        /// A direct table source is simply the table_name reference.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitDirectTable([NotNull] SqlParser.DirectTableContext context)
        {
            return this.VisitTable_name(context.table_name());
        }

        /// <summary>
        /// Builds a FunctionCall with UniqueRowFilter fixed to Distinct. The single expression is
        /// added directly as the only parameter rather than through _actions. A non-scalar
        /// expression leaves Parameters empty.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitDistinctCount([NotNull] SqlParser.DistinctCountContext context)
        {
            var fragment = new FunctionCall
            {
                FunctionId = context.fun.Type,
                UniqueRowFilter = UniqueRowFilter.Distinct,
                FunctionName = new Identifier
                {
                    Value = context.fun.Text,
                    QuoteType = QuoteType.NotQuoted,
                }
            };

            if (this.VisitExpression(context.expression()) is ScalarExpression expression)
                fragment.Parameters.Add(expression);

            return fragment;
        }

        /// <summary>
        /// Same construction as VisitChineseAggregate, for the EnglishAggregate alternative:
        /// FunctionId and name from the fun token, UniqueRowFilter from ALL or DISTINCT, and the
        /// argument collected by a pushed closure during VisitAll_distinct_expression.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitEnglishAggregate([NotNull] SqlParser.EnglishAggregateContext context)
        {
            var fragment = new FunctionCall
            {
                FunctionId = context.fun.Type,
                FunctionName = new Identifier
                {
                    Value = context.fun.Text,
                    QuoteType = QuoteType.NotQuoted,
                }
            };

            var unique = context.all_distinct_expression();
            if (unique.K_ALL() != null)
            {
                fragment.UniqueRowFilter = UniqueRowFilter.All;
            }
            else if (unique.K_DISTINCT() != null)
            {
                fragment.UniqueRowFilter = UniqueRowFilter.Distinct;
            }
            else
            {
                fragment.UniqueRowFilter = UniqueRowFilter.NotSpecified;
            }

            var action = new Action<SqlFragment>(f =>
            {
                if (f is ScalarExpression expression)
                {
                    fragment.Parameters.Add(expression);
                }
            });

            _actions.Push(action);
            this.VisitAll_distinct_expression(unique);
            _actions.Pop();

            return fragment;
        }

        /// <summary>
        /// Error nodes get no special handling here; the base result is returned.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitErrorNode([NotNull] IErrorNode node)
        {
            return base.VisitErrorNode(node);
        }

        /// <summary>
        /// Central dispatcher for every expression alternative, and every operand visit in this
        /// class goes through it. Each case forwards to the typed visitor. An alternative not
        /// listed falls back to the base child traversal.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitExpression([NotNull] SqlParser.ExpressionContext context)
        {
            switch (context)
            {
                case SqlParser.PremitiveExpressionContext premitive:
                    return this.VisitPremitiveExpression(premitive);

                case SqlParser.FunctionCallExpressionContext function:
                    return this.VisitFunctionCallExpression(function);

                case SqlParser.SysColumnExpressionContext sysColumn:
                    return this.VisitSysColumnExpression(sysColumn);

                case SqlParser.ColumnExpressionContext column:
                    return this.VisitColumnExpression(column);

                case SqlParser.BracketExpressionContext bracket:
                    return this.VisitBracketExpression(bracket);

                case SqlParser.UnaryExpressionContext unary:
                    return this.VisitUnaryExpression(unary);

                case SqlParser.BinaryExpressionContext binary:
                    return this.VisitBinaryExpression(binary);

                case SqlParser.CompareExpressionContext compare:
                    return this.VisitCompareExpression(compare);

                case SqlParser.AssignmentExpressionContext assignment:
                    return this.VisitAssignmentExpression(assignment);

                default:
                    return base.VisitExpression(context);
            }
        }

        /// <summary>
        /// Separates a variable assignment in the select list from a plain scalar item. The result
        /// is what VisitSelect_list hands to the query specification's callback.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitExpression_elem([NotNull] SqlParser.Expression_elemContext context)
        {
            switch (context)
            {
                case SqlParser.SelectSetExpressionContext setContext:
                    return this.VisitSelectSetExpression(setContext);

                case SqlParser.SelectScalarExpressionContext scalarContext:
                    return this.VisitSelectScalarExpression(scalarContext);

                default:
                    return base.VisitExpression_elem(context);
            }
        }

        /// <summary>
        /// Element step of the callback protocol for argument lists. Each expression is visited in
        /// order and its fragment is passed to the top callback. With an empty stack nothing is
        /// visited. The return value is always DefaultResult.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitExpression_list([NotNull] SqlParser.Expression_listContext context)
        {
            if (this._actions.Any())
            {
                for (int i = 0, size = context.expression().Length; i < size; ++i)
                {
                    // Visiting before Peek keeps nested calls apart. For f(g(x)), visiting g(x)
                    // pushes and pops g's closure, so the following Peek returns f's closure: g
                    // lands in f's parameters and x in g's.
                    var value = this.VisitExpression(context.expression(i));
                    _actions.Peek()?.Invoke(value);
                }
            }

            return this.DefaultResult;
        }

        /// <summary>
        /// Unwraps the labelled alternative to the function call rule.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitFunctionCallExpression([NotNull] SqlParser.FunctionCallExpressionContext context)
        {
            return this.VisitFunction_call(context.function_call());
        }

        /// <summary>
        /// Routes aggregate, scalar, conversion and specific calls to their builders by alternative
        /// type.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitFunction_call([NotNull] SqlParser.Function_callContext context)
        {
            switch (context)
            {
                case SqlParser.AggregateFunctionContext aggregateFunc:
                    return this.VisitAggregateFunction(aggregateFunc);

                case SqlParser.ScalarFunctionContext scalarFunc:
                    return this.VisitScalarFunction(scalarFunc);

                case SqlParser.ConversionFunctionContext convertFunc:
                    return this.VisitConversionFunction(convertFunc);

                case SqlParser.SpecificFunctionContext specialFunc:
                    return this.VisitSpecificFunction(specialFunc);

                default:
                    return base.VisitFunction_call(context);
            }
        }

        /// <summary>
        /// Wraps the grouping expression in an ExpressionGroupingSpecification. A non-scalar result
        /// leaves Expression unset, but the specification is still returned and still added by
        /// VisitQuery_specification.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitGroup_by_item([NotNull] SqlParser.Group_by_itemContext context)
        {
            var group = new ExpressionGroupingSpecification();

            if (this.VisitExpression(context.expression()) is ScalarExpression expression)
                group.Expression = expression;

            return group;
        }

        /// <summary>
        /// Resolves an id in priority order. A simple_id produces an unquoted Identifier. Otherwise
        /// a double-quoted or bracketed token is passed raw to SetIdentifier. With none of these,
        /// the base traversal result is returned, which callers test against Identifier.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitId([NotNull] SqlParser.IdContext context)
        {
            SqlParser.Simple_idContext simpleContext = context.simple_id();
            if (simpleContext != null)
                return this.VisitSimple_id(simpleContext);

            ITerminalNode terminalContext = context.DOUBLE_QUOTE_ID() ?? context.SQUARE_BRACKET_ID();
            if (terminalContext != null)
            {
                var id = new Identifier();
                id.SetIdentifier(terminalContext.GetText());
                return id;
            }

            return base.VisitId(context);
        }

        /// <summary>
        /// Builds an IN test. The tested expression is attached if it is scalar. An expression_list
        /// takes priority over a subquery: each scalar item is appended to Values in order, and an
        /// empty list throws. With neither child the method throws. InTokenId records which IN
        /// keyword appeared.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitInPredicate([NotNull] SqlParser.InPredicateContext context)
        {
            var fragment = new InPredicate();

            if (this.VisitExpression(context.expression()) is ScalarExpression expression)
                fragment.Expression = expression;

            // Both children are fetched up front, but the list is examined first.
            var subquery = context.subquery();
            var list = context.expression_list();
            if (list != null)
            {
                var size = list.expression().Length;
                if (size == 0)
                {
                    throw new ArgumentNullException("expressionList");
                }

                for (int i = 0; i < size; ++i)
                {
                    if (this.VisitExpression(list.expression(i)) is ScalarExpression item)
                    {
                        fragment.Values.Add(item);
                    }
                }
            }
            else if (subquery != null)
            {
                if (this.VisitSubquery(subquery) is ScalarSubquery item)
                {
                    fragment.Subquery = item;
                }
            }
            else
            {
                throw new ArgumentNullException("subquery and expression_list");
            }

            // K_CN_NOT is checked before K_NOT, and each maps to its own literal id. 0 means the
            // predicate is not negated.
            if (context.K_CN_NOT() != null)
            {
                fragment.NotTokenId = 5008;
            }
            else if (context.K_NOT() != null)
            {
                fragment.NotTokenId = 99;
            }
            else
            {
                fragment.NotTokenId = 0;
            }

            fragment.InTokenId = context.K_CN_IN() != null ? 5006 : 83;
            return fragment;
        }

        /// <summary>
        /// Builds one QualifiedJoin from a join clause. The joined table becomes
        /// SecondTableReference and the condition becomes SearchCondition. FirstTableReference is
        /// left for VisitTable_source_item_joined to fill.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitJoin_part([NotNull] SqlParser.Join_partContext context)
        {
            var table = new QualifiedJoin();

            if (this.VisitTable_source(context.table_source()) is TableReference reference)
            {
                table.SecondTableReference = reference;
            }

            if (this.VisitSearch_condition(context.search_condition()) is BooleanExpression expression)
            {
                table.SearchCondition = expression;
            }

            if (context.K_INNER() != null)
            {
                table.QualifiedJoinType = QualifiedJoinType.Inner;
            }
            else if (context.join_type.Type == 33)
            {
                table.QualifiedJoinType = QualifiedJoinType.LeftOuter;
            }
            else if (context.join_type.Type == 47)
            {
                table.QualifiedJoinType = QualifiedJoinType.RightOuter;
            }
            else if (context.join_type.Type == 22)
            {
                table.QualifiedJoinType = QualifiedJoinType.FullOuter;
            }
            else
            {
                table.QualifiedJoinType = QualifiedJoinType.Inner;
            }

            return table;
        }

        /// <summary>
        /// Builds a LIKE test. LikeTokenId records which LIKE keyword appeared. Both operands must
        /// be scalar, or InvalidCastException is thrown.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitLikePredicate([NotNull] SqlParser.LikePredicateContext context)
        {
            var fragment = new LikePredicate()
            {
                LikeTokenId = context.K_CN_LIKE() != null ? 5007 : 94,
            };

            var first = this.VisitExpression(context.expression(0));
            if (first is ScalarExpression firstexp)
            {
                fragment.FirstExpression = firstexp;
            }
            else
            {
                ThrowInvalidCast(first, typeof(ScalarExpression));
            }

            var second = this.VisitExpression(context.expression(1));
            if (second is ScalarExpression secondexp)
            {
                fragment.SecondExpression = secondexp;
            }
            else
            {
                ThrowInvalidCast(second, typeof(ScalarExpression));
            }

            // K_CN_NOT is preferred when both NOT tokens are present. The NOT id is then chosen by
            // comparing that token's type with 70, and 0 marks the absence of NOT.
            var not = context.K_CN_NOT() ?? context.K_NOT() as ITerminalNode;
            if (not != null)
            {
                fragment.NotTokenId = not.Symbol.Type == 70 ? 5008 : 99;
            }
            else
            {
                fragment.NotTokenId = 0;
            }

            return fragment;
        }

        /// <summary>
        /// Same construction as VisitInPredicate for the NotInPredicate alternative: the list is
        /// checked before the subquery, and an empty list or a missing pair of children throws.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitNotInPredicate([NotNull] SqlParser.NotInPredicateContext context)
        {
            var fragment = new InPredicate();

            if (this.VisitExpression(context.expression()) is ScalarExpression expression)
                fragment.Expression = expression;

            var subquery = context.subquery();
            var list = context.expression_list();
            if (list != null)
            {
                var size = list.expression().Length;
                if (size == 0)
                {
                    throw new ArgumentNullException("expressionList");
                }

                for (int i = 0; i < size; ++i)
                {
                    if (this.VisitExpression(list.expression(i)) is ScalarExpression item)
                    {
                        fragment.Values.Add(item);
                    }
                }
            }
            else if (subquery != null)
            {
                if (this.VisitSubquery(subquery) is ScalarSubquery item)
                {
                    fragment.Subquery = item;
                }
            }
            else
            {
                throw new ArgumentNullException("subquery and expression_list");
            }

            // The token ids are fixed here rather than read from the context.
            fragment.NotTokenId = 5009;
            fragment.InTokenId = 0;
            return fragment;
        }

        /// <summary>
        /// Builds an IS NULL test as a BooleanIsNullExpression around the scalar operand; a
        /// non-scalar operand throws. TokenId records the keyword form: the two K_CN_ tokens are
        /// tested first, then K_NOT chooses between the two remaining literal ids.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitNullPredicate([NotNull] SqlParser.NullPredicateContext context)
        {
            var fragment = this.VisitExpression(context.expression());
            if (fragment is ScalarExpression expression)
            {
                var nullfragment = new BooleanIsNullExpression()
                {
                    Expression = expression
                };

                var nullNotNull = context.null_notnull();
                if (nullNotNull.K_CN_NOT_NULL() != null)
                {
                    nullfragment.TokenId = 5010;
                }
                else if (nullNotNull.K_CN_NULL() != null)
                {
                    nullfragment.TokenId = 5011;
                }
                else
                {
                    nullfragment.TokenId = nullNotNull.K_NOT() != null ? 99 : 100;
                }

                return nullfragment;
            }

            ThrowInvalidCast(fragment, typeof(ScalarExpression));
            return base.VisitNullPredicate(context);
        }

        /// <summary>
        /// Uses the same token id selection as VisitNullPredicate but leaves Expression null.
        /// VisitNullPredicate reads null_notnull itself and does not call this method.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitNull_notnull([NotNull] SqlParser.Null_notnullContext context)
        {
            var fragment = new BooleanIsNullExpression()
            {
                Expression = null
            };

            if (context.K_CN_NOT_NULL() != null)
            {
                fragment.TokenId = 5010;
            }
            else if (context.K_CN_NULL() != null)
            {
                fragment.TokenId = 5011;
            }
            else
            {
                fragment.TokenId = context.K_NOT() != null ? 99 : 100;
            }

            return fragment;
        }

        /// <summary>
        /// Collects each ORDER BY item in source order. Items whose visitor does not return an
        /// ExpressionWithSortOrder would be skipped, but VisitOrder_by_expression always returns
        /// one.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitOrder_by_clause([NotNull] SqlParser.Order_by_clauseContext context)
        {
            var fragment = new OrderByClause();

            for (int i = 0, size = context.order_by_expression().Length; i < size; ++i)
            {
                if (this.VisitOrder_by_expression(context.order_by_expression(i)) is ExpressionWithSortOrder expression)
                {
                    fragment.OrderByElements.Add(expression);
                }
            }

            return fragment;
        }

        /// <summary>
        /// Builds one sort item. The expression is attached when scalar. The direction comes from
        /// the optional order token, whose raw token type is matched against four literals.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitOrder_by_expression([NotNull] SqlParser.Order_by_expressionContext context)
        {
            var fragment = new ExpressionWithSortOrder();

            if (this.VisitExpression(context.expression()) is ScalarExpression expression)
                fragment.Expression = expression;

            // order?.Type is null when no direction token was parsed. Null matches no case and
            // falls to NotSpecified, as does any unlisted type.
            switch (context.order?.Type)
            {
                case 5: fragment.SortOrder = SortOrder.Ascending; break;
                case 14: fragment.SortOrder = SortOrder.Descending; break;
                case 65: fragment.SortOrder = SortOrder.CnAscending; break;
                case 67: fragment.SortOrder = SortOrder.CnDescending; break;
                default: fragment.SortOrder = SortOrder.NotSpecified; break;
            }

            return fragment;
        }

        /// <summary>
        /// Routes each predicate alternative to its builder; an alternative not listed falls back
        /// to the base traversal.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitPredicate([NotNull] SqlParser.PredicateContext context)
        {
            switch (context)
            {
                case SqlParser.SubqueryPredicateContext subqueryPredicate:
                    return this.VisitSubqueryPredicate(subqueryPredicate);

                case SqlParser.BinaryPredicateContext binaryPredicate:
                    return this.VisitBinaryPredicate(binaryPredicate);

                case SqlParser.BetweenCompareContext betweenPredicate:
                    return this.VisitBetweenCompare(betweenPredicate);

                case SqlParser.InPredicateContext inPredicate:
                    return this.VisitInPredicate(inPredicate);

                case SqlParser.NotInPredicateContext notInPredicate:
                    return this.VisitNotInPredicate(notInPredicate);

                case SqlParser.LikePredicateContext likePredicate:
                    return this.VisitLikePredicate(likePredicate);

                case SqlParser.NullPredicateContext nullPredicate:
                    return this.VisitNullPredicate(nullPredicate);

                case SqlParser.SearchPredicateContext searchPredicate:
                    return this.VisitSearchPredicate(searchPredicate);

                default:
                    return base.VisitPredicate(context);
            }
        }

        /// <summary>
        /// Unwraps the labelled alternative to the primitive rule.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitPremitiveExpression([NotNull] SqlParser.PremitiveExpressionContext context)
        {
            return this.VisitPrimitive_expression(context.primitive_expression());
        }

        /// <summary>
        /// Checks NULL first, then a local variable token, then a constant. A variable keeps its
        /// full token text as Name. Anything else falls back to the base traversal.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitPrimitive_expression([NotNull] SqlParser.Primitive_expressionContext context)
        {
            var nullKeyword = context.K_NULL();
            if (nullKeyword != null)
            {
                return new NullLiteral();
            }

            var id = context.LOCAL_ID();
            if (id != null)
            {
                return new VariableReference() { Name = id.GetText() };
            }

            var constant = context.constant();
            if (constant != null)
            {
                return this.VisitConstant(constant);
            }

            return base.VisitPrimitive_expression(context);
        }

        /// <summary>
        /// Builds a query body plus any union tails. The head is a query_specification, or a nested
        /// query_expression wrapped in QueryParenthesisExpression to keep its grouping. Each
        /// sql_union result that is a BinaryQueryExpression receives the running result as
        /// FirstQueryExpression, so the chain folds left: u2.First is u1 and u1.First is the head.
        /// With no unions, the head is returned as is.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitQuery_expression([NotNull] SqlParser.Query_expressionContext context)
        {
            SqlFragment first = null;

            var query = context.query_specification();
            // The nested query_expression is read only when no query_specification is present.
            var extention = query == null ? context.query_expression() : null;
            if (query != null)
            {
                first = this.VisitQuery_specification(query);
            }
            else if (extention != null)
            {
                first = this.VisitQuery_expression(extention);

                if (first is QueryExpression expression)
                {
                    first = new QueryParenthesisExpression
                    {
                        QueryExpression = expression
                    };
                }
            }

            // @base is null if the head visit produced no QueryExpression; the first union then
            // receives a null FirstQueryExpression.
            var @base = first as QueryExpression;
            BinaryQueryExpression top = null;
            var size = context.sql_union().Length;
            for (int i = 0; i < size; ++i)
            {
                if (this.VisitSql_union(context.sql_union(i)) is BinaryQueryExpression sql_union)
                {
                    if (top == null)
                    {
                        sql_union.FirstQueryExpression = @base;
                        top = sql_union;
                    }
                    else
                    {
                        sql_union.FirstQueryExpression = top;
                        top = sql_union;
                    }
                }
            }

            return top ?? @base;
        }

        /// <summary>
        /// Fills a QuerySpecification clause by clause in source order: ALL or DISTINCT, TOP,
        /// select list, FROM, WHERE, GROUP BY and HAVING. Each optional clause is set only when it
        /// is present and its visitor returns the expected type.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitQuery_specification([NotNull] SqlParser.Query_specificationContext context)
        {
            var query = new QuerySpecification();

            if (context.K_ALL() != null)
            {
                query.UniqueRowFilter = UniqueRowFilter.All;
            }
            else if (context.K_DISTINCT() != null)
            {
                query.UniqueRowFilter = UniqueRowFilter.Distinct;
            }
            else
            {
                query.UniqueRowFilter = UniqueRowFilter.NotSpecified;
            }

            var top = context.top_clause();
            if (top != null)
            {
                if (this.VisitTop_clause(top) is TopRowFilter filter)
                {
                    query.TopRowFilter = filter;
                }
            }

            // The select list is collected through _actions. Each element fragment that is a
            // SelectElement is appended to SelectElements, and other results are dropped.
            Action<SqlFragment> action = new Action<SqlFragment>(f =>
            {
                if (f is SelectElement item)
                {
                    query.SelectElements.Add(item);
                }
            });

            _actions.Push(action);
            this.VisitSelect_list(context.select_list());
            _actions.Pop();

            // FROM is optional; without table_sources, FromClause stays unset.
            var source = context.table_sources();
            if (source != null)
            {
                if (this.VisitTable_sources(source) is FromClause fromClause)
                {
                    query.FromClause = fromClause;
                }
            }

            // where and having are labelled search_condition children, so the two conditions are
            // told apart by label, not by position.
            var where = context.where;
            if (where != null)
            {
                if (this.VisitSearch_condition(where) is BooleanExpression searchCondition)
                {
                    query.WhereClause = new WhereClause()
                    {
                        SearchCondition = searchCondition,
                    };
                }
            }

            // A GroupByClause is created only when there is at least one item. A query without
            // grouping therefore keeps GroupByClause unset rather than empty.
            var groupByCount = context.group_by_item().Length;
            if (groupByCount > 0)
            {
                var group = new GroupByClause();

                for (int i = 0; i < groupByCount; ++i)
                {
                    var groupBy = VisitGroup_by_item(context.group_by_item(i));
                    if (groupBy is GroupingSpecification grouping)
                    {
                        group.GroupingSpecifications.Add(grouping);
                    }
                }

                query.GroupByClause = group;
            }

            var having = context.having;
            if (having != null)
            {
                if (this.VisitSearch_condition(having) is BooleanExpression searchCondition)
                {
                    query.HavingClause = new HavingClause()
                    {
                        SearchCondition = searchCondition,
                    };
                }
            }

            return query;
        }

        /// <summary>
        /// Builds a scalar call. A plain name becomes FunctionName. For a schema-qualified name,
        /// the last identifier is moved out of the call target into FunctionName: dbo.fn gives
        /// CallTarget [dbo] and FunctionName fn. FunctionId is 0 in both cases. Arguments arrive
        /// through a pushed closure while VisitExpression_list runs.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitScalarFunction([NotNull] SqlParser.ScalarFunctionContext context)
        {
            var fragment = new FunctionCall();

            var function = VisitScalar_function_name(context.scalar_function_name());
            if (function is Identifier id)
            {
                fragment.FunctionId = 0;
                fragment.FunctionName = id;
            }
            else if (function is MultiPartIdentifierCallTarget multiTarget)
            {
                // The index is taken from the list as it was built, so whichever identifier ended
                // up last becomes FunctionName.
                var index = multiTarget.MultiPartIdentifier.Identifiers.Count - 1;

                fragment.FunctionId = 0;
                fragment.CallTarget = multiTarget;
                fragment.FunctionName = multiTarget.MultiPartIdentifier.Identifiers.ElementAt(index);
                multiTarget.MultiPartIdentifier.Identifiers.RemoveAt(index);
            }

            // Without an expression_list, the call keeps an empty Parameters list.
            var paramCount = context.expression_list();
            if (paramCount != null)
            {
                Action<SqlFragment> action = new Action<SqlFragment>(f =>
                {
                    if (f is ScalarExpression param)
                    {
                        fragment.Parameters.Add(param);
                    }
                });

                _actions.Push(action);
                this.VisitExpression_list(context.expression_list());
                _actions.Pop();
            }

            return fragment;
        }

        /// <summary>
        /// With a schema label, returns a MultiPartIdentifierCallTarget holding the schema
        /// identifier then the procedure identifier, which callers split apart. Otherwise returns
        /// the procedure's identifier, or, when there is no procedure, an Identifier built from the
        /// K_LEFT or K_RIGHT token text.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitScalar_function_name([NotNull] SqlParser.Scalar_function_nameContext context)
        {
            SqlFragment fragment = null;

            if (context.schema != null)
            {
                var multi = new MultiPartIdentifierCallTarget()
                {
                    MultiPartIdentifier = new MultiPartIdentifier()
                };

                if (this.VisitId(context.schema) is Identifier id1)
                {
                    multi.MultiPartIdentifier.Identifiers.Add(id1);
                }

                if (this.VisitId(context.procedure) is Identifier id2)
                {
                    multi.MultiPartIdentifier.Identifiers.Add(id2);
                }

                fragment = multi;
            }
            else
            {
                var procedure = context.procedure;
                if (procedure != null)
                {
                    return this.VisitId(procedure);
                }
                else
                {
                    // as binds tighter than ??, so K_RIGHT is used only when K_LEFT is absent.
                    var outOfLine = context.K_LEFT() ?? context.K_RIGHT() as ITerminalNode;
                    var id = new Identifier();
                    id.SetIdentifier(outOfLine.GetText());

                    fragment = id;
                }
            }

            return fragment;
        }

        /// <summary>
        /// Builds a searched CASE. Its only direct expression child is the ELSE value, attached
        /// when scalar. WHEN clauses are appended in source order.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSearchCaseEXpression([NotNull] SqlParser.SearchCaseEXpressionContext context)
        {
            var fragment = new SearchedCaseExpression();

            var expression = context.expression();
            if (expression != null)
            {
                if (this.VisitExpression(expression) is ScalarExpression e)
                {
                    fragment.ElseExpression = e;
                }
            }

            for (int i = 0, size = context.switch_search_condition_section().Length; i < size; ++i)
            {
                if (this.VisitSwitch_search_condition_section(context.switch_search_condition_section(i)) is SearchedWhenClause search)
                {
                    fragment.WhenClauses.Add(search);
                }
            }

            return fragment;
        }

        /// <summary>
        /// A parenthesised search condition becomes a BooleanParenthesisExpression. A non-Boolean
        /// inner result throws InvalidCastException.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSearchPredicate([NotNull] SqlParser.SearchPredicateContext context)
        {
            var search = new BooleanParenthesisExpression();

            var fragment = this.VisitSearch_condition(context.search_condition());
            if (fragment is BooleanExpression searchExpression)
            {
                search.Expression = searchExpression;
                return search;
            }

            ThrowInvalidCast(fragment, typeof(BooleanExpression));
            return base.VisitSearchPredicate(context);
        }

        /// <summary>
        /// Handles OR, the lowest precedence. The first AND-level condition is visited, then each
        /// OR half returns a BooleanBinaryExpression with only SecondExpression set, and the loop
        /// supplies FirstExpression from the result so far. a OR b AND c OR d gives or2(or1(a,
        /// and(b, c)), d). With no halves the first condition is returned alone. A non-Boolean
        /// first condition yields DefaultResult.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSearch_condition([NotNull] SqlParser.Search_conditionContext context)
        {
            if (this.VisitSearch_condition_and(context.search_condition_and()) is BooleanExpression first)
            {
                var size = context.search_condition_half().Length;
                if (size == 0)
                {
                    return first;
                }

                BooleanBinaryExpression top = null;
                for (int i = 0; i < size; ++i)
                {
                    if (VisitSearch_condition_half(context.search_condition_half(i)) is BooleanBinaryExpression search)
                    {
                        if (top == null)
                        {
                            // The first half takes the leading condition; every later half takes
                            // the previous half, which makes the chain left-associative.
                            search.FirstExpression = first;
                            top = search;
                        }
                        else
                        {
                            search.FirstExpression = top;
                            top = search;
                        }
                    }
                }
                return top;
            }
            return this.DefaultResult;
        }

        /// <summary>
        /// The AND level of the same scheme. AND binds tighter than OR because each OR half visits
        /// a whole search_condition_and. a AND b AND c folds to and2(and1(a, b), c).
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSearch_condition_and([NotNull] SqlParser.Search_condition_andContext context)
        {
            if (this.VisitSearch_condition_not(context.search_condition_not()) is BooleanExpression first)
            {
                var size = context.search_condition_and_half().Length;
                if (size == 0)
                {
                    return first;
                }

                BooleanBinaryExpression top = null;
                for (int i = 0; i < size; ++i)
                {
                    if (VisitSearch_condition_and_half(context.search_condition_and_half(i)) is BooleanBinaryExpression search)
                    {
                        if (top == null)
                        {
                            search.FirstExpression = first;
                            top = search;
                        }
                        else
                        {
                            search.FirstExpression = top;
                            top = search;
                        }
                    }
                }

                return top;
            }
            return this.DefaultResult;
        }

        /// <summary>
        /// Returns a half-built AND node whose FirstExpression the caller sets. TokenId records
        /// which AND keyword appeared. The right side must be Boolean, or InvalidCastException is
        /// thrown.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSearch_condition_and_half([NotNull] SqlParser.Search_condition_and_halfContext context)
        {
            var fragment = new BooleanBinaryExpression()
            {
                FirstExpression = null,
                TokenId = context.K_CN_AND() != null ? 5002 : 7,
            };

            var second = this.VisitSearch_condition_not(context.search_condition_not());
            if (second is BooleanExpression secondexp)
            {
                fragment.SecondExpression = secondexp;
                return fragment;
            }

            ThrowInvalidCast(second, typeof(BooleanExpression));
            return base.VisitSearch_condition_and_half(context);
        }

        /// <summary>
        /// Half-built OR node, completed by VisitSearch_condition. TokenId records which OR keyword
        /// appeared, and the right side is a full AND-level condition.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSearch_condition_half([NotNull] SqlParser.Search_condition_halfContext context)
        {
            var fragment = new BooleanBinaryExpression()
            {
                FirstExpression = null,
                TokenId = context.K_CN_OR() != null ? 5012 : 112,
            };

            var second = this.VisitSearch_condition_and(context.search_condition_and());
            if (second is BooleanExpression secondexp)
            {
                fragment.SecondExpression = secondexp;
                return fragment;
            }

            ThrowInvalidCast(second, typeof(BooleanExpression));
            return base.VisitSearch_condition_half(context);
        }

        /// <summary>
        /// Wraps the predicate in a BooleanNotExpression when a NOT token is present. The token id
        /// is chosen by comparing the NOT token's type with 70. A NOT over a non-Boolean predicate
        /// throws.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSearch_condition_not([NotNull] SqlParser.Search_condition_notContext context)
        {
            var not = context.K_NOT() ?? context.K_CN_NOT() as ITerminalNode;

            // The predicate is visited before the NOT check, so a predicate without NOT is
            // returned directly with no wrapper.
            var first = this.VisitPredicate(context.predicate());
            if (not == null)
            {
                return first;
            }

            BooleanNotExpression fragment = new BooleanNotExpression();
            if (first is BooleanExpression expression)
            {
                fragment.Expression = expression;
                fragment.TokenId = not.Symbol.Type == 70 ? 5008 : 99;
                return fragment;
            }

            ThrowInvalidCast(first, typeof(BooleanExpression));
            return base.VisitSearch_condition_not(context);
        }

        /// <summary>
        /// A select item with an optional alias. The expression is attached when scalar, and the
        /// alias, when present, becomes ColumnName.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSelectScalarExpression([NotNull] SqlParser.SelectScalarExpressionContext context)
        {
            var selects = new SelectScalarExpression();

            if (this.VisitExpression(context.expression()) is ScalarExpression expression)
                selects.Expression = expression;


            var as_column_alias = context.as_column_alias();
            if (as_column_alias != null)
            {
                if (this.VisitAs_column_alias(as_column_alias) is IdentifierOrValueExpression column)
                {
                    selects.ColumnName = column;
                }
            }
            return selects;
        }

        /// <summary>
        /// A select item that assigns to a variable, always with AssignmentKind.Equals. The
        /// variable's Name is read from the alias fragment's Value, and the assigned expression is
        /// attached when scalar.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSelectSetExpression([NotNull] SqlParser.SelectSetExpressionContext context)
        {
            var fragment = new SelectSetVariable
            {
                AssignmentKind = AssignmentKind.Equals,
            };

            if (this.VisitColumn_alias(context.column_alias()) is IdentifierOrValueExpression value)
            {
                fragment.Variable = new VariableReference()
                {
                    Name = value.Value
                };
            }

            if (this.VisitExpression(context.expression()) is ScalarExpression expression)
            {
                fragment.Expression = expression;
            }

            return fragment;
        }

        /// <summary>
        /// Element step for select lists. Each item goes to the callback that
        /// VisitQuery_specification pushed. A subquery inside an item pushes its own callback while
        /// that item is visited.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSelect_list([NotNull] SqlParser.Select_listContext context)
        {
            if (this._actions.Any())
            {
                for (int i = 0, size = context.select_list_elem().Length; i < size; ++i)
                {
                    var value = this.VisitSelect_list_elem(context.select_list_elem(i));
                    _actions.Peek()?.Invoke(value);
                }
            }

            return this.DefaultResult;
        }

        /// <summary>
        /// A bare column is wrapped in a SelectScalarExpression with no alias. A column result that
        /// is not scalar falls through to the expression_elem check and then to the base traversal.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSelect_list_elem([NotNull] SqlParser.Select_list_elemContext context)
        {
            if (context.column() != null)
            {
                if (this.VisitColumn(context.column()) is ScalarExpression column)
                {
                    return new SelectScalarExpression()
                    {
                        Expression = column
                    };
                }
            }

            if (context.expression_elem() != null)
            {
                return this.VisitExpression_elem(context.expression_elem());
            }

            return base.VisitSelect_list_elem(context);
        }

        /// <summary>
        /// Builds a SelectStatement. ORDER BY is attached to the query expression, not to the
        /// statement.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSelect_statement([NotNull] SqlParser.Select_statementContext context)
        {
            var fragment = new SelectStatement();

            if (this.VisitQuery_expression(context.query_expression()) is QueryExpression query)
                fragment.QueryExpression = query;

            var order = context.order_by_clause();
            if (order != null)
            {
                if (this.VisitOrder_by_clause(order) is OrderByClause clause)
                {
                    // The assignment goes through fragment.QueryExpression, so it depends on the
                    // query having been set just above.
                    fragment.QueryExpression.OrderByClause = clause;
                }
            }

            return fragment;
        }

        /// <summary>
        /// Returns the base result; the constant visitors read the sign text directly.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSign([NotNull] SqlParser.SignContext context)
        {
            return base.VisitSign(context);
        }

        /// <summary>
        /// Builds a simple CASE. expression(0) is the input. When ELSE is present, the code takes
        /// expression(1) as the else value. Each switch_section becomes a SimpleWhenClause, in
        /// order.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSimpleCaseExpression([NotNull] SqlParser.SimpleCaseExpressionContext context)
        {
            var fragment = new SimpleCaseExpression();

            var first = this.VisitExpression(context.expression(0));
            if (first is ScalarExpression firstexp)
            {
                fragment.InputExpression = firstexp;
            }

            if (context.K_ELSE() != null)
            {
                var second = this.VisitExpression(context.expression(1));
                if (second is ScalarExpression secondexp)
                {
                    fragment.ElseExpression = secondexp;
                }
            }

            for (int i = 0, size = context.switch_section().Length; i < size; ++i)
            {
                if (this.VisitSwitch_section(context.switch_section(i)) is SimpleWhenClause section)
                {
                    fragment.WhenClauses.Add(section);
                }
            }

            return fragment;
        }

        /// <summary>
        /// Builds the SimpleCount call from the fun token. For the star form, the only parameter is
        /// a StringLiteral holding the star's text, and UniqueRowFilter keeps its default.
        /// Otherwise ALL or DISTINCT sets the filter and the argument arrives through the _actions
        /// closure, as in the aggregate visitors.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSimpleCount([NotNull] SqlParser.SimpleCountContext context)
        {
            var fragment = new FunctionCall
            {
                FunctionId = context.fun.Type,
                FunctionName = new Identifier
                {
                    Value = context.fun.Text,
                    QuoteType = QuoteType.NotQuoted,
                }
            };

            var star = context.STAR();
            if (star != null)
            {
                fragment.Parameters.Add(new StringLiteral() { Value = star.GetText() });
            }
            else
            {
                var uniqueRowFilter = context.all_distinct_expression();
                if (uniqueRowFilter.K_ALL() != null)
                {
                    fragment.UniqueRowFilter = UniqueRowFilter.All;
                }
                else if (uniqueRowFilter.K_DISTINCT() != null)
                {
                    fragment.UniqueRowFilter = UniqueRowFilter.Distinct;
                }
                else
                {
                    fragment.UniqueRowFilter = UniqueRowFilter.NotSpecified;
                }

                var action = new Action<SqlFragment>(f =>
                {
                    if (f is ScalarExpression expression)
                    {
                        fragment.Parameters.Add(expression);
                    }
                });

                _actions.Push(action);
                this.VisitAll_distinct_expression(uniqueRowFilter);
                _actions.Pop();
            }

            return fragment;
        }

        /// <summary>
        /// A simple id is always treated as unquoted; the raw ID text goes to
        /// SetUnquotedIdentifier.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSimple_id([NotNull] SqlParser.Simple_idContext context)
        {
            var fragment = new Identifier();
            fragment.SetUnquotedIdentifier(context.ID().GetText());

            return fragment;
        }

        /// <summary>
        /// Same name handling as VisitScalarFunction. The difference is that the ID token is added
        /// first, as an IdentifierLiteral parameter.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSpecificFunction([NotNull] SqlParser.SpecificFunctionContext context)
        {
            var fragment = new FunctionCall();

            var function = VisitScalar_function_name(context.scalar_function_name());
            if (function is Identifier id)
            {
                fragment.FunctionId = 0;
                fragment.FunctionName = id;
            }
            else if (function is MultiPartIdentifierCallTarget multiTarget)
            {
                var index = multiTarget.MultiPartIdentifier.Identifiers.Count - 1;

                fragment.FunctionId = 0;
                fragment.CallTarget = multiTarget;
                fragment.FunctionName = multiTarget.MultiPartIdentifier.Identifiers.ElementAt(index);
                multiTarget.MultiPartIdentifier.Identifiers.RemoveAt(index);
            }

            // Added before the closure is pushed, so this literal stays at parameter index 0,
            // ahead of any expression_list arguments.
            var start = new IdentifierLiteral();
            start.SetUnquotedIdentifier(context.ID().GetText());
            fragment.Parameters.Add(start);

            var paramCount = context.expression_list();
            if (paramCount != null)
            {
                Action<SqlFragment> action = new Action<SqlFragment>(f =>
                {
                    if (f is ScalarExpression param)
                    {
                        fragment.Parameters.Add(param);
                    }
                });

                _actions.Push(action);
                this.VisitExpression_list(context.expression_list());
                _actions.Pop();
            }

            return fragment;
        }

        /// <summary>
        /// Builds no union node itself. The result comes from the base traversal, and
        /// VisitQuery_expression keeps it only if it is a BinaryQueryExpression.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSql_union([NotNull] SqlParser.Sql_unionContext context)
        {
            return base.VisitSql_union(context);
        }

        /// <summary>
        /// A statement is either an expression or a search condition, tried in that order.
        /// Otherwise the base traversal result is returned.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitStatement([NotNull] SqlParser.StatementContext context)
        {
            var expression = context.expression();
            if (expression != null)
            {
                return this.VisitExpression(expression);
            }

            var search = context.search_condition();
            if (search != null)
            {
                return this.VisitSearch_condition(search);
            }

            return base.VisitStatement(context);
        }

        /// <summary>
        /// Reduces a parenthesised SELECT to a ScalarSubquery over its QueryExpression, dropping
        /// the SelectStatement wrapper along with nothing else. Without a query expression,
        /// DefaultResult is returned, which callers test with is-patterns.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSubquery([NotNull] SqlParser.SubqueryContext context)
        {
            if (VisitSelect_statement(context.select_statement()) is SelectStatement statement)
            {
                if (statement.QueryExpression != null)
                {
                    return new ScalarSubquery
                    {
                        QueryExpression = statement.QueryExpression,
                    };
                }
            }

            return DefaultResult;
        }

        /// <summary>
        /// Wraps the subquery in an ExistsPredicate; without a ScalarSubquery, DefaultResult is
        /// returned.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSubqueryPredicate([NotNull] SqlParser.SubqueryPredicateContext context)
        {
            var fragment = VisitSubquery(context.subquery());
            if (fragment is ScalarSubquery subquery)
            {
                return new ExistsPredicate()
                {
                    Subquery = subquery
                };
            }

            return DefaultResult;
        }

        /// <summary>
        /// One WHEN condition THEN result clause. Parts of the wrong type are left unset rather
        /// than rejected.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSwitch_search_condition_section([NotNull] SqlParser.Switch_search_condition_sectionContext context)
        {
            var fragment = new SearchedWhenClause();

            if (this.VisitSearch_condition(context.search_condition()) is BooleanExpression condition)
                fragment.WhenExpression = condition;

            if (this.VisitExpression(context.expression()) is ScalarExpression expression)
                fragment.ThenExpression = expression;

            return fragment;
        }

        /// <summary>
        /// One WHEN value THEN result clause: expression(0) is the match value and expression(1)
        /// the result.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSwitch_section([NotNull] SqlParser.Switch_sectionContext context)
        {
            var fragment = new SimpleWhenClause();

            if (this.VisitExpression(context.expression(0)) is ScalarExpression first)
                fragment.WhenExpression = first;

            if (this.VisitExpression(context.expression(1)) is ScalarExpression second)
                fragment.ThenExpression = second;

            return fragment;
        }

        /// <summary>
        /// Unwraps the labelled alternative to the system column rule.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSysColumnExpression([NotNull] SqlParser.SysColumnExpressionContext context)
        {
            return this.VisitSys_column(context.sys_column());
        }

        /// <summary>
        /// Builds a SystemVariable whose Value is the id text decoded by
        /// Identifier.DecodeIdentifier. The quote kind that method reports through its out
        /// parameter is discarded.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitSys_column([NotNull] SqlParser.Sys_columnContext context)
        {
            return new SystemVariable
            {
                Value = Identifier.DecodeIdentifier(context.id().GetText(), out var quotes)
            };
        }

        /// <summary>
        /// Builds nothing itself and returns the base traversal's result.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTable_alias([NotNull] SqlParser.Table_aliasContext context)
        {
            return base.VisitTable_alias(context);
        }

        /// <summary>
        /// Builds a one-part table reference from the bracketed id, with This set when either this
        /// keyword is present. VisitColumn reads the same table_name tokens but builds its own
        /// identifier instead of calling this method.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTable_name([NotNull] SqlParser.Table_nameContext context)
        {
            var fragmnet = new TableReferenceExpression()
            {
                This = context.K_THIS() != null || context.K_CN_THIS() != null,
            };
            
            var identifier = new Identifier();
            identifier.SetIdentifier(context.SQUARE_BRACKET_ID().GetText());

            var multi = new MultiPartIdentifier();
            multi.Identifiers.Add(identifier);

            fragmnet.MultiPartIdentifier = multi;
            return fragmnet;
        }

        /// <summary>
        /// Unwraps to the joined item, so a table source carries its joins already folded.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTable_source([NotNull] SqlParser.Table_sourceContext context)
        {
            return this.VisitTable_source_item_joined(context.table_source_item_joined());
        }

        /// <summary>
        /// Builds the FROM clause. Each table_source becomes one TableReferences entry, in order.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTable_sources([NotNull] SqlParser.Table_sourcesContext context)
        {
            var fragment = new FromClause();

            for (int i = 0, size = context.table_source().Length; i < size; ++i)
            {
                if (this.VisitTable_source(context.table_source(i)) is TableReference reference)
                {
                    fragment.TableReferences.Add(reference);
                }
            }

            return fragment;
        }

        /// <summary>
        /// Routes direct and derived table sources by alternative type.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTable_source_item([NotNull] SqlParser.Table_source_itemContext context)
        {
            switch (context)
            {
                case SqlParser.DirectTableContext directTable:
                    return this.VisitDirectTable(directTable);

                case SqlParser.DerivedTableContext derivedTable:
                    return this.VisitDerivedTable(derivedTable);

                default:
                    return base.VisitTable_source_item(context);
            }
        }

        /// <summary>
        /// Folds joins left onto the first table source. Each join_part returns a join with
        /// SecondTableReference set, and the loop supplies FirstTableReference: t1 JOIN t2 JOIN t3
        /// gives j2(j1(t1, t2), t3). With no joins, the first source is returned unchanged.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTable_source_item_joined([NotNull] SqlParser.Table_source_item_joinedContext context)
        {
            var first = VisitTable_source_item(context.table_source_item());

            var firstTable = first as TableReference;
            JoinTableReference join = null;
            for (int i = 0, size = context.join_part().Length; i < size; ++i)
            {
                if (this.VisitJoin_part(context.join_part(i)) is JoinTableReference fragment)
                {
                    if (join == null)
                    {
                        // Only the first join takes the plain table; every later one takes the
                        // previous join.
                        fragment.FirstTableReference = firstTable;
                        join = fragment;
                    }
                    else
                    {
                        fragment.FirstTableReference = join;
                        join = fragment;
                    }
                }
            }

            return join ?? first;
        }

        /// <summary>
        /// Builds nothing itself and returns the base traversal's result.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTable_value_constructor([NotNull] SqlParser.Table_value_constructorContext context)
        {
            return base.VisitTable_value_constructor(context);
        }

        /// <summary>
        /// Terminals produce the base result, because rule visitors read tokens directly.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTerminal([NotNull] ITerminalNode node)
        {
            return base.VisitTerminal(node);
        }

        /// <summary>
        /// The percent form is checked before the count form, and each returns a TopRowFilter.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTop_clause([NotNull] SqlParser.Top_clauseContext context)
        {
            var percent = context.top_percent();
            if (percent != null)
            {
                return this.VisitTop_percent(percent);
            }

            var count = context.top_count();
            if (count != null)
            {
                return this.VisitTop_count(count);
            }

            return base.VisitTop_clause(context);
        }

        /// <summary>
        /// A literal DECIMAL count is preferred over an expression. A non-scalar expression throws.
        /// With neither child, a TopRowFilter without an Expression is returned.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTop_count([NotNull] SqlParser.Top_countContext context)
        {
            var fragment = new TopRowFilter()
            {
                Percent = false
            };

            var digit = context.DECIMAL();
            var number = context.expression();

            if (digit != null)
            {
                // The digits are stored as text, so 10 becomes Value "10".
                fragment.Expression = new IntegerLiteral()
                {
                    Value = digit.GetText()
                };

                return fragment;
            }

            if (number != null)
            {
                var value = this.VisitExpression(number);
                if (value is ScalarExpression expression)
                {
                    fragment.Expression = expression;
                    return fragment;
                }

                ThrowInvalidCast(value, typeof(ScalarExpression));
            }

            return fragment;
        }

        /// <summary>
        /// The percent form: a REAL or FLOAT token's text is stored as the Value of the Expression
        /// literal. Otherwise a scalar expression is required, and with neither child the filter is
        /// returned without an Expression.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitTop_percent([NotNull] SqlParser.Top_percentContext context)
        {
            var fragment = new TopRowFilter()
            {
                Percent = true
            };

            var data = context.REAL() ?? context.FLOAT();
            var number = context.expression();

            if (data != null)
            {
                fragment.Expression = new IntegerLiteral()
                {
                    Value = data.GetText()
                };

                return fragment;
            }

            if (number != null)
            {
                var value = this.VisitExpression(number);
                if (value is ScalarExpression expression)
                {
                    fragment.Expression = expression;
                    return fragment;
                }

                ThrowInvalidCast(value, typeof(ScalarExpression));
            }

            return fragment;
        }

        /// <summary>
        /// Unwraps the labelled alternative to the unary rule.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitUnaryExpression([NotNull] SqlParser.UnaryExpressionContext context)
        {
            return this.VisitUnary_operator_expression(context.unary_operator_expression());
        }

        /// <summary>
        /// Maps op.Type to a unary kind by raw token type, and unlisted types throw
        /// ArgumentOutOfRangeException. The literals for + and - match those in
        /// VisitBinaryExpression, so the same tokens are told apart only by the rule that produced
        /// them. The operand must be scalar.
        /// </summary>
        [return: NotNull]
        public override SqlFragment VisitUnary_operator_expression([NotNull] SqlParser.Unary_operator_expressionContext context)
        {
            var fragment = new UnaryExpression();

            var op = context.op;
            switch (op.Type)
            {
                case 126: fragment.UnaryExpressionType = UnaryExpressionType.Positive; break;
                case 127: fragment.UnaryExpressionType = UnaryExpressionType.Negative; break;
                case 128: fragment.UnaryExpressionType = UnaryExpressionType.BitwiseNot; break;
                default: throw new ArgumentOutOfRangeException($"unsupported unary operator(+,-,~) type={op.GetType()},text={op.Text}");
            }

            var expression = VisitExpression(context.expression());
            if (expression is ScalarExpression value)
            {
                fragment.Expression = value;
            }
            else
            {
                ThrowInvalidCast(expression, typeof(ScalarExpression));
            }

            return fragment;
        }

        /// <summary>
        /// Keeps the base aggregation, which returns the newest child result, so base child
        /// traversals yield the last child's fragment.
        /// </summary>
        [return: NotNull]
        protected override SqlFragment AggregateResult(SqlFragment aggregate, SqlFragment nextResult)
        {
            return base.AggregateResult(aggregate, nextResult);
        }

        /// <summary>
        /// Keeps the base behaviour of visiting every child.
        /// </summary>
        protected override bool ShouldVisitNextChild([NotNull] IRuleNode node, SqlFragment currentResult)
        {
            return base.ShouldVisitNextChild(node, currentResult);
        }

        /// <summary>
        /// Always throws InvalidCastException naming the fragment's runtime type and the expected
        /// type, so code after a call to it is never reached. A null fragment makes the GetType
        /// call throw NullReferenceException instead.
        /// </summary>
        private static void ThrowInvalidCast(SqlFragment fragment, Type target)
        {
            throw new InvalidCastException($"{fragment.GetType()} can not cast to {target}");
        }
    }
}
