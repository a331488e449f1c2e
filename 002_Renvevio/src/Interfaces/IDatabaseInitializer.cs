/*
 * Offers two initialisation entry points, each receiving a service provider and an EF Core
 * DbContext.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace Renvevio.Interfaces
{
    public interface IDatabaseInitializer
    {
        void Init(IServiceProvider serviceProvider, DbContext context);

        void TryScriptInit(IServiceProvider serviceProvider, DbContext context);
    }
}
