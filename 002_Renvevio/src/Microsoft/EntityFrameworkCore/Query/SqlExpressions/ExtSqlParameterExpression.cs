/*
 * Models a named database parameter as a SQL fragment whose text is the name with an "@" prefix.
 * Print and Sql produce the same text, and equality and hashing look only at the base and the
 * name.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;

namespace Microsoft.EntityFrameworkCore.Query.SqlExpressions
{
    /// <summary>
    ///     An expression that represents a reference to a database parameter in a SQL query.
    /// </summary>
    public class ExtSqlParameterExpression : SqlFragmentExpression
    {
        /// <summary>
        /// The base gets an empty string; Sql is overridden below, so the SQL text comes from Name
        /// rather than the base.
        /// </summary>
        public ExtSqlParameterExpression(string name, RelationalTypeMapping typeMapping, bool detach = false)
            : base(string.Empty)
        {
            Name = name;
            TypeMapping = typeMapping;
            IsDetach = detach;
        }

        public bool IsDetach { get; }

        public string Name { get; }

        public override RelationalTypeMapping TypeMapping { get; }

        public override string Sql => "@" + Name;
        protected override Expression VisitChildren(ExpressionVisitor visitor) => this;

        public override void Print(ExpressionPrinter expressionPrinter)
            => expressionPrinter.Append("@" + Name);

        public override bool Equals(object obj)
            => obj != null
                && (ReferenceEquals(this, obj)
                    || obj is ExtSqlParameterExpression sqlExpression
                    && Equals(sqlExpression));

        /// <summary>
        /// IsDetach and TypeMapping are not compared, so two parameters with the same name but
        /// different mappings or detach flags count as equal.
        /// </summary>
        private bool Equals(ExtSqlParameterExpression sqlParameterExpression)
            => base.Equals(sqlParameterExpression)
                && string.Equals(Name, sqlParameterExpression.Name);

        public override int GetHashCode()
            => HashCode.Combine(base.GetHashCode(), Name);
    }
}
