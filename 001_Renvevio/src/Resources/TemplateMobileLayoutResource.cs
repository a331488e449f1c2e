/*
 * Full-form layout block of a mobile style, matching ShortTemplateMobileLayoutResource property
 * for property except that Fields holds TemplateMobileFieldResource items with the full field
 * data. It sets the table, title, column count, borders and image placement for that block.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateMobileLayoutResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int TableId { get; set; }
        public string Title { get; set; }
        public string TableName { get; set; }
        public int Seq { get; set; }
        public int FieldColNum { get; set; }
        public bool HorBorder { get; set; }
        public string HorBorderColor { get; set; }
        public bool VerBorder { get; set; }
        public string VerBorderColor { get; set; }
        public int ImgField { get; set; }
        public string ImgPosition { get; set; }
        public string Position { get; set; }
        public int TagPositionType { get; set; }
        public List<TemplateMobileFieldResource> Fields { get; set; }
    }
}
