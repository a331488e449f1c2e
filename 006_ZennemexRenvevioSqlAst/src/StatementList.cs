/*
 * Top-level container that keeps parsed statements in order and lets a visitor walk them one by
 * one.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Holds a list of SQL statements.
    /// </summary>
    [XmlType("StatementList")]
    public class StatementList : SqlFragment
    {
        /// <summary>
        /// Readonly: the setter copies items into this same list instead of replacing it, and
        /// assigning null leaves the list empty.
        /// </summary>
        private readonly List<SqlStatement> _statements = new List<SqlStatement>();

        
        [XmlArray("list")]
        public List<SqlStatement> Statements 
        {
            get { return _statements; }
            set {
                _statements.Clear();
                if (value != null)
                    _statements.AddRange(value);
            }
        }

        
        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // The count is read once before the loop, so statements added while visiting are not
            // reached.
            for (int index = 0, count = _statements.Count; index < count; index++)
            {
                _statements[index].Accept(visitor);
            }
            base.AcceptChildren(visitor);
        }
    }
}
