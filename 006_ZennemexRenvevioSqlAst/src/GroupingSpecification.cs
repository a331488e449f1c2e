/*
 * Abstract base for GROUP BY elements; XmlInclude lets XmlSerializer handle the expression and
 * composite subtypes when they are stored as this type, as in GroupByClause.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Represents an element in the GROUPBY clause.
    /// </summary>
    [XmlType("GroupSpecification")]
    [XmlInclude(typeof(ExpressionGroupingSpecification))]
    [XmlInclude(typeof(CompositeGroupingSpecification))]
    public abstract class GroupingSpecification : SqlFragment
    {
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
