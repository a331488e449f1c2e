/*
 * Input for changing only a warning's State and Seq by Id.
 */
namespace Renvevio.Resources
{
    public class WarningUpdateResource
    {
        public int Id { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
    }
}
