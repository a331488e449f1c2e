/*
 * XML-serializable holder of optional WHERE and HAVING boolean expressions and a SQL fragment;
 * IsNullable writes null members as nil elements instead of leaving them out.
 */
using Zennemex.Renvevio.Sql.Ast;
using System.Xml.Serialization;

namespace Renvevio.DomainModels
{
    [XmlType("SqlExpressions")]
    public class SqlExpressions
    {
        [XmlElement("where", IsNullable = true)]
        public BooleanExpression Where { get; set; }

        [XmlElement("having", IsNullable = true)]
        public BooleanExpression Having { get; set; }

        [XmlElement("fragment", IsNullable = true)]
        public SqlFragment Fragment { get; set; }
    }
}
