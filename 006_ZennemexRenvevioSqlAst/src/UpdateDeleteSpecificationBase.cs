/*
 * Shared part of UPDATE and DELETE specifications, holding optional FROM and WHERE clauses.
 * Derived classes call this AcceptChildren first, so the visit order is the base children, then
 * FROM, then WHERE, then whatever the subclass adds.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("UpdateDeleteSpecificationBase")]
    [XmlInclude(typeof(UpdateSpecification))]
    [XmlInclude(typeof(DeleteSpecification))]
    public abstract class UpdateDeleteSpecificationBase : DataModificationSpecification
    {
        private FromClause _fromClause;
        private WhereClause _whereClause;

        
        [XmlElement("from")]
        public FromClause FromClause 
        {
            get { return _fromClause; }
            set { _fromClause = value; }
        }
        

        
        [XmlElement("where")]
        public WhereClause WhereClause 
        {
            get { return _whereClause; }
            set { _whereClause = value; }
        }
        

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
            // Each clause is optional, and null ones are skipped.
            FromClause?.Accept(visitor);
            WhereClause?.Accept(visitor);
        }
    }
}
