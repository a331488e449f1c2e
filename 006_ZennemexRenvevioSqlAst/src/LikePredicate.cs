/*
 * Boolean expression comparing two scalar expressions, with two integer token ids stored next to
 * them. NotDefined is computed from the stored not-token id, and only the two expressions are
 * visited as children.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast;

[XmlType("LikePredicate")]
public class LikePredicate : BooleanExpression
{
    private int _notTokenId;

    private int _likeTokenId;

    private ScalarExpression _firstExpression;

    private ScalarExpression _secondExpression;

    /// <summary>
    /// Token ids are plain ints, serialized as notId and likeId; AcceptChildren never visits them.
    /// </summary>
    [XmlElement("notId")] public int NotTokenId
    {
        get { return _notTokenId; }
        set { _notTokenId = value; }
    }

    [XmlElement("likeId")] public int LikeTokenId
    {
        get { return _likeTokenId; }
        set { _likeTokenId = value; }
    }

    /// <summary>
    /// Excluded from XML and recomputed from NotTokenId on each read, so it survives a round trip
    /// through the id alone; it is true only for these two exact values, and false for the default
    /// 0.
    /// </summary>
    [XmlIgnore] public bool NotDefined => _notTokenId == 99 || _notTokenId == 5008;

    [XmlElement("first")] public ScalarExpression FirstExpression
    {
        get { return _firstExpression; }
        set { _firstExpression = value; }
    }

    [XmlElement("second")] public ScalarExpression SecondExpression
    {
        get { return _secondExpression; }
        set { _secondExpression = value; }
    }

    public override void Accept(SqlFragmentVisitor visitor)
    {
        visitor?.ExplicitVisit(this);
    }

    public override void AcceptChildren(SqlFragmentVisitor visitor)
    {
        // First is visited before second, each skipped when null, and then the base children.
        FirstExpression?.Accept(visitor);
        SecondExpression?.Accept(visitor);
        base.AcceptChildren(visitor);
    }
}
