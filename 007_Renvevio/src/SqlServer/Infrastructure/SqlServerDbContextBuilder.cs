using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.Infrastructure;

namespace Renvevio.SqlServer.Infrastructure
{
    /// <summary>
    /// Builds the SQL Server contexts from the caller's (scoped) service provider: the scope's
    /// SqlServerInitializeContext when a database is being initialized, else its SqlServerDbContext;
    /// Clone makes a further SqlServerDbContext that the caller owns and disposes.
    /// </summary>
    public sealed class SqlServerDbContextBuilder : SqlServerDatabaseSupport, IDbContextBuilder
    {
        public DbContext Build(IServiceProvider serviceProvider, bool init)
        {
            return init
                ? serviceProvider.GetRequiredService<SqlServerInitializeContext>()
                : (DbContext)serviceProvider.GetRequiredService<SqlServerDbContext>();
        }

        public DbContext Clone(IServiceProvider serviceProvider)
        {
            return ActivatorUtilities.CreateInstance<SqlServerDbContext>(serviceProvider);
        }
    }
}
