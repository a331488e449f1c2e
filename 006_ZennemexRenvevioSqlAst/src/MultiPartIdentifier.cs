/*
 * Ordered list of Identifier nodes, reachable by index, through Count, or as the Identifiers list
 * serialized under list; SchemaObjectName is registered as a subtype. AcceptChildren visits each
 * identifier in order before the base children.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast;

[XmlType("MultiIdentifier")]
[XmlInclude(typeof(SchemaObjectName))]
public class MultiPartIdentifier : SqlFragment
{
    /// <summary>
    /// Readonly, so the list object never changes and a reference taken from the getter keeps
    /// seeing later updates.
    /// </summary>
    private readonly List<Identifier> _identifiers = new List<Identifier>();

    /// <summary>
    /// Indexes straight into the list, so an index outside 0 to Count-1 throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public Identifier this[int index]
    {
        get { return _identifiers[index]; }
        set { _identifiers[index] = value; }
    }

    public int Count => _identifiers.Count;

    [XmlArray("list")] public List<Identifier> Identifiers
    {
        get { return _identifiers; }
        // Copies the given elements into the existing list instead of keeping the caller's list;
        // null leaves it empty.
        set
        {
            _identifiers.Clear();
            if (value != null)
            {
                _identifiers.AddRange(value);
            }
        }
    }

    public override void Accept(SqlFragmentVisitor visitor)
    {
        visitor?.ExplicitVisit(this);
    }

    public override void AcceptChildren(SqlFragmentVisitor visitor)
    {
        // Every element must be non-null, since each is dereferenced.
        for (int i = 0, count = _identifiers.Count; i < count; i++)
        {
            _identifiers[i].Accept(visitor);
        }
        base.AcceptChildren(visitor);
    }
}
