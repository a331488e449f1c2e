/*
 * Translates every table-reference node into the name that the context's GetOrAddVariableBinding
 * returns for it, so the table is referenced through a bound variable; any other fragment yields
 * null.
 */
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    public class ExpressionTableTranslator : IExpressionFragmentTranslator
    {
        public bool Accept(SqlFragment fragment, ExpressionContext context)
        {
            return fragment is TableReferenceExpression;
        }

        public string Translate(SqlFragment fragment, ExpressionContext context)
        {
            string result = null;

            if (fragment is TableReferenceExpression systemVariable)
            {
                result = context.GetOrAddVariableBinding(systemVariable);
            }

            return result;
        }
    }

}
