/*
 * Top of the short mobile view tree for one template: display, entry and open modes and a
 * subtitle, then the History style and the Reports styles, each holding layouts that hold fields,
 * plus Children as ShortDataSheetMobileResource items.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class ShortTemplateMobileResource
    {
        public int Id { get; set; }
        public bool MobileState { get; set; }
        public int MobileIconId { get; set; }
        public bool Compressable { get; set; }
        public int MobileDisplayMode { get; set; }
        public int MobileEntryMode { get; set; }
        public string MobileSubtitle { get; set; }
        public int MobileOpenMode { get; set; }
        public ShortTemplateMobileStyleResource History { get; set; }
        public List<ShortTemplateMobileStyleResource> Reports { get; set; }
        public List<ShortDataSheetMobileResource> Children { get; set; }
    }
}
