/*
 * Abstract WHEN branch holding the THEN result shared by its subclasses. Its AcceptChildren visits
 * the THEN expression, and SimpleWhenClause visits its WHEN value before calling it, so the
 * condition is seen first.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Grammar rule: WHEN when_expression THEN result_expression
    /// </summary>
    [XmlType("WhenClause")]
    [XmlInclude(typeof(SimpleWhenClause))]
    [XmlInclude(typeof(SearchedWhenClause))]
    public abstract class WhenClause : SqlFragment
    {
        private ScalarExpression _thenExpression;

        
        [XmlElement("then")]
        public ScalarExpression ThenExpression 
        {
            get { return _thenExpression; }
            set { _thenExpression = value; }
        }
        
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            if(ThenExpression != null)
                ThenExpression.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
    
    
}
