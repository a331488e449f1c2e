/*
 * Lists a data sheet in brief with its table and display names, type, hidden flag and
 * ShortDataFieldMobileResource children.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class ShortDataSheetMobileResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string TableName { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool Hide { get; set; }
        public IList<ShortDataFieldMobileResource> Children { get; set; }
    }
}
