/*
 * Builds EF Core SqlFunctionExpression nodes for a domain SqlExpFunction using the exposed
 * ISqlExpressionFactory; the argument list is optional and defaults to null.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 函数表达式提供器
    /// </summary>
    public interface IExpressionFunctionCallProvider
    {
        ISqlExpressionFactory SqlExpressionFactory { get; }

        SqlFunctionExpression GetExpression(SqlExpFunction function, IReadOnlyList<SqlExpression> arguments = null);
    }
}
