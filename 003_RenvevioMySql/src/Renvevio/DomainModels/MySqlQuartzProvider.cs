/*
 * Lets the Quartz ADO job store create MySql.Data commands and connections. Metadata is fixed to
 * MySqlMetadata at construction. Each connection uses the ConnectionString current at call time,
 * so it must be set before connections are requested.
 */
using System.Data.Common;
using MySql.Data.MySqlClient;
using Quartz.Impl.AdoJobStore.Common;

namespace Renvevio.DomainModels
{
    public class MySqlQuartzProvider : IDbProvider
    {
        public string Provider { get; set; }

        public string ConnectionString { get; set; }

        public DbMetadata Metadata { get; }

        public MySqlQuartzProvider()
        {
            var meta = new MySqlMetadata();
            Metadata = meta;
        }

        /// <summary>
        /// Initialize and Shutdown do nothing, since there is no state to set up or release.
        /// </summary>
        public void Initialize()
        {
        }

        public DbCommand CreateCommand()
        {
            // The command is returned without being tied to any connection.
            var cmd = new MySqlCommand();

            return cmd;
        }

        public DbConnection CreateConnection()
        {
            var cmd = new MySqlConnection(ConnectionString);

            return cmd;
        }

        public void Shutdown()
        {
        }
    }
}
