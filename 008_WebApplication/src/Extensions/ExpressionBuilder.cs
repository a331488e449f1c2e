/*
 * Combines two predicate lambdas into one by rewriting the second's parameter to the first's, so
 * the result has a single parameter and a plain AndAlso body.
 */
using System;
using System.Linq.Expressions;

namespace WebApplication.Extensions
{
    /// <summary>
    /// Builds predicates step by step: True&lt;T&gt;() then .And(...), as one lambda EF Core can translate.
    /// </summary>
    public static class ExpressionBuilder
    {
        public static Expression<Func<T, bool>> True<T>() => e => true;

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var parameter = left.Parameters[0];
            // Right's own parameter is swapped for left's; without this the combined body would
            // refer to a parameter the new lambda does not declare, and EF Core could not
            // translate it.
            var body = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, body), parameter);
        }

        private sealed class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node) => node == _from ? _to : node;
        }
    }
}
