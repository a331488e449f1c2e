using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// The name of a schema object, such as a data type: its parts in order, the object's own
    /// name last. It is visited as the MultiPartIdentifier it is.
    /// </summary>
    [XmlType("SchemaObjectName")]
    public class SchemaObjectName : MultiPartIdentifier
    {
    }
}
