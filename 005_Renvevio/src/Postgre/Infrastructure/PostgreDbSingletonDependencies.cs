using System;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.Interfaces;

namespace Renvevio.Postgre.Infrastructure
{
    /// <summary>
    /// Hands out the singletons of the PostgreSQL internal service provider (provider factory,
    /// database model factory, SQL helpers …) to code that has no PostgreSQL context at hand.
    /// </summary>
    public sealed class PostgreDbSingletonDependencies : PostgreDatabaseSupport, IDbSingletonDependencies
    {
        private readonly IServiceProvider _serviceProvider;

        public PostgreDbSingletonDependencies(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public T GetService<T>() => _serviceProvider.GetService<T>();
    }
}
