using System.Collections.Generic;

namespace Renvevio.Resources
{
    /// <summary>
    /// A function group with its functions, as the formula editor lists them.
    /// </summary>
    public class NodeFunctionTypeResource
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public IList<NodeFunctionResource> Children { get; set; }
    }
}
