/*
 * Carries the editable parts of a data sheet together with its field list, a subset of the
 * DataSheetResource properties.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class DataSheetUpdateResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }

        public string Name { get; set; }
        public string SheetName { get; set; }
        public int ExtType { get; set; }
        public int LeftMargin { get; set; }
        public bool RightExt { get; set; }
        public int TopMargin { get; set; }
        public bool BottomExt { get; set; }
        public string TableRange { get; set; }
        public string AreaAlias { get; set; }
        public bool State { get; set; }
        /// <summary>
        /// With no initializer, an omitted RowState deserializes as 0, not the 2 that
        /// DataSheetResource and DataFieldResource start with.
        /// </summary>
        public int RowState { get; set; }

        public IList<DataFieldResource> Children { get; set; }
    }
}
