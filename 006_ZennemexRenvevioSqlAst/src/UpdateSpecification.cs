/*
 * UPDATE specification that adds an ordered list of SET clauses to the shared FROM and WHERE
 * parts.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("UpdateSpecification")]
    public class UpdateSpecification : UpdateDeleteSpecificationBase
    {
        /// <summary>
        /// Readonly: the setter replaces the contents and treats null as an empty list.
        /// </summary>
        private readonly List<SetClause> _setClauses = new List<SetClause>();

        [XmlArray("set")]
        public List<SetClause> SetClauses 
        {
            get { return _setClauses; }
            set { 
                _setClauses.Clear();
                if (value != null)
                    _setClauses.AddRange(value);
            }
        }
        
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
                visitor.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // Base runs first, so for UPDATE t SET a = 1 FROM t WHERE b = 2 the visitor reaches
            // FROM and WHERE before the SET clause.
            base.AcceptChildren(visitor);
            for (int index = 0, count = SetClauses.Count; index < count; index++)
            {
                SetClauses[index].Accept(visitor);
            }
        }
    }
}
