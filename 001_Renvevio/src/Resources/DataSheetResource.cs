/*
 * Describes a data sheet: its table and display names, type, placement in the sheet with margins
 * and extension flags, range and alias, state, interval color option, validation option, and its
 * fields as DataFieldResource children.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class DataSheetResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string TableName { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string SheetName { get; set; }
        public bool Hide { get; set; }
        public bool Created { get; set; }
        public int ExtType { get; set; }
        public int LeftMargin { get; set; }
        public bool RightExt { get; set; }
        public int TopMargin { get; set; }
        public bool BottomExt { get; set; }
        public int Seq { get; set; }
        public string TableRange { get; set; }
        public string AreaAlias { get; set; }

        public bool State { get; set; }
        public bool IntervalActive { get; set; }
        public string IntervalColor { get; set; }
        public int ValidateOption { get; set; }
        /// <summary>
        /// RowState starts at 2 here, while DataSheetUpdateResource gives it no initializer and so
        /// starts at 0.
        /// </summary>
        public int RowState { get; set; } = 2;
        public IList<DataFieldResource> Children { get; set; }
    }
}
