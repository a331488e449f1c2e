/*
 * Holds one instance of each registered mapping class and hands out the mapping for a source and
 * destination type pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Interfaces;

namespace Renvevio.SortMapping
{
    /// <summary>
    /// The registered sort and filter mappings, one per source/destination pair.
    /// </summary>
    public class PropertyMappingContainer : IPropertyMappingContainer
    {
        private readonly List<IPropertyMapping> _mappings = new List<IPropertyMapping>();

        public void Register<T>() where T : IPropertyMapping, new()
        {
            // Registering the same class a second time is ignored.
            if (_mappings.Any(e => e.GetType() == typeof(T)))
            {
                return;
            }
            _mappings.Add(new T());
        }

        public IPropertyMapping Resolve<TSource, TDestination>()
        {
            // OfType also matches subclasses of PropertyMapping<TSource, TDestination>, so the
            // first match in registration order is returned.
            var mapping = _mappings.OfType<PropertyMapping<TSource, TDestination>>().FirstOrDefault();
            return mapping ?? throw new InvalidOperationException(
                $"No property mapping is registered for <{typeof(TSource).Name}, {typeof(TDestination).Name}>.");
        }
    }
}
