/*
 * Insert source made of row values plus an IsDefaultValues flag. It carries no XML attributes, so
 * any XML serialization uses the default member names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    public class ValuesInsertSource : InsertSource
    {
        private bool _isDefaultValues;

        /// <summary>
        /// Readonly: the setter copies items in, and null or an empty sequence leaves the list
        /// empty.
        /// </summary>
        private readonly List<RowValue> _rowValues = new List<RowValue>();

        /// <summary>
        /// Stored independently of RowValues; nothing here checks the two against each other.
        /// </summary>
        public bool IsDefaultValues 
        {
            get { return _isDefaultValues; }
            set { _isDefaultValues = value; }
        }

        public List<RowValue> RowValues
        {
            get { return _rowValues; }
            set {
                _rowValues.Clear();
                if(value != null && value.Any())
                    _rowValues.AddRange(value);
            }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            for (int index = 0, count = RowValues.Count; index < count; index++)
            {
                RowValues[index].Accept(visitor);
            }
            base.AcceptChildren(visitor);
        }
    }
}
