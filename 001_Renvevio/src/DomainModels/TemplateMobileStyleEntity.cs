/*
 * Top record of a mobile style. Its NotMapped Layouts list holds TemplateMobileLayoutEntity
 * blocks, which hold their own fields, forming a style, layout, field tree. Entity Framework does
 * not load that tree as part of this row.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Renvevio.DomainModels;

namespace Renvevio.DomainModels
{
    public class TemplateMobileStyleEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public int Type { get; set; }

        public int TableType { get; set; }

        public int RowNum { get; set; }

        public string TipName { get; set; }

        public string TableName { get; set; }

        [NotMapped]
        public List<TemplateMobileLayoutEntity> Layouts { get; set; }

        [NotMapped]
        public int RowState { get; set; } = 2;
    }
}
