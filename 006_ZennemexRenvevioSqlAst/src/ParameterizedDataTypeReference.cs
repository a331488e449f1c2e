/*
 * Abstract data type reference carrying a list of literal parameters, serialized under p with the
 * XML type name ParamDataType. SqlDataTypeReference is registered as its subtype.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("ParamDataType")]
    [XmlInclude(typeof(SqlDataTypeReference))]
    public abstract class ParameterizedDataTypeReference : DataTypeReference
    {
        private readonly List<Literal> _parameters =
            new List<Literal>();

        [XmlArray("p")]
        public List<Literal> Parameters
        {
            get
            {
                return _parameters;
            }
            set
            {
                // Null empties the list; otherwise the elements are copied into the existing list.
                _parameters.Clear();
                if (value != null)
                {
                    _parameters.AddRange(value);
                }
            }
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // Unlike most nodes here, the base children come first and the parameters afterwards,
            // in list order; each parameter must be non-null.
            base.AcceptChildren(visitor);
            for (int i = 0, count = Parameters.Count; i < count; i++)
            {
                Parameters[i].Accept(visitor);
            }
        }
    }
}
