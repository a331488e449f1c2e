using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.Interfaces;

namespace Renvevio.Infrastructure
{
    /// <summary>
    /// Builds the DbContext of the request's solution with the context builder of its database
    /// type (one IDbContextBuilder is registered per database part).
    /// </summary>
    public class DbContextFactory : IDbContextFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public DbContextFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// init gives the context that creates a new database; otherwise the working context,
        /// shared within the scope.
        /// </summary>
        public DbContext Create(bool init = false) => GetBuilder().Build(_serviceProvider, init);

        /// <summary>
        /// A new working context of its own, for work beside the scope's context.
        /// </summary>
        public DbContext Clone() => GetBuilder().Clone(_serviceProvider);

        private IDbContextBuilder GetBuilder()
        {
            var connection = _serviceProvider.GetRequiredService<ICurrentDbConnection>();
            var type = connection.Type;
            return _serviceProvider.GetServices<IDbContextBuilder>().FirstOrDefault(e => e.IsSupportDatabase(type))
                ?? throw new NotSupportedException($"No database part is registered for database type {type} of solution '{connection.Key}'.");
        }
    }
}
