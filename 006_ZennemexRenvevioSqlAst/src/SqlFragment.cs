using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// A SQL structure representing a section of parsed SQL.
    /// </summary>
    [XmlType("Fragment")]
    [XmlInclude(typeof(ScalarExpression))]
    [XmlInclude(typeof(SelectElement))]
    public abstract class SqlFragment
    {
        /// <summary>
        /// Accepts the specified visitor.
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        public virtual void Accept(SqlFragmentVisitor visitor)
        {
        }

        /// <summary>
        /// Accepts the children.
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        public virtual void AcceptChildren(SqlFragmentVisitor visitor)
        {
        }
    }
}
