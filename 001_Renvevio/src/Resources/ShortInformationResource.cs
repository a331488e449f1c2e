/*
 * Lists an information entry in brief by id, owner, name, order and state.
 */
namespace Renvevio.Resources
{
    public class ShortInformationResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
    }
}
