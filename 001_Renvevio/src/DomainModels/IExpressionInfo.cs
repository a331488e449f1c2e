/*
 * A contract for an expression with nested relation and column expressions. Its parts are read as
 * strings or as AST bytes through Try methods keyed by ExpressionPart.
 */
using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    public interface IExpressionInfo
    {
        IExpressionPackage AstPackage();

        IReadOnlyList<IExpressionInfo> Relations();

        IReadOnlyList<IExpressionInfo> Columns();

        bool TryGetStringExpression(ExpressionPart part, out string s);

        bool TryGetAstExpression(ExpressionPart part, out byte[] value);

        void SetAstExpression(ExpressionPart part, byte[] value);

        void SetFrontExpression(string expr, string param, string reference);
    }
}
