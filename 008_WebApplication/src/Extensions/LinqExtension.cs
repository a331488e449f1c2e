using System;
using System.Linq.Expressions;

namespace WebApplication.Extensions
{
    public static class LinqExtension
    {
        /// <summary>
        /// Builds e => e.property op value, e.g. ("LoginName", "==", "admin"). The value is read from
        /// a holder object, as a captured variable would be, so EF Core sends it as a parameter.
        /// </summary>
        public static Expression<Func<T, bool>> BuildPredicate<T>(string property, string op, object value)
        {
            var parameter = Expression.Parameter(typeof(T), "e");
            var member = Expression.Property(parameter, property);
            var constant = Expression.Convert(Expression.Field(Expression.Constant(new ValueHolder { Value = value }), nameof(ValueHolder.Value)), member.Type);
            // Only the equality the log-in uses.
            Expression body = op == "==" ? Expression.Equal(member, constant) : throw new NotSupportedException(op);
            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }

        private sealed class ValueHolder
        {
            public object Value;
        }
    }
}
