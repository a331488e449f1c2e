namespace Renvevio.Interfaces
{
    /// <summary>
    /// Environment repository: the data access of IRepositoryBase, under its own service.
    /// </summary>
    public interface IEnvironmentManager : IRepositoryBase
    {
    }
}
