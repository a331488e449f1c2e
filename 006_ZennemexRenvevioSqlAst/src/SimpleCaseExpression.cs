/*
 * Models a simple CASE that compares one input expression against a series of WHEN values. In XML,
 * the input is written under "input" and the clauses under a "branch" array. Visiting takes two
 * steps: Accept hands the node itself to the visitor through ExplicitVisit, and AcceptChildren
 * walks the input, then each WHEN clause in list order, then the base class.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Grammar rule: 
    ///
    /// CASE input_expression
    ///   WHEN when_expression THEN result_expression
    ///   [ ...n ]
    /// [ ELSE else_result_expression ]
    ///END 
    /// </summary>
    [XmlType("SimpleCaseExpression")]
    public class SimpleCaseExpression : CaseExpression
    {
        /// <summary>
        /// Starts as an empty list, so a freshly built node can be walked with no clauses.
        /// </summary>
        private List<SimpleWhenClause> _whenClauses = new List<SimpleWhenClause>();
        private ScalarExpression _inputExpression;

        
        [XmlElement("input")]
        public ScalarExpression InputExpression 
        {
            get { return _inputExpression; }
            set { _inputExpression = value; }
        }
		
        [XmlArray("branch")]
        public List<SimpleWhenClause> WhenClauses
        {
            get { return _whenClauses; }
            set { _whenClauses = value; }
        }
        
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
                visitor.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            if(InputExpression != null)
                InputExpression.Accept(visitor);

            for (int index = 0, count = WhenClauses.Count; index < count; index++)
            {
                WhenClauses[index].Accept(visitor);
            }
            base.AcceptChildren(visitor);
        }
    }
    
    
}
