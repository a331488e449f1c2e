/*
 * Accept tests a SqlFragment; Resolve processes it against an ExpressionContext and returns a
 * bool.
 */
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 预解析器
    /// </summary>
    public interface IExpressionFragmentResolver
    {
        bool Accept(SqlFragment fragment);

        bool Resolve(SqlFragment fragment, ExpressionContext context);
    }
}
