/*
 * Abstract base for DELETE and UPDATE statements; XmlInclude lets XmlSerializer handle both
 * subtypes through this base type.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("DataModifyStatement")]
    [XmlInclude(typeof(DeleteStatement))]
    [XmlInclude(typeof(UpdateStatement))]
    public abstract class DataModificationStatement : StatementWithCtesAndXmlNamespaces
    {
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
