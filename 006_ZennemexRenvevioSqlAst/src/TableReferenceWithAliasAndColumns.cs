/*
 * Extends the aliased table source with a list of column names, which XmlElement writes as
 * repeated columns elements with no wrapper.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("TableReferenceAliasAndColumns")]
    [XmlInclude(typeof(QueryDerivedTable))]
    public abstract class TableReferenceWithAliasAndColumns : TableReferenceWithAlias
    {
        private List<Identifier> _columns = new List<Identifier>();

        [XmlElement("columns")]
        public List<Identifier> Columns 
        {
            get { return _columns; }
            // Copies into the existing list; null or an empty sequence leaves Columns empty.
            set { 
                _columns.Clear();
                if (value != null && value.Any())
                    _columns.AddRange(value);
            }
        }
        

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // Base first, so the alias is visited before the columns.
            base.AcceptChildren(visitor);
            for (int index = 0, count = Columns.Count; index < count; index++)
            {
                Columns[index].Accept(visitor);
            }
        }
    }
}
