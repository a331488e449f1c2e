/*
 * Describes a template action: name, alias, optional ApplyTiming, Batch, Seq, Position and Style
 * settings, and its Nodes list of TemplateActionNodeResource items, each carrying its own Seq.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateActionResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public bool State { get; set; }
        public bool Reserve { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public int? ApplyTiming { get; set; }
        public bool Batch { get; set; }
        public int Seq { get; set; }
        public int Position { get; set; }
        public string Style { get; set; }
        public List<TemplateActionNodeResource> Nodes { get; set; }
    }
}
