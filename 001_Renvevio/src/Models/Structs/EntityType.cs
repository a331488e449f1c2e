namespace Renvevio.Models.Structs
{
    /// <summary>
    /// What a user listing under a permission is scoped by (UserPagingRequest.Type).
    /// </summary>
    public enum EntityType
    {
        // inferred: 0 is the default a request gets when it names only the permission.
        Department = 0,
        User = 1
    }
}
