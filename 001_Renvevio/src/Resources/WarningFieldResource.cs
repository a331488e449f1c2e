/*
 * One output column of a warning: the field id, name and type, its expression in plain and raw
 * form, an optional Seq and a SortOrder.
 */
namespace Renvevio.Resources
{
    public class WarningFieldResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int FieldId { get; set; }
        public string FieldName { get; set; }
        public int FieldType { get; set; }
        public string Expression { get; set; }
        public string RawExpression { get; set; }
        public int? Seq { get; set; }
        public int SortOrder { get; set; }
    }
}
