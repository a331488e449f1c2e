/*
 * Abstract base for literal nodes: each subclass fixes LiteralType, while the literal's text is
 * kept as a string in element v whatever its type.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast;

[XmlType("Literal")]
public abstract class Literal : ValueExpression
{
    private string _value;

    public abstract LiteralType LiteralType { get; }

    [XmlElement("v")]
    public string Value
    {
        get { return _value; }
        set { _value = value; }
    }

    public override void AcceptChildren(SqlFragmentVisitor visitor)
    {
        base.AcceptChildren(visitor);
    }
}
