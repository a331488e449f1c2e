namespace Renvevio.Resources
{
    /// <summary>
    /// A user's mail account: sender name, address and password.
    /// </summary>
    public class EmailResource
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Password { get; set; }
    }
}
