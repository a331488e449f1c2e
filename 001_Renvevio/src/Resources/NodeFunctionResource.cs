/*
 * A formula function and its parameters, held in Param as NodeFunctionParamResource entries;
 * NodeFunctionTypeResource groups these under Children for the formula editor's list.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    /// <summary>
    /// A formula function with its parameters.
    /// </summary>
    public class NodeFunctionResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Expression { get; set; }
        public string Name { get; set; }
        public string FunValue { get; set; }
        public string FunName { get; set; }
        public string Note { get; set; }
        public IList<NodeFunctionParamResource> Param { get; set; }
    }
}
