namespace Renvevio.Resources
{
    /// <summary>
    /// Input for creating a user in department DeptId.
    /// </summary>
    public class UserAddResource
    {
        public string Name { get; set; }
        public string LoginName { get; set; }
        public string Password { get; set; }
        public int DeptId { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
    }
}
