/*
 * Creates a DbContext from a service provider with an init flag, or clones one, and also reports
 * database support.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Renvevio.Infrastructure
{
    public interface IDbContextBuilder : IDatabaseProvider
    {
        DbContext Build(IServiceProvider serviceProvider, bool init);

        DbContext Clone(IServiceProvider serviceProvider);
    }
}
