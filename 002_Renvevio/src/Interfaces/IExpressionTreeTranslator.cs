/*
 * Translates a SqlFragment tree against an ExpressionContext, returning nothing directly.
 */
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 翻译器
    /// </summary>
    public interface IExpressionTreeTranslator
    {
        void Translate(SqlFragment tree, ExpressionContext context);
    }

}
