/*
 * Resolves a function call's name to an Id through the context's function mapping, ignoring case,
 * and stores the Id on the call.
 */
using System;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
  /// <summary>
  /// 为表达式中的函数调用查找相应的数据库函数定义的ID
  /// </summary>
  public class ExpressionFunctionCallResolver : IExpressionFragmentResolver
  {
    public ExpressionFunctionCallResolver()
    {
    }

    public bool Accept(SqlFragment fragment)
    {
      return fragment is FunctionCall;
    }

    public bool Resolve(SqlFragment fragment, ExpressionContext context)
    {
      var call = (FunctionCall) fragment;
      // 查找映射中函数定义的标识ID，
      call.FunctionId = context.FunctionMapping.
        Match(call.FunctionName.Value, StringComparison.OrdinalIgnoreCase);
      // Only an Id above zero counts as resolved; the Id is stored even when resolution fails.
      return call.FunctionId > 0;
    }
  }
}
