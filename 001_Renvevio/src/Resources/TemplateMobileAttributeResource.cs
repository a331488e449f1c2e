/*
 * Mobile-related attributes of a template: its name, type and State, then the mobile switch, icon
 * id and Compressable flag, with Children as DataSheetResource items.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateMobileAttributeResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool State { get; set; }
        public bool MobileState { get; set; }
        public int MobileIconId { get; set; }
        public bool Compressable { get; set; }
        public IList<DataSheetResource> Children { get; set; }
    }
}
