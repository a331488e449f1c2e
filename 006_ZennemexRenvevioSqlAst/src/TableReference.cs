/*
 * Abstract root for everything that can appear as a table source. The XmlInclude list registers
 * each derived type so XmlSerializer can handle them through properties typed as TableReference.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("TableReference")]
    [XmlInclude(typeof(TableReferenceWithAlias))]
    [XmlInclude(typeof(TableReferenceWithAliasAndColumns))]
    [XmlInclude(typeof(QueryDerivedTable))]
    [XmlInclude(typeof(QualifiedJoin))]
    [XmlInclude(typeof(JoinTableReference))]
    [XmlInclude(typeof(TableReferenceExpression))]
    public abstract class TableReference : SqlFragment
    {
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
