using System;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.Interfaces;

namespace Renvevio.SqlServer.Infrastructure
{
    /// <summary>
    /// Hands out the singletons of the SQL Server internal service provider (connection builders,
    /// database model factory, provider factory …) to code that has no SQL Server context at hand.
    /// </summary>
    public sealed class SqlServerDbSingletonDependencies : SqlServerDatabaseSupport, IDbSingletonDependencies
    {
        private readonly IServiceProvider _serviceProvider;

        public SqlServerDbSingletonDependencies(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public T GetService<T>() => _serviceProvider.GetService<T>();
    }
}
