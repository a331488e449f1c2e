using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Represents an IN predicate.
    /// </summary>
    [XmlType("InPredicate")]
    public class InPredicate : BooleanExpression
    {

        private List<ScalarExpression> _values = new List<ScalarExpression>();

        /// <summary>
        /// Only NOT token ids 99, 5008 and 5009 make NotDefined true. A 0 or any other id means a
        /// plain IN. NotDefined is not saved and is rebuilt from this id.
        /// </summary>
        private int _notTokenId;

        /// <summary>
        /// Stored as given. Nothing here reads the IN token id.
        /// </summary>
        private int _inTokenId;

        private ScalarExpression _expression;

        private ScalarSubquery _subquery;

        /// <summary>
        /// Gets or sets the token id for NOT.
        /// </summary>
        /// <value>
        /// The token id for NOT.
        /// </value>
        [XmlElement("notId")]
        public int NotTokenId
        {
            get => _notTokenId;
            set => _notTokenId = value;
        }

        /// <summary>
        /// Gets or sets the token id for IN.
        /// </summary>
        /// <value>
        /// The token id for IN.
        /// </value>
        [XmlElement("inId")]
        public int InTokenId
        {
            get => _inTokenId;
            set => _inTokenId = value;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is not.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is not; otherwise, <c>false</c>.
        /// </value>
        [XmlIgnore]
        public bool NotDefined => _notTokenId == 99 || _notTokenId == 5008 || _notTokenId == 5009;

        [XmlElement("expr")]
        public ScalarExpression Expression
        {
            set => _expression = value;
            get => _expression;
        }

        [XmlElement("subquery")]
        public ScalarSubquery Subquery
        {
            set => _subquery = value;
            get => _subquery;
        }

        [XmlArray("values")]
        public List<ScalarExpression> Values
        {
            // Null or empty input leaves Values empty. The owned list instance is never replaced.
            set
            {
                _values.Clear();

                if (value != null && value.Any())
                {
                    _values.AddRange(value);
                }
            }
            get => _values;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
            {
                visitor.ExplicitVisit(this);
            }
        }

        /// <summary>
        /// Visit order is tested expression, subquery, then listed values. Subquery and Values are
        /// separate fields, so a visitor may see both. A null value entry throws.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            Expression?.Accept(visitor);
            Subquery?.Accept(visitor);

            for (int c = 0, f = Values.Count; c < f; c++)
            {
                Values[c].Accept(visitor);
            }

            base.AcceptChildren(visitor);
        }
    }
}
