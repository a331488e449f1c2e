namespace Renvevio.Resources
{
    /// <summary>
    /// One user row read from an import sheet. RoleName may list several roles separated by
    /// commas.
    /// </summary>
    public class UserImportResource
    {
        public int DeptId { get; set; }
        public string DeptName { get; set; }
        public string Name { get; set; }
        public string LoginName { get; set; }
        public string Password { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        public string RoleName { get; set; }
    }
}
