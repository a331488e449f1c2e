using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Defines a SQL Statement.
    /// </summary>
    [XmlType("SqlStatement")]
    [XmlInclude(typeof(SelectStatement))]
    [XmlInclude(typeof(UpdateStatement))]
    [XmlInclude(typeof(DeleteStatement))]
    [XmlInclude(typeof(DataModificationStatement))]
    [XmlInclude(typeof(StatementWithCtesAndXmlNamespaces))]
    public abstract class SqlStatement : SqlFragment
    {
        /// <summary>
        /// Accepts the children.
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // Statements add no children at this level; derived statements visit their own parts.
            base.AcceptChildren(visitor);
        }
    }
}
