using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Represents the HAVING clause in Transact-SQL.
    /// </summary>
    [XmlType("Having")]
    public class HavingClause : SqlFragment
    {
        private BooleanExpression _searchCondition;

        /// <summary>
        /// Gets the HAVING clause search condition.
        /// </summary>
        /// <value>
        /// The HAVING clause search condition.
        /// </value>
        [XmlElement("cond")]
        public BooleanExpression SearchCondition
        {
            get => _searchCondition;
            set => _searchCondition = value;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
            {
                visitor.ExplicitVisit(this);
            }
        }

        /// <summary>
        /// The condition is visited before the base walk. A HAVING with no condition visits nothing
        /// of its own.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            SearchCondition?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
