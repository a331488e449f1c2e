/*
 * Abstract base for select-list elements with no state of its own; XmlInclude registers its two
 * concrete subtypes.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast;

[XmlType("SelectElement")]
[XmlInclude(typeof(SelectScalarExpression))]
[XmlInclude(typeof(SelectSetVariable))]
public abstract class SelectElement : SqlFragment
{
    public override void AcceptChildren(SqlFragmentVisitor visitor)
    {
        base.AcceptChildren(visitor);
    }
}
