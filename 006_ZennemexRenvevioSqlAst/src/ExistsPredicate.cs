/*
 * Boolean node for EXISTS over a subquery; the subquery is visited before the base children, and a
 * null subquery is skipped.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("ExistsPredicate")]
    public class ExistsPredicate : BooleanExpression
    {
        /// <summary>
        /// Typed as ScalarSubquery, the same type InPredicate uses for its subquery form.
        /// </summary>
        private ScalarSubquery _subquery;

        /// <summary>
        /// Gets or sets the subquery.
        /// </summary>
        /// <value>
        /// The subquery.
        /// </value>
        [XmlElement("subquery")]
        public ScalarSubquery Subquery
        {
            get => _subquery;
            set => _subquery = value;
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
            Subquery?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
