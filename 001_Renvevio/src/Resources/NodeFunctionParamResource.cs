/*
 * A formula function parameter, held in NodeFunctionResource.Param lists.
 */
namespace Renvevio.Resources
{
    public class NodeFunctionParamResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
    }
}
