/*
 * Concrete scalar expression that adds an optional collation identifier and registers nine
 * subtypes for XML. AcceptChildren visits the collation before the base children.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("PrimaryExpression")]
    [XmlInclude(typeof(CastCall))]
    [XmlInclude(typeof(ConvertCall))]
    [XmlInclude(typeof(FunctionCall))]
    [XmlInclude(typeof(CaseExpression))]
    [XmlInclude(typeof(SimpleCaseExpression))]
    [XmlInclude(typeof(SearchedCaseExpression))]
    [XmlInclude(typeof(ColumnReferenceExpression))]
    [XmlInclude(typeof(ValueExpression))]
    [XmlInclude(typeof(VariableReference))]
    public class PrimaryExpression : ScalarExpression
    {
        private Identifier _collation;

        /// <summary>
        /// Excluded from XML, so after a serializer round trip Collation is null even if it was set
        /// before.
        /// </summary>
        [XmlIgnore]
        public Identifier Collation
        {
            get
            {
                return _collation;
            }
            set
            {
                _collation = value;
            }
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // Collation is visited first and skipped when null; subclasses that call this base
            // before their own children therefore see it before those children.
            Collation?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
