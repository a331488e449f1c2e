/*
 * Describes one layout block of a mobile style: the table it draws from, its title, column count,
 * horizontal and vertical border switches with their colours, image field and position, and the
 * Fields list of ShortTemplateMobileFieldResource items it renders.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class ShortTemplateMobileLayoutResource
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
        public List<ShortTemplateMobileFieldResource> Fields { get; set; }
    }
}
