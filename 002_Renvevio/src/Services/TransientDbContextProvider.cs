/*
 * Supplies one DbContext per provider instance, cloned from the registered IDbContextFactory the
 * first time Context is read. Dispose and DisposeAsync release that context only if it was created
 * and the provider is not yet disposed, then mark the provider disposed. After that, reading
 * Context throws ObjectDisposedException.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class TransientDbContextProvider : ITransientDbContextProvider
    {
        private readonly Lazy<DbContext> _currentContext;
        private bool _disposed;

        public TransientDbContextProvider(IServiceProvider serviceProvider)
        {
            // Resolving the factory is deferred to the first read, so a provider whose Context is
            // never used never clones.
            _currentContext = new Lazy<DbContext>(() => serviceProvider.GetService<IDbContextFactory>().Clone());
        }

        public DbContext Context
        {
            get
            {
                CheckDisposed();
                return _currentContext.Value;
            }
        }

        public void Dispose()
        {
            if (!_disposed && _currentContext.IsValueCreated)
            {
                _currentContext.Value.Dispose();
            }
            _disposed = true;
        }

        public ValueTask DisposeAsync()
        {
            // When there is nothing to dispose, a completed ValueTask is returned. The flag is set
            // before the caller awaits the returned task.
            var context = !_disposed && _currentContext.IsValueCreated ? _currentContext.Value.DisposeAsync() : new ValueTask(Task.CompletedTask);
            _disposed = true;
            return context;
        }

        [DebuggerStepThrough]
        private void CheckDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(_currentContext.Value.GetType().Name, "Cloned DbContext has been disposed");
            }
        }
    }
}
