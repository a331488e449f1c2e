using System.Collections.Generic;

namespace Renvevio.Resources
{
    /// <summary>
    /// A named set of variables bound to API calls.
    /// </summary>
    public class BindingEnvironmentResource
    {
        public long Id { get; set; }
        public long? ParentId { get; set; }
        public bool State { get; set; }
        public string Name { get; set; }
        public IList<BindingVariableResource> Variables { get; set; }
    }
}
