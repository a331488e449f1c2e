/*
 * Turns a function call, whose FunctionId was set during resolution, into function name text for
 * the SQL by fetching the definition from the context's function mapping.
 */
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
  /// <summary>
  /// 表达式函数调用转化器
  /// 完成表达式内部函数的翻译，在DataFieldResolveProvider的组合模式中完成
  /// 映射最终的结果某个到相应的数据库函数上
  /// </summary>
  public class ExpressionFunctionCallTranslator : IExpressionFragmentTranslator
  {
    public ExpressionFunctionCallTranslator()
    {
    }

    public bool Accept(SqlFragment fragment, ExpressionContext context)
    {
      return fragment is FunctionCall;
    }

    public string Translate(SqlFragment fragment, ExpressionContext context)
    {
      string result = null;
      if (fragment is FunctionCall p)
      {
        DbFunctionObject function = context.FunctionMapping.GetFunction(p.FunctionId);
        if (function != null)
        {
          // The runtime helper's DelimitIdentifier is passed in, so the function object builds its
          // name with that helper's identifier delimiting.
          result = function.DelimitName(context.RuntimeSqlGenerationHelper.DelimitIdentifier);
        }
      }

      // Null when the fragment is not a call or its Id has no definition.
      return result;
    }
  }
}
