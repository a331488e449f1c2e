namespace Renvevio.Resources
{
    /// <summary>
    /// A linked server as listed, without its login details.
    /// </summary>
    public class ShortLinkServerResource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public int Type { get; set; }
        public bool State { get; set; }
    }
}
