/*
 * Holds a name with an optional Id that may stay null.
 */
namespace Renvevio.DomainModels
{
    public class WorkFlowActivityAttribute
    {
        public int? Id { get; set; }
        public string Name { get; set; }
    }
}
