using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// This class represents a CALL target in the AST.
    /// </summary>
    [XmlType("CallTarget")]
    [XmlInclude(typeof(MultiPartIdentifierCallTarget))]
    public abstract class CallTarget : SqlFragment
    {
        /// <summary>
        /// Every subclass must be listed in XmlInclude on this type to serialize through a
        /// CallTarget property.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
