/*
 * Translates any system-variable node, including one whose Id is None, into the name that the
 * context's GetOrAddVariableBinding returns for it. The value is therefore referenced through a
 * bound variable instead of being written in as a literal.
 */
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;


namespace Renvevio.Expressions
{
    /// <summary>
    /// 將系統內建變數轉譯為 C# 語法
    /// </summary>
    public class ExpressionSystemVariableTranslator : IExpressionFragmentTranslator
    {
        public bool Accept(SqlFragment fragment, ExpressionContext context)
        {
            return fragment is SystemVariable;
        }

        public string Translate(SqlFragment fragment, ExpressionContext context)
        {
            string result = null;

            if (fragment is SystemVariable systemVariable)
            {
                result = context.GetOrAddVariableBinding(systemVariable);
            }

            return result;
        }
    }

}
