/*
 * Carries a strategy's id, parent id, order and name.
 */
namespace Renvevio.Resources
{
    public class StrategyUpdateResource
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
    }

}
