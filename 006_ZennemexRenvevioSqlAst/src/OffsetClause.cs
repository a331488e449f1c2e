/*
 * Holds two optional scalar expressions, an offset and a fetch, serialized as elements offset and
 * fetch.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast;

[XmlType("OffsetClause")]
public class OffsetClause : SqlFragment
{
    private ScalarExpression _offsetExpression;

    private ScalarExpression _fetchExpression;

    [XmlElement("offset")] public ScalarExpression OffsetExpression
    {
        get { return _offsetExpression; }
        set { _offsetExpression = value; }
    }

    [XmlElement("fetch")] public ScalarExpression FetchExpression
    {
        get { return _fetchExpression; }
        set { _fetchExpression = value; }
    }

    public override void Accept(SqlFragmentVisitor visitor)
    {
        visitor?.ExplicitVisit(this);
    }

    public override void AcceptChildren(SqlFragmentVisitor visitor)
    {
        // Offset is visited before fetch, each skipped when null, then the base children.
        OffsetExpression?.Accept(visitor);
        FetchExpression?.Accept(visitor);
        base.AcceptChildren(visitor);
    }
}
