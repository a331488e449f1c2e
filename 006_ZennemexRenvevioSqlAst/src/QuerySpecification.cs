using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// One SELECT ... FROM ... WHERE ... GROUP BY ... HAVING block. ORDER BY and OFFSET belong to
    /// the QueryExpression base.
    /// </summary>
    [XmlType("QuerySpecification")]
    public class QuerySpecification : QueryExpression
    {
        private UniqueRowFilter _uniqueRowFilter;

        private TopRowFilter _topRowFilter;

        private readonly List<SelectElement> _selectElements = new List<SelectElement>();

        private FromClause _fromClause;

        private WhereClause _whereClause;

        private GroupByClause _groupByClause;

        private HavingClause _havingClause;

        [XmlElement("unique")]
        public UniqueRowFilter UniqueRowFilter
        {
            get => _uniqueRowFilter;
            set => _uniqueRowFilter = value;
        }

        [XmlElement("top")]
        public TopRowFilter TopRowFilter
        {
            get => _topRowFilter;
            set => _topRowFilter = value;
        }

        /// <summary>
        /// The list object never changes: assigning copies the items in, and null empties it.
        /// So "new QuerySpecification { SelectElements = other.SelectElements }" copies the list.
        /// </summary>
        [XmlArray("select")]
        public List<SelectElement> SelectElements
        {
            get => _selectElements;
            set
            {
                if (ReferenceEquals(value, _selectElements))
                {
                    return;
                }

                _selectElements.Clear();
                if (value != null)
                {
                    _selectElements.AddRange(value);
                }
            }
        }

        [XmlElement("from")]
        public FromClause FromClause
        {
            get => _fromClause;
            set => _fromClause = value;
        }

        [XmlElement("where")]
        public WhereClause WhereClause
        {
            get => _whereClause;
            set => _whereClause = value;
        }

        [XmlElement("group")]
        public GroupByClause GroupByClause
        {
            get => _groupByClause;
            set => _groupByClause = value;
        }

        [XmlElement("having")]
        public HavingClause HavingClause
        {
            get => _havingClause;
            set => _havingClause = value;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        /// <summary>
        /// Visits the parts in the order SQL writes them, then ORDER BY and OFFSET from the base.
        /// Null parts are skipped.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            TopRowFilter?.Accept(visitor);
            for (int i = 0, count = _selectElements.Count; i < count; i++)
            {
                _selectElements[i].Accept(visitor);
            }

            FromClause?.Accept(visitor);
            WhereClause?.Accept(visitor);
            GroupByClause?.Accept(visitor);
            HavingClause?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
