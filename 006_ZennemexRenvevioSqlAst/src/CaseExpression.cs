using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// The two CASE forms are subclasses. Both must stay in XmlInclude so properties typed
    /// CaseExpression round-trip them.
    /// </summary>
    [XmlType("CaseExpression")]
    [XmlInclude(typeof(SimpleCaseExpression))]
    [XmlInclude(typeof(SearchedCaseExpression))]
    public class CaseExpression : PrimaryExpression
    {
        private ScalarExpression _elseExpression;

        /// <summary>
        /// Gets or sets the “Else” part of the expression.
        /// </summary>
        /// <value>
        /// The else expression.
        /// </value>
        [XmlElement("else")]
        public ScalarExpression ElseExpression
        {
            get => _elseExpression;
            set => _elseExpression = value;
        }

        /// <summary>
        /// ELSE is visited after the base walk, so it comes last among this node's children. A null
        /// ELSE is skipped.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
            ElseExpression?.Accept(visitor);
        }
    }
}
