/*
 * Abstract root of the scalar expression nodes; it adds no state, and AcceptChildren only defers
 * to the base. Its XmlInclude list names the subtypes the serializer must recognize under any
 * ScalarExpression-typed member, such as the offset and fetch of OffsetClause or the expr of
 * SelectScalarExpression.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("ScalarExpression")]
    [XmlInclude(typeof(BinaryExpression))]
    [XmlInclude(typeof(CaseExpression))]
    [XmlInclude(typeof(CastCall))]
    [XmlInclude(typeof(ColumnReferenceExpression))]
    [XmlInclude(typeof(ConvertCall))]
    [XmlInclude(typeof(FunctionCall))]
    [XmlInclude(typeof(IdentifierLiteral))]
    [XmlInclude(typeof(IntegerLiteral))]
    [XmlInclude(typeof(Literal))]
    [XmlInclude(typeof(NullLiteral))]
    [XmlInclude(typeof(ParenthesisExpression))]
    [XmlInclude(typeof(PrimaryExpression))]
    [XmlInclude(typeof(RealLiteral))]
    [XmlInclude(typeof(ScalarSubquery))]
    [XmlInclude(typeof(SearchedCaseExpression))]
    [XmlInclude(typeof(SimpleCaseExpression))]
    [XmlInclude(typeof(StringLiteral))]
    [XmlInclude(typeof(SystemVariable))]
    [XmlInclude(typeof(UnaryExpression))]
    [XmlInclude(typeof(ValueExpression))]
    [XmlInclude(typeof(VariableReference))]
    public abstract class ScalarExpression : SqlFragment
    {
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
