/*
 * Short form of a template: Id, Owner, Code and Name, with Children as ShortDataSheetResource
 * items.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class ShortTemplateResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public IList<ShortDataSheetResource> Children { get; set; }
    }
}
