/*
 * Passes the Npgsql ADO.NET provider factory to the shared database provider base and names
 * PostgreSQL's built-in databases.
 */
using Npgsql;
using System.Collections.Generic;

namespace Renvevio.Postgre.Infrastructure
{
    class PostgreProviderFactory : Renvevio.Infrastructure.DatabaseProviderFactory
    {
        public PostgreProviderFactory()
            : base(NpgsqlFactory.Instance)
        {
        }

        /// <summary>
        /// Returns a new array on each call, holding the server's default administrative database
        /// and its two template databases.
        /// </summary>
        public override IReadOnlyCollection<string> SystemDatabase()
        {
            return new string[]
            {
                "postgres",
                "template1",
                "template0"
            };
        }
    }
}
