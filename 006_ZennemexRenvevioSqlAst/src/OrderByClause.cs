/*
 * Ordered list of sort expressions, serialized under list with the XML type name OrderbyClause.
 * Serialized documents carry that name rather than the class name, so changing it changes the
 * format.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("OrderbyClause")]
    public class OrderByClause : SqlFragment
    {
        /// <summary>
        /// Readonly, so the list object lives as long as the clause; the setter only replaces its
        /// contents.
        /// </summary>
        private readonly List<ExpressionWithSortOrder> _orderByElements =
            new List<ExpressionWithSortOrder>();

        [XmlArray("list")]
        public List<ExpressionWithSortOrder> OrderByElements
        {
            get
            {
                return _orderByElements;
            }
            set
            {
                // Clearing first makes assignment a replacement, e.g. assigning three elements to
                // a clause holding two leaves exactly three; null leaves it empty.
                _orderByElements.Clear();
                if (value != null)
                {
                    _orderByElements.AddRange(value);
                }
            }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // Count is read once, so items added during the walk are skipped; every element must
            // be non-null.
            for (int i = 0, count = OrderByElements.Count; i < count; i++)
            {
                OrderByElements[i].Accept(visitor);
            }
            base.AcceptChildren(visitor);
        }
    }
}
