/*
 * Join table reference that adds a boolean search condition and a join type value, serialized as
 * cond and join.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("QualifiedJoin")]
    public class QualifiedJoin : JoinTableReference
    {
        private BooleanExpression _searchCondition;

        /// <summary>
        /// Stored and serialized but never visited, since AcceptChildren only passes fragments to
        /// the visitor.
        /// </summary>
        private QualifiedJoinType _qualifiedJoinType;

        [XmlElement("cond")]
        public BooleanExpression SearchCondition
        {
            get
            {
                return _searchCondition;
            }
            set
            {
                _searchCondition = value;
            }
        }

        [XmlElement("join")]
        public QualifiedJoinType QualifiedJoinType
        {
            get
            {
                return _qualifiedJoinType;
            }
            set
            {
                _qualifiedJoinType = value;
            }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // The base visits the first table, then the second, then its own base children, so the
            // search condition comes last; a null condition is skipped.
            base.AcceptChildren(visitor);
            SearchCondition?.Accept(visitor);
        }
    }
}
