/*
 * Holds one field pairing of a hyperlink. Unlike the connection node, FromField is nullable;
 * DestFieldName and RowState are unmapped, and RowState starts at 2.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplateHyperLinkNodeEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public int? FromField { get; set; }

        public int DestField { get; set; }

        public int Seq { get; set; }


        [NotMapped]
        public string DestFieldName { get; set; }
        
        [NotMapped]
        public int RowState { get; set; } = 2;
    }
}
