/*
 * Lists a template action in brief: id, owner, name and alias, a type and apply timing, batch,
 * state and reserve flags, order, position and a style string.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renvevio.Resources
{
    public class ShortTemplateActionResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        
        public string Alias { get; set; }

        public int Type { get; set; }

        public int ApplyTiming { get; set; }
        public bool Batch{ get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
        public bool Reserve { get; set; }
        public int Position { get; set; }
        public string Style { get; set; }
    }
}
