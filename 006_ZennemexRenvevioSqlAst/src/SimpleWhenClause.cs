/*
 * Holds the value that a simple CASE compares its input against, while the THEN result lives on
 * the WhenClause base. AcceptChildren visits the WHEN value first and then calls the base, which
 * visits the THEN expression, so a visitor sees them in source order.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Grammar rule: WHEN when_expression THEN result_expression
    /// </summary>
    [XmlType("SimpleWhenClause")]
    public class SimpleWhenClause : WhenClause
    {
        private ScalarExpression _whenExpression;
        
        [XmlElement("when")]
        public ScalarExpression WhenExpression 
        {
            get { return _whenExpression; }
            set { _whenExpression = value; }
        }
        
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
                visitor.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            if(WhenExpression != null)
                WhenExpression.Accept(visitor);
            base.AcceptChildren(visitor);

        }
    }
    
    
}
