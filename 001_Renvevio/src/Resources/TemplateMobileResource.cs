/*
 * Full-form root of a template's mobile view: the same modes and subtitle as
 * ShortTemplateMobileResource, but History and Reports are TemplateMobileStyleResource items,
 * while Children still use ShortDataSheetMobileResource.
 */
using Renvevio.DomainModels;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateMobileResource
    {
        public int Id { get; set; }
        public bool MobileState { get; set; }
        public int MobileIconId { get; set; }
        public bool Compressable { get; set; }
        public int MobileDisplayMode { get; set; }
        public int MobileEntryMode { get; set; }
        public string MobileSubtitle { get; set; }
        public int MobileOpenMode { get; set; }
        public TemplateMobileStyleResource History { get; set; }
        public List<TemplateMobileStyleResource> Reports { get; set; }
        public List<ShortDataSheetMobileResource> Children { get; set; }
    }
}
