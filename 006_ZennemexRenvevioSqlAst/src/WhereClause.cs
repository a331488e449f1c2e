/*
 * Wraps the boolean search condition of a WHERE clause. Accept passes the node to the visitor, and
 * AcceptChildren visits the condition when one is set and then SqlFragment's empty base, so the
 * condition is the only child reached.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Grammar rule: WHERE &lt;search_condition>
    /// </summary>
    [XmlType("WhereClause")]
    public class WhereClause : SqlFragment
    {
        private BooleanExpression _searchCondition;
        
        [XmlElement("cond")]
        public BooleanExpression SearchCondition 
        {
            get { return _searchCondition; }
            set { _searchCondition = value; }
        }
        
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
                visitor.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            SearchCondition?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
