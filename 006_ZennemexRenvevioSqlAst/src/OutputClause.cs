/*
 * Holds the select elements of an output clause in a readonly list whose contents the setter
 * replaces. AcceptChildren visits each element in order, then the base children.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast;

[XmlType("OutputClause")]
public class OutputClause : SqlFragment
{
    private readonly List<SelectElement> _selectColumns = new List<SelectElement>();

    public List<SelectElement> SelectColumns
    {
        get { return _selectColumns; }
        set
        {
            // Null empties the list; otherwise the elements are copied, so later changes to the
            // passed list do not reach this clause.
            _selectColumns.Clear();
            if (value != null)
            {
                _selectColumns.AddRange(value);
            }
        }
    }

    public override void Accept(SqlFragmentVisitor visitor)
    {
        visitor?.ExplicitVisit(this);
    }

    public override void AcceptChildren(SqlFragmentVisitor visitor)
    {
        // Count is cached before the loop, and each element must be non-null.
        for (int i = 0, count = SelectColumns.Count; i < count; i++)
        {
            SelectColumns[i].Accept(visitor);
        }
        base.AcceptChildren(visitor);
    }
}
