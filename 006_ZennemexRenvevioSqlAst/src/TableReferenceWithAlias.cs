/*
 * Abstract table source that adds an optional alias, written as element a under the XML type name
 * TableReferenceAlias.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("TableReferenceAlias")]
    [XmlInclude(typeof(TableReferenceWithAliasAndColumns))]
    [XmlInclude(typeof(QueryDerivedTable))]
    public abstract class TableReferenceWithAlias : TableReference
    {
        private Identifier _alias;
		/// <summary>
		/// The alias of a given table.
		/// </summary>
        [XmlElement("a")]
        public Identifier Alias 
        {
            get { return _alias; }
            set { _alias = value; }
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // The alias is visited before anything the base adds, and a null alias is skipped.
            Alias?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
