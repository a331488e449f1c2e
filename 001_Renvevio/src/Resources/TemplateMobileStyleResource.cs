/*
 * Full-form mobile style, used as History or a Reports entry of TemplateMobileResource; Layouts
 * holds TemplateMobileLayoutResource blocks.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateMobileStyleResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public int TableType { get; set; }
        public int RowNum { get; set; }
        public string TipName { get; set; }
        public string TableName { get; set; }
        public List<TemplateMobileLayoutResource> Layouts { get; set; }
    }
}
