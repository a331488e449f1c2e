/*
 * Describes a condition on a data field of a table and template: an expression with its parameter,
 * an alert type and message, where it applies and which action and operation it uses, and font
 * style flags and colors.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class DataFieldConditionResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int TableId { get; set; }
        public int TemplateId { get; set; }
        public string Name { get; set; }
        public bool State { get; set; }
        /// <summary>
        /// Newtonsoft skips Expression when reading and writing, so it stays null after
        /// deserializing unless code sets it; only RawExpression travels in JSON.
        /// </summary>
        [JsonIgnore]
        public string Expression { get; set; }
        public string RawExpression { get; set; }
        public int? Seq { get; set; }
        public string ExpressionParam { get; set; }
        public int AlertType { get; set; }
        public string AlertMessage { get; set; }
        public int ApplyPosition { get; set; }
        public int ActionId { get; set; }
        public int Operation { get; set; }
        public int Bold { get; set; }
        public int Italics { get; set; }
        public int UnderLine { get; set; }
        public string FontColor { get; set; }
        public string BackgroundColor { get; set; }
    }
}
