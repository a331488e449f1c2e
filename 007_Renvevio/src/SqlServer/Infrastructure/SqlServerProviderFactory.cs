/*
 * Builds the provider factory on SqlClientFactory and names master, tempdb, model and msdb as the
 * system databases.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using Renvevio.Infrastructure;

namespace Renvevio.SqlServer.Infrastructure
{
    internal class SqlServerProviderFactory : DatabaseProviderFactory
    {
        public SqlServerProviderFactory()
            : base(SqlClientFactory.Instance)
        {
        }

        public override IReadOnlyCollection<string> SystemDatabase()
        {
            return new[] { "master", "tempdb", "model", "msdb" };
        }
    }
}
