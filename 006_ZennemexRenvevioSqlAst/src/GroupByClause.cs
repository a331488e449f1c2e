/*
 * Owns the ordered list of grouping elements in a GROUP BY clause. Elements can be composites that
 * hold further elements, so the walk, which visits them in list order before the base children,
 * can recurse.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Represents a GROUPBY clause Translate-SQL
    /// </summary>
    [XmlType("GroupbyClause")]
    public class GroupByClause : SqlFragment
    {
        private readonly List<GroupingSpecification> _groupingSpecifications = new List<GroupingSpecification>();

        [XmlArray("list")]
        public List<GroupingSpecification> GroupingSpecifications
        {
            // Copies into the existing list; null empties it, so the getter never returns null.
            set
            {
                _groupingSpecifications.Clear();
                if (value != null)
                {
                    _groupingSpecifications.AddRange(value);
                }
            }
            get => _groupingSpecifications;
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
            // Elements are called without a null check, so the list must hold no nulls.
            for (int c = 0, f = GroupingSpecifications.Count; c < f; c++)
            {
                GroupingSpecifications[c].Accept(visitor);
            }

            base.AcceptChildren(visitor);
        }
    }
}
