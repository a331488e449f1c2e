/*
 * For each entity Type, looks up an int mapping and an async delegate that reads an int from a
 * DbContext.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    public interface IEntityValueGeneratorMappingSource
    {
        int FindMapping(Type type);

        Func<DbContext, Task<int>> FindMaxHandle(Type type);
    }
}
