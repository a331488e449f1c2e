/*
 * Abstract table reference holding two operand table references, serialized as elements first and
 * second. The XmlInclude lets the serializer accept QualifiedJoin wherever this type is declared.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast;

[XmlType("JoinTableReference")]
[XmlInclude(typeof(QualifiedJoin))]
public abstract class JoinTableReference : TableReference
{
    private TableReference _firstTableReference;

    private TableReference _secondTableReference;

    [XmlElement("first")] public TableReference FirstTableReference
    {
        get { return _firstTableReference; }
        set { _firstTableReference = value; }
    }

    [XmlElement("second")] public TableReference SecondTableReference
    {
        get { return _secondTableReference; }
        set { _secondTableReference = value; }
    }

    public override void AcceptChildren(SqlFragmentVisitor visitor)
    {
        // Visits first then second, skipping a null side, and only after both does the base class
        // visit its own children.
        FirstTableReference?.Accept(visitor);
        SecondTableReference?.Accept(visitor);
        base.AcceptChildren(visitor);
    }
}
