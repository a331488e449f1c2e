using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Grammar rule: 
    /// bigint
    /// | numeric [ ( precision [ , scale ] ) ]
    /// | bit
    /// | smallint
    /// | decimal [ ( precision [ , scale ] ) ]
    /// | smallmoney
    /// | int
    /// | tinyint
    /// | money
    /// | float [ ( precision ) ]
    /// | real
    /// | date
    /// | datetimeoffset [ ( precision ) ]
    /// | datetime2 [ ( precision ) ]
    /// | smalldatetime
    /// | datetime
    /// | time [ ( precision ) ]
    /// | char [ ( length ) ]
    /// | varchar [ ( length ) ]
    /// | text
    /// | nchar [ ( length ) ]
    /// | nvarchar [ ( length ) ]
    /// | ntext
    /// | binary [ ( length ) ]
    /// | varbinary [ ( length ) ]
    /// | image
    /// | cursor
    /// | sql_variant
    /// | table
    /// | timestamp
    /// | uniqueidentifier
    /// | xml
    /// | geography
    /// | geometry
    /// | hierarchyid
    ///</summary>
    [XmlType("SqlDataTypeReference")]
    public class SqlDataTypeReference : ParameterizedDataTypeReference
    {
        /// <summary>
        /// Which of the grammar's built-in types this reference names; any precision, scale or
        /// length is held by the parameterized base.
        /// </summary>
        private SqlDataTypeOption _sqlDataTypeOption;

        [XmlElement("opt")]
        public SqlDataTypeOption SqlDataTypeOption 
        {
            get { return _sqlDataTypeOption; }
            set { _sqlDataTypeOption = value; }
        }
        
        /// <summary>
        /// A null visitor is ignored.
        /// </summary>
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
                visitor.ExplicitVisit(this);
        }

        /// <summary>
        /// Adds no children of its own, so only the base class's parameters are walked.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);

        }
    }
}
