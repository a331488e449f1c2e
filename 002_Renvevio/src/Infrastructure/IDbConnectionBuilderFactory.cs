/*
 * Returns a connection builder chosen by type name, by DatabaseProviderType, or from a
 * DatabaseServer.
 */
using Renvevio.DomainModels;
using Renvevio.Infrastructure;

namespace Renvevio.Infrastructure
{
    public interface IDbConnectionBuilderFactory
    {
        IDbConnectionBuilder Create(string type);

        IDbConnectionBuilder Create(DatabaseProviderType type);

        IDbConnectionBuilder Create(DatabaseServer server);
    }
}
