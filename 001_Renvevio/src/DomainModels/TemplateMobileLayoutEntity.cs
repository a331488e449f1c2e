/*
 * Describes one block of a mobile layout: its source table, title, column count, borders, image
 * field and positions. The NotMapped Fields list holds the TemplateMobileFieldEntity objects shown
 * in it and is not stored with the row.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplateMobileLayoutEntity : NotificationEntityBase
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

        /// <summary>
        /// ImgField is nullable, so a layout can have no image field.
        /// </summary>
        public int? ImgField { get; set; }

        public int ImgPosition { get; set; }

        public int Position { get; set; }

        public int TagPositionType { get; set; }

        [NotMapped]
        public List<TemplateMobileFieldEntity> Fields { get; set; }

        [NotMapped]
        public int RowState { get; set; } = 2;
    }
}
