/*
 * Pairs a service of type T with an IDbContextProvider.
 */
namespace Renvevio.Interfaces
{
    public interface IInnerService<T>
    {
        T Service { get; }

        IDbContextProvider ContextProvider { get; }
    }
}
