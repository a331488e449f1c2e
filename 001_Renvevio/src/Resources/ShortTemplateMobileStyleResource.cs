/*
 * One mobile style, used as History or as an entry of Reports in ShortTemplateMobileResource; its
 * Layouts list carries the layout blocks and their fields.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class ShortTemplateMobileStyleResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public int TableType { get; set; }
        public int RowNum { get; set; }
        public string TipName { get; set; }
        public string TableName { get; set; }
        public List<ShortTemplateMobileLayoutResource> Layouts { get; set; }
    }
}
