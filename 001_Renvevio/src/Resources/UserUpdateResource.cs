namespace Renvevio.Resources
{
    /// <summary>
    /// A user id with the state to set, for granting or revoking and for enabling or disabling.
    /// </summary>
    public class UserUpdateResource
    {
        public int Id { get; set; }
        public bool State { get; set; }
    }
}
