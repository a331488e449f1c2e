/*
 * Models a column reference inside a SQL expression tree as a fragment with no SQL text of its
 * own. It keeps the column's name, its owning table and two integer ids, and prints itself as
 * "alias.name". Equality and hashing use the name, the table and the nullability flag but not the
 * ids, so two instances that differ only in ColumnId or NormalizedId compare equal.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;

namespace Microsoft.EntityFrameworkCore.Query.SqlExpressions
{
    /// <summary>
    ///     An expression that represents a reference to a column in a SQL query.
    /// </summary>
    public class ExtSqlColumnExpression : SqlFragmentExpression
    {
        /// <summary>
        /// The base receives an empty string, so the fragment carries no SQL text; Print builds the
        /// visible form from Table and Name.
        /// </summary>
        public ExtSqlColumnExpression(
            int id,
            string name,
            TableExpressionBase table, int normalizedId = 0, RelationalTypeMapping typeMapping = null)
            : base(string.Empty)
        {
            ColumnId = id;
            Name = name;
            Table = table;
            NormalizedId = normalizedId;
            TypeMapping = typeMapping;
        }

        public int ColumnId { get; }

        public int NormalizedId { get; }

        public string Name { get; }

        public TableExpressionBase Table { get; }

        public bool IsNullable { get; }
        public override RelationalTypeMapping TypeMapping { get; }
        /// <summary>
        /// Returning itself makes visitors treat the column as a leaf, so a rewrite pass never
        /// rebuilds or descends into it.
        /// </summary>
        protected override Expression VisitChildren(ExpressionVisitor visitor) => this;

        public override void Print(ExpressionPrinter expressionPrinter)
        {
            // With a table alias "t" and name "Id" this prints "t.Id"; Table must be non-null or
            // the Alias read throws.
            expressionPrinter.Append(Table.Alias).Append(".");
            expressionPrinter.Append(Name);
        }

        public override bool Equals(object obj)
            => obj != null
                && (ReferenceEquals(this, obj)
                    || obj is ExtSqlColumnExpression sqlExpression
                    && Equals(sqlExpression));

        /// <summary>
        /// Table is compared through its own Equals, so two columns count as the same only if their
        /// tables also compare equal.
        /// </summary>
        private bool Equals(ExtSqlColumnExpression columnExpression)
            => base.Equals(columnExpression)
                && string.Equals(Name, columnExpression.Name)
                && Table.Equals(columnExpression.Table)
                && IsNullable == columnExpression.IsNullable;

        public override int GetHashCode()
            => HashCode.Combine(base.GetHashCode(), Name, Table, IsNullable);
    }
}
