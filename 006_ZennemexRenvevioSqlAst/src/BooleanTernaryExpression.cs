using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// first [NOT] BETWEEN second AND third. The three ids record which keyword was written, so
    /// the text can be written back in the same language: NotId is 0 (no NOT), 99 (NOT) or 5008
    /// (不满足); BetweenId 14 (BETWEEN) or 5004 (介于); AndId 7 (AND) or 5002 (并且).
    /// </summary>
    [XmlType("BooleanTernaryExpression")]
    public class BooleanTernaryExpression : BooleanExpression
    {
        private int _notId;

        private int _betweenId;

        private int _andId;

        private ScalarExpression _firstExpression;

        private ScalarExpression _secondExpression;

        private ScalarExpression _thirdExpression;

        [XmlElement("notId")]
        public int NotId
        {
            get => _notId;
            set => _notId = value;
        }

        [XmlElement("betweenId")]
        public int BetweenId
        {
            get => _betweenId;
            set => _betweenId = value;
        }

        [XmlElement("andId")]
        public int AndId
        {
            get => _andId;
            set => _andId = value;
        }

        /// <summary>
        /// Read from NotId, as BooleanBinaryExpression reads And/Or from its TokenId: only 99 and
        /// 5008 give NotBetween.
        /// </summary>
        [XmlIgnore]
        public BooleanTernaryExpressionType TernaryExpressionType =>
            _notId == 99 || _notId == 5008 ? BooleanTernaryExpressionType.NotBetween : BooleanTernaryExpressionType.Between;

        [XmlElement("first")]
        public ScalarExpression FirstExpression
        {
            get => _firstExpression;
            set => _firstExpression = value;
        }

        [XmlElement("second")]
        public ScalarExpression SecondExpression
        {
            get => _secondExpression;
            set => _secondExpression = value;
        }

        [XmlElement("third")]
        public ScalarExpression ThirdExpression
        {
            get => _thirdExpression;
            set => _thirdExpression = value;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            FirstExpression?.Accept(visitor);
            SecondExpression?.Accept(visitor);
            ThirdExpression?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
