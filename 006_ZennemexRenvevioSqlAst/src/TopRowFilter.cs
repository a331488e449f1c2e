/*
 * Holds a TOP clause as a scalar expression plus a Percent flag. Only the expression is a child
 * node, so AcceptChildren visits it when present and then defers to SqlFragment, which does
 * nothing.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Defines a TOP clause that could be added to a SELECT query.
    /// </summary>
    [XmlType("TopFilter")]
    public class TopRowFilter : SqlFragment
    {
        private ScalarExpression _expression;
        private bool _percent;

        
        [XmlElement("expr")]
        public ScalarExpression Expression 
        {
            get { return _expression; }
            set { _expression = value; }
        }
		
        /// <summary>
        /// A plain value stored beside the expression; a visitor sees it only by reading the node
        /// in ExplicitVisit.
        /// </summary>
        [XmlElement("percent")]
        public bool Percent 
        {
            get { return _percent; }
            set { _percent = value; }
        }

        
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
                visitor.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            if(Expression != null)
                Expression.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
