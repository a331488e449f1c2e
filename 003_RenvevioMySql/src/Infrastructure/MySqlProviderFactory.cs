/*
 * Supplies the MySql.Data client factory to the shared provider factory and reports the four
 * built-in MySQL schemas as system databases.
 */
using System.Collections.Generic;
using System.Data.Common;
using Zennemex.Renvevio.Core;
using MySql.Data.MySqlClient;
using Renvevio.Infrastructure;

namespace Renvevio.MySql.Infrastructure
{
    internal class MySqlProviderFactory : DatabaseProviderFactory
    {
        public MySqlProviderFactory() : base(MySqlClientFactory.Instance)
        {

        }

        public override IReadOnlyCollection<string> SystemDatabase()
        {
            // A new array is returned on each call.
            return new[]
            {
                "information_schema",
                "mysql",
                "performance_schema",
                "sys"
            };
        }

    }
}
