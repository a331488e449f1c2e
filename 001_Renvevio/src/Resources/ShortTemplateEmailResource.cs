/*
 * Lists a template email in brief by id, owner, name, state, order and an input parameter string.
 */
namespace Renvevio.Resources
{
    public class ShortTemplateEmailResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }

        public bool State { get; set; }
        public int Seq { get; set; }
        public string InputParam { get; set; }
    }
}
