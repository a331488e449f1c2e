/*
 * Primary expression holding a nested query expression, serialized as query.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast;

[XmlType("ScalarSubquery")]
public class ScalarSubquery : PrimaryExpression
{
    private QueryExpression _queryExpression;

    [XmlElement("query")]
    public QueryExpression QueryExpression
    {
        get { return _queryExpression; }
        set { _queryExpression = value; }
    }

    public override void Accept(SqlFragmentVisitor visitor)
    {
        visitor?.ExplicitVisit(this);
    }

    public override void AcceptChildren(SqlFragmentVisitor visitor)
    {
        // The inherited collation is visited before the query, which is skipped when null.
        base.AcceptChildren(visitor);
        QueryExpression?.Accept(visitor);
    }
}
