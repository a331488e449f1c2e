namespace Renvevio.Resources
{
    /// <summary>
    /// A user account. Password is sent back as a placeholder, never as the stored value.
    /// </summary>
    public class UserResource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string LoginName { get; set; }
        public string Password { get; set; }
        public int DeptId { get; set; }
        public string DeptName { get; set; }
        /// <summary>
        /// Ids of the departments from the root down to DeptId.
        /// </summary>
        public int[] DeptPath { get; set; }
        public int[] Permissions { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        public bool State { get; set; }
    }
}
