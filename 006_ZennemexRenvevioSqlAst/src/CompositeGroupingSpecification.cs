/*
 * A GROUP BY element made of other grouping elements, held in a list the class owns; the walk
 * visits them in list order, then the base children.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("CompositeGrouping")]
    public class CompositeGroupingSpecification : GroupingSpecification
    {
        private readonly List<GroupingSpecification> _items = new List<GroupingSpecification>();

        [XmlArray("items")]
        public List<GroupingSpecification> Items
        {
            // Replaces the contents rather than the list instance, so a reference from the getter
            // stays valid; null leaves the list empty.
            set
            {
                _items.Clear();
                if (value != null)
                {
                    _items.AddRange(value);
                }
            }
            get => _items;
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
            // The count is read once, and elements are called without a null check, so the list
            // must hold no nulls.
            for (int c = 0, f = Items.Count; c < f; c++)
            {
                Items[c].Accept(visitor);
            }

            base.AcceptChildren(visitor);
        }
    }
}
