/*
 * Accept reports whether a fragment is handled in a context; Translate turns that fragment into a
 * string.
 */
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IExpressionFragmentTranslator
    {
        bool Accept(SqlFragment fragment, ExpressionContext context);

        string Translate(SqlFragment fragment, ExpressionContext context);
    }
}
