/*
 * Case expression whose branches are a list of searched when clauses, serialized under branch.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast;

[XmlType("SearchedCaseExpression")]
public class SearchedCaseExpression : CaseExpression
{
    private readonly List<SearchedWhenClause> _whenClauses = new List<SearchedWhenClause>();

    [XmlArray("branch")]
    public List<SearchedWhenClause> WhenClauses
    {
        get { return _whenClauses; }
        set
        {
            // Null empties the branch list; otherwise the branches are copied in the given order.
            _whenClauses.Clear();
            if (value != null)
            {
                _whenClauses.AddRange(value);
            }
        }
    }

    public override void Accept(SqlFragmentVisitor visitor)
    {
        visitor?.ExplicitVisit(this);
    }

    public override void AcceptChildren(SqlFragmentVisitor visitor)
    {
        // Branches are visited in list order before the base CaseExpression children; each branch
        // must be non-null.
        for (int i = 0, count = WhenClauses.Count; i < count; i++)
        {
            WhenClauses[i].Accept(visitor);
        }
        base.AcceptChildren(visitor);
    }
}
