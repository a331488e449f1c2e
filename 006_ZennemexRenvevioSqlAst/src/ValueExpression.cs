using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Defines a value (typically, the right hand side of a scalar expression).
    /// </summary>
    [XmlType("ValueExpression")]
    [XmlInclude(typeof(Literal))]
    [XmlInclude(typeof(SystemVariable))]
    [XmlInclude(typeof(NullLiteral))]
    [XmlInclude(typeof(GlobalVariableExpression))]
    [XmlInclude(typeof(VariableReference))]
    [XmlInclude(typeof(IntegerLiteral))]
    [XmlInclude(typeof(StringLiteral))]
    public class ValueExpression : PrimaryExpression
    {        
        /// <summary>
        /// Carries no children of its own; the XmlInclude list lets value subtypes be serialized
        /// through this type.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
