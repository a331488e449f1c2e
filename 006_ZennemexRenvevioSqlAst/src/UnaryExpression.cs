/*
 * Scalar expression that applies an operator, chosen by UnaryExpressionType, to one operand.
 * Accept sends the node to the visitor's ExplicitVisit overload, and AcceptChildren visits the
 * operand and then the base.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Encapsulates a unary expression expression.
    /// </summary>
    [XmlType("UnaryExpression")]
    public class UnaryExpression : ScalarExpression
    {
        private UnaryExpressionType _unaryExpressionType;
        private ScalarExpression _expression;
        
        /// <summary>
        /// The operator is an enum value, not a node, so it is serialized as element op but never
        /// visited.
        /// </summary>
        [XmlElement("op")]
        public UnaryExpressionType UnaryExpressionType 
        {
            get { return _unaryExpressionType; }
            set { _unaryExpressionType = value; }
        }
        
        [XmlElement("scalar")]
        public ScalarExpression Expression 
        {
            get { return _expression; }
            set { _expression = value; }
        }
        
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if(visitor != null)
                visitor.ExplicitVisit(this);
        }
        
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            Expression?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
