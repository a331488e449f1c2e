/*
 * Describes one column of a query formula: an expression with an operator code, a target field by
 * id and names, a lock flag, ordering and a type.
 */
using System;
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class QueryFormulaFieldResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }

        /// <summary>
        /// Newtonsoft ignores Expression; RawExpression carries the text in JSON.
        /// </summary>
        [JsonIgnore]
        public string Expression { get; set; }
        public string RawExpression { get; set; }
        public int Operator { get; set; }
        public int FieldId { get; set; }
        public string FieldName { get; set; }
        public string FieldNativeName { get; set; }
        public bool Lock { get; set; }
        public int OrderBy { get; set; }
        public int Seq { get; set; }
        public int Type { get; set; }
    }
}
