/*
 * Exposes mapped properties grouped under string keys, each key holding a list.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Renvevio.Interfaces
{
    public interface IPropertyMapping
    {
        Dictionary<string, List<MappedProperty>> MappingDictionary { get; }
    }
}
