using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;

namespace Microsoft.EntityFrameworkCore.Query.SqlExpressions
{
    /// <summary>
    ///     An expression that represents a table in a SQL query.
    /// </summary>
    public class ExtSqlTableExpression : FromSqlExpression
    {
        /// <summary>
        /// Name is passed as the FROM SQL text with null arguments, so Name doubles as the table
        /// name and Sql.
        /// </summary>
        public ExtSqlTableExpression(
            int id,
            string name,
            string alias)
            : base(name, null, alias)
        {
            TableId = id;
        }

        public int TableId { get; }

        /// <summary>
        ///     The table name in the store.
        /// </summary>
        public string Name => Sql;

        public override void Print(ExpressionPrinter expressionPrinter)
        {
            expressionPrinter.Append(Name).Append(" AS ").Append(Alias);
        }

        /// <summary>
        /// Equality is by reference only, so two tables with the same name and alias stay distinct.
        /// </summary>
        public override bool Equals(object obj)
            => obj != null
                && ReferenceEquals(this, obj);

        public override int GetHashCode()
            => HashCode.Combine(base.GetHashCode(), Name);
    }
}
