/*
 * Maps an optional FromField to an optional DestField, ordered by Seq; RowState starts at 2 unless
 * sent.
 */
namespace Renvevio.Resources
{
    public class TemplateCodeNodeResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int? FromField { get; set; }
        public int? DestField { get; set; }
        public string DestFieldName { get; set; }
        public int Seq { get; set; }
        public int RowState { get; set; } = 2;
    }
}
