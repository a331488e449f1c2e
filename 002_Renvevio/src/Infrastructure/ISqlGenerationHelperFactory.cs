/*
 * Returns an EF Core ISqlGenerationHelper by database type name or by DatabaseProviderType value.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;

namespace Renvevio.Infrastructure
{
    public interface ISqlGenerationHelperFactory
    {
        ISqlGenerationHelper Create(string type);

        ISqlGenerationHelper Create(DatabaseProviderType type);
    }
}
