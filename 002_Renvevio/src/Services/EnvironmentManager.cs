/*
 * Exposes the environment manager as a repository-backed service that adds no members of its own
 * to what RepositoryBase builds from the logger and provider.
 */
using Microsoft.Extensions.Logging;
using Renvevio.Interfaces;
using Renvevio.Repository;

namespace Renvevio.Services
{
    public class EnvironmentManager : RepositoryBase, IEnvironmentManager
    {
        public EnvironmentManager(ILogger<RepositoryBase> logger, IDbContextProvider provider) : base(logger, provider)
        {
        }
    }
}
