/*
 * Builds SQL function expressions for built-in expression functions through the EF Core
 * SqlExpressionFactory. The base class handles only COUNT(*), and GetExpression is virtual so
 * subclasses can add more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
  public class ExpressionFunctionCallProvider : IExpressionFunctionCallProvider
  {
    protected readonly Type IntType = typeof(int);
    protected readonly Type BoolType = typeof(bool);
    protected readonly Type DateTimeType = typeof(DateTime);

    /// <summary>
    /// Looked up from the factory on each access and not cached.
    /// </summary>
    protected RelationalTypeMapping IntTypeMapping => SqlExpressionFactory.FindMapping(IntType);

    public ISqlExpressionFactory SqlExpressionFactory { get; }

    /// <summary>
    /// Protected, so only derived classes can create a provider.
    /// </summary>
    protected ExpressionFunctionCallProvider(ISqlExpressionFactory sqlExpressionFactory)
    {
      SqlExpressionFactory = sqlExpressionFactory;
    }

    /// <summary>
    /// 内置聚合和聚合运算，返回空这只SQL表达值中的各个值直接执行聚合运算
    /// </summary>
    public virtual SqlFunctionExpression GetExpression(SqlExpFunction function,
      IReadOnlyList<SqlExpression> arguments)
    {
      if (function == SqlExpFunction.CountAsterisk)
      {
        // Produces COUNT(*) with an int result; a single "*" fragment is its only argument.
        return SqlExpressionFactory.Function("COUNT",
          Enumerable.Repeat(SqlExpressionFactory.Fragment("*"), 1),
          IntType, IntTypeMapping);
      }

      // Any other function yields null.
      return null;
    }
  }
}
