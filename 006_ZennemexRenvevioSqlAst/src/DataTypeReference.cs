/*
 * Abstract base for data type references holding an optional SchemaObjectName; XmlInclude
 * registers the parameterized and SQL subtypes, and the name is visited before the base children.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("DataType")]
    [XmlInclude(typeof(ParameterizedDataTypeReference))]
    [XmlInclude(typeof(SqlDataTypeReference))]
    public abstract class DataTypeReference : SqlFragment
    {
        private SchemaObjectName _name;

        [XmlElement("name")]
        public SchemaObjectName Name
        {
            get => _name;
            set => _name = value;
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            _name?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
