/*
 * Holds the table references of a FROM clause in a list the clause owns; the walk calls Accept on
 * each reference in list order before the base children.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// A fragment used to hold a set of tables in Translact-SQL in SELECT queries.
    /// </summary>
    [XmlType("FromClause")]
    public class FromClause : SqlFragment
    {
        /// <summary>
        /// A list of tables.
        /// </summary>
        private readonly List<TableReference> _tableReferences = new List<TableReference>();

        [XmlArray("list")]
        public List<TableReference> TableReferences
        {
            // Copies into the existing list instead of storing the argument; null empties it, so
            // TableReferences is never null.
            set
            {
                _tableReferences.Clear();
                if (value != null)
                {
                    _tableReferences.AddRange(value);
                }
            }

            get => _tableReferences;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
            {
                visitor.ExplicitVisit(this);
            }
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // The count is cached before the loop, so references added during the walk are not
            // visited, and each element must be non-null.
            for (int c = 0, f = TableReferences.Count; c < f; c++)
            {
                TableReferences[c].Accept(visitor);
            }

            base.AcceptChildren(visitor);
        }
    }
}
