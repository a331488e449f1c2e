/*
 * Holds one field-to-field pairing of a template code, from FromField to DestField. RowState
 * starts at 2 and carries no NotMapped attribute.
 */
namespace Renvevio.DomainModels
{
    public class TemplateCodeNodeEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int FromField { get; set; }
        public int DestField { get; set; }
        public string DestFieldName { get; set; }
        public int Seq { get; set; }
        public int RowState { get; set; } = 2;
    }
}
