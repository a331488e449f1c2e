/*
 * Carries only the id, owner, state and order fields that ControlResource also has.
 */
namespace Renvevio.Resources
{
    public class ControlUpdateResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
    }
}
