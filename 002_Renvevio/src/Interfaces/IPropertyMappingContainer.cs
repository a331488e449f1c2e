/*
 * Registers IPropertyMapping types that have parameterless constructors, and resolves one per
 * source and destination type pair.
 */
using System.Linq.Expressions;

namespace Renvevio.Interfaces
{
    public interface IPropertyMappingContainer
    {
        void Register<T>() where T : IPropertyMapping, new();

        IPropertyMapping Resolve<TSource, TDestination>();   
    }
}
