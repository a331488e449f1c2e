/*
 * One target column of a write formula: the field it writes, with name and native name, an
 * expression exchanged only as RawExpression, and Unique and Match switches.
 */
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class WriteFormulaFieldResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        [JsonIgnore]
        public string Expression { get; set; }
        public string RawExpression { get; set; }
        public int FieldId { get; set; }
        public string FieldName { get; set; }
        public string FieldNativeName { get; set; }
        public bool Unique { get; set; }
        public bool Match { get; set; }
        public int Seq { get; set; }
    }
}
