/*
 * Accepts a connection only when its runtime type is the Oracle managed client's connection and
 * the first row of v$version has non-blank text in its first column. Accept opens the connection
 * and relies on the reader's CloseConnection flag to close it. Any failure, such as a missing view
 * permission or a closed network, is logged and reported as not supported.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Renvevio.DomainModels.Core
{
    internal sealed class OracleLicense : DatabaseLicense
    {
        public OracleLicense(Hashtable hashtable) : base(hashtable)
        {
        }

        private const string ConnectionFullName = "Oracle.ManagedDataAccess.Client.OracleConnection";

        public override (bool supported, string serverVersion) Accept(DbConnection connection, ILogger logger)
        {
            bool supported = default;
            // Starts as null, so a rejected connection or an empty result returns a null version
            // rather than an empty string.
            string serverVersion = null;
            try
            {
                // Compared by full type-name string, so no Oracle client reference is needed and
                // subclasses of the connection don't match.
                if (connection == null ||
                    !ConnectionFullName.Equals(connection.GetType().FullName))
                {
                    supported = false;
                    logger?.LogInformation($"connection {connection?.GetType()} not accept by {GetType()}");
                    return (supported, serverVersion);
                }

                var command = connection.CreateCommand();
                // ROWNUM = 1 limits the query to one row, matching the SingleRow behaviour
                // requested from the reader below.
                command.CommandText = "select * from v$version where ROWNUM = 1";
                command.CommandType = CommandType.Text;
                connection.Open();
                // Read for logging only; the returned version is the banner text from the query.
                var version = connection.ServerVersion;
                using (var reader = command.ExecuteReader(CommandBehavior.CloseConnection | CommandBehavior.SingleRow | CommandBehavior.SingleResult))
                {
                    while (reader.Read())
                    {
                        serverVersion = reader.GetString(0);
                        break;
                    }

                    reader.Close();
                }

                // Whitespace-only or null banner text means the connection is not supported.
                supported = !string.IsNullOrWhiteSpace(serverVersion);
                logger?.LogInformation($"Connection to oracle {version} accept {supported}");
            }
#pragma warning disable CA1031
            catch (Exception ex)
#pragma warning restore CA1031
            {
                supported = false;
                logger?.LogInformation(ex, $"connection {connection?.GetType()} not accept by {GetType()} due to exception");
            }

            return (supported, serverVersion);
        }
    }
}
