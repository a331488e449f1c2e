/*
 * Turns a parsed SQL fragment tree into command text by walking it with the base SQL generator,
 * while pluggable fragment translators may replace system variables, column, variable and table
 * references, and function names. Translate binds the expression context and its relational
 * command builder to the instance, visits the tree and then clears both, so the visit methods only
 * see a context during that call and one instance serves one translation at a time. Each
 * overridden visit looks for the first translator that accepts the node. A non-null translation is
 * appended verbatim; otherwise the base generator writes the node. IN predicates with a single
 * column value can be rewritten into a subquery over that column's table.
 */
using Antlr4.Runtime.Misc;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    public class ExpressionTreeTranslator : ExpressionSqlGenerator, IExpressionTreeTranslator
    {
        private ISqlGenerationHelper _sqlGenerationHelper;
        /// <summary>
        /// Set only while Translate runs and null between calls.
        /// </summary>
        private ExpressionContext _expressionContext;
        /// <summary>
        /// Registered translators, searched in the order the injected sequence supplied them.
        /// </summary>
        private readonly List<IExpressionFragmentTranslator> _translators = new List<IExpressionFragmentTranslator>();

        public ExpressionTreeTranslator(ISqlGenerationHelper sqlGenerationHelper,
            IEnumerable<IExpressionFragmentTranslator> translators)
        {
            _sqlGenerationHelper = sqlGenerationHelper;
            _translators.AddRange(translators);
        }

        /// <summary>
        /// Context-supplied plugins take priority and the first accepting one wins. The registered
        /// translators are searched only when the context has no plugins or none of them accepts.
        /// </summary>
        private IExpressionFragmentTranslator TryGetPlugin([NotNull]System.Func<IExpressionFragmentTranslator, bool> predicate)
        {
            return _expressionContext.TranslatorPlugin?.FirstOrDefault(predicate)
                   ?? _translators.FirstOrDefault(predicate);
        }

        protected override ISqlGenerationHelper GenerationHelper => _sqlGenerationHelper;

        public override void ExplicitVisit(SystemVariable node)
        {
            var parameter = TryGetPlugin(e => e.Accept(node, _expressionContext))?.Translate(node, _expressionContext);

            // A translator that accepts the node but returns null still falls through to the base
            // generator.
            if (parameter != null)
            {
                CommandBuilder.Append(parameter);
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(ColumnReferenceExpression node)
        {
            var parameter = TryGetPlugin(e => e.Accept(node, _expressionContext))?.Translate(node, _expressionContext);

            if (parameter != null)
            {
                CommandBuilder.Append(parameter);
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(VariableReference node)
        {
            var parameter = TryGetPlugin(e => e.Accept(node, _expressionContext))?.Translate(node, _expressionContext);

            if (parameter != null)
            {
                CommandBuilder.Append(parameter);
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(FunctionCall node)
        {
            // Unlike the other visits, only the registered translators are searched here, so
            // context plugins are never consulted for function calls.
            var translator = _translators.FirstOrDefault(e => e.Accept(node, _expressionContext));

            var replacement = translator?.Translate(node, _expressionContext);

            // The replacement stands for the function name only; the parentheses and arguments are
            // still generated from the node itself.
            if (replacement != null)
            {
                CommandBuilder.Append(replacement);

                GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.LeftParenthesis);
                // For Count with no parameters, the closing parenthesis is written here and the
                // method returns, which gives "count(* )".
                if (node.FunctionId == (int)Zennemex.Renvevio.Sql.SqlTokenType.Count)
                {
                    GenerateKeywordAndSpace(Zennemex.Renvevio.Sql.SqlTokenType.Star);

                    if (node.Parameters.Count <= 0)
                    {
                        GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.RightParenthesis);
                        return;
                    }
                }

                this.GenerateCommaSeparatedList(node.Parameters);
                GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.RightParenthesis);
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(TableReferenceExpression node)
        {
            var parameter = TryGetPlugin(e => e.Accept(node, _expressionContext))?.Translate(node, _expressionContext);

            if (parameter != null)
            {
                CommandBuilder.Append(parameter);
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        /// <summary>
        /// The builder is taken from the context, so text goes into the command the caller is
        /// assembling. Both fields are reset afterwards so no later visit reuses a stale context.
        /// </summary>
        public void Translate(SqlFragment tree, ExpressionContext context)
        {
            _expressionContext = context;
            CommandBuilder = context.RelationalCommandBuilder;
            Visit(tree);
            _expressionContext = null;
            CommandBuilder = null;
        }

        public override void ExplicitVisit(InPredicate node)
        {
            GenerateFragmentIfNotNull(node.Expression);
            if (node.NotDefined)
            {
                GenerateSpaceAndKeyword(Zennemex.Renvevio.Sql.SqlTokenType.Not);
            }

            GenerateSpaceAndKeyword(Zennemex.Renvevio.Sql.SqlTokenType.In);

            if (node.Values.Count > 0)
            {
                // The rewrite applies only inside a Translate call with EnableExtendIn on and
                // exactly one value that is a column reference. Anything else, for example IN (1,
                // 2), takes the ordinary parenthesised list.
                if (_expressionContext != null && _expressionContext.Option.EnableExtendIn && node.Values.Count == 1)
                {
                    var column = node.Values.First() as ColumnReferenceExpression;
                    if (column != null)
                    {
                        ConvertTo(column, out var subquery);
                        GenerateSpaceAndFragmentIfNotNull(subquery);
                        return;
                    }
                }

                GenerateSpace();
                GenerateParenthesisedCommaSeparatedList(node.Values);
            }
            else
            {
                // With no listed values, the predicate carries a subquery instead, which is
                // written as is.
                GenerateSpaceAndFragmentIfNotNull(node.Subquery);
            }
        }

        /// <summary>
        /// Builds a query selecting the column from a table reference that shares the column's This
        /// and TableId values. The table's name is only the column's first identifier, so for a
        /// column a.b the table is named a.
        /// </summary>
        private void ConvertTo(ColumnReferenceExpression column, out ScalarSubquery subquery)
        {
            TableReferenceExpression table = new TableReferenceExpression
            {
                This = column.This,
                TableId = column.TableId,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            var identifier = column.MultiPartIdentifier.Identifiers.FirstOrDefault();
            if (identifier != null)
            {
                table.MultiPartIdentifier.Identifiers.Add(identifier);
            }

            QuerySpecification query = new QuerySpecification();

            FromClause from = new FromClause();
            from.TableReferences.Add(table);
            query.FromClause = from;

            // The original column node is placed in the select list itself, so the subquery
            // selects exactly the referenced column.
            var element = new SelectScalarExpression { Expression = column };

            query.SelectElements.Add(element);

            subquery = new ScalarSubquery { QueryExpression = query };
        }
    }
}
