/*
 * Wraps a service of type T that is resolved from the current database context on first access to
 * Service and then cached for the lifetime of this wrapper.
 */
namespace Renvevio.Services
{
    using System;
    using Microsoft.EntityFrameworkCore;
    using Renvevio.Interfaces;

    public class InnerService<T> : IInnerService<T>
    {
        public InnerService(IServiceProvider serviceProvider, IDbContextProvider contextProvider)
        {
            _serviceProvider = serviceProvider;
            _contextProvider = contextProvider;
            // Lazy<T> in its default mode is thread-safe, so ServiceFactory runs at most once even
            // under concurrent first access.
            _serviceHolder = new Lazy<T>(ServiceFactory);
        }

        private T ServiceFactory()
        {
            return _contextProvider.Context.GetService<T>();
        }

        public T Service => _serviceHolder.Value;

        public IDbContextProvider ContextProvider => _contextProvider;

        private readonly IServiceProvider _serviceProvider;
        private readonly IDbContextProvider _contextProvider;
        private readonly Lazy<T> _serviceHolder;
    }
}
