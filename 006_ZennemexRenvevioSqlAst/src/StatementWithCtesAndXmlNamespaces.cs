/*
 * Abstract layer between SqlStatement and the concrete statement types. Its XmlInclude list lets
 * the serializer write and read those subclasses wherever this type is declared.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("StatementWithCtesAndXmlNamespaces")]
    [XmlInclude(typeof(SelectStatement))]
    [XmlInclude(typeof(UpdateStatement))]
    [XmlInclude(typeof(DeleteStatement))]
    [XmlInclude(typeof(DataModificationStatement))]
    public abstract class StatementWithCtesAndXmlNamespaces : SqlStatement
    {
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
