using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.Infrastructure;
using Renvevio.Postgre.Initialize;

namespace Renvevio.Postgre.Infrastructure
{
    /// <summary>
    /// Builds the PostgreSQL contexts from the caller's (scoped) service provider: the scope's
    /// PostgreInitializeContext when a database is being initialized, else its PostgreDbContext;
    /// Clone makes a further PostgreDbContext that the caller owns and disposes.
    /// </summary>
    public sealed class PostgreDbContextBuilder : PostgreDatabaseSupport, IDbContextBuilder
    {
        public DbContext Build(IServiceProvider serviceProvider, bool init)
        {
            return init
                ? serviceProvider.GetRequiredService<PostgreInitializeContext>()
                : (DbContext)serviceProvider.GetRequiredService<PostgreDbContext>();
        }

        public DbContext Clone(IServiceProvider serviceProvider)
        {
            return ActivatorUtilities.CreateInstance<PostgreDbContext>(serviceProvider);
        }
    }
}
