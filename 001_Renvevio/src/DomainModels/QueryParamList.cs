/*
 * Carries the parts of one query condition as plain properties: IntField, FieldExpression,
 * StringField, the operator as both text and number, and a string Value.
 */
namespace Renvevio.DomainModels
{
    public class QueryParamList
    {

        /// <summary>
        /// 单位id
        /// </summary>
        public int IntField { get; set; }

        public string FieldExpression { get; set; }

        public string StringField { get; set; }

        public string OperatorString { get; set; }

        public int Operator { get; set; }

        public string Value { get; set; }
    }
}
