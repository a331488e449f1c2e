/*
 * Abstract base for set clauses with no state of its own; XmlInclude registers AssignmentSetClause
 * for the serializer.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("SetClause")]
    [XmlInclude(typeof(AssignmentSetClause))]
    public abstract class SetClause : SqlFragment
    {
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
