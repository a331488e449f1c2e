/*
 * Describes one column of an information entry: a target field by id and names, an expression, a
 * uniqueness flag and its order.
 */
using Newtonsoft.Json;
namespace Renvevio.Resources
{
    public class InformationFieldResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }

        /// <summary>
        /// Newtonsoft does not serialize Expression; RawExpression carries it in JSON.
        /// </summary>
        [JsonIgnore]
        public string Expression { get; set; }
        public string RawExpression { get; set; }
        public int FieldId { get; set; }
        public string FieldName { get; set; }
        public string FieldNativeName { get; set; }
        public bool Unique { get; set; }
        public int Seq { get; set; }
    }
}
