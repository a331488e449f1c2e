/*
 * A GROUP BY element built from one scalar expression, which is visited before the base children.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// This XML type name must stay distinct from GroupSpecification, the abstract base's name, for
    /// XmlSerializer to tell the two apart.
    /// </summary>
    [XmlType("GroupingSpecification")]
    public class ExpressionGroupingSpecification : GroupingSpecification
    {
        private ScalarExpression _expression;

        [XmlElement("expr")]
        public ScalarExpression Expression
        {
            get => _expression;
            set => _expression = value;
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
            Expression?.Accept(visitor);

            base.AcceptChildren(visitor);
        }
    }
}
