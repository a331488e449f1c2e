/*
 * Accepts a connection only when its runtime type is the MySQL client's connection and a version()
 * query on it returns non-blank text. Accept opens the connection itself and the reader closes it
 * again, so the caller hands over a closed connection. Any exception is logged and turned into a
 * rejection instead of being thrown.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Renvevio.DomainModels.Core
{
    internal sealed class MySqlLicense : DatabaseLicense
    {
        public MySqlLicense(Hashtable hashtable) : base(hashtable)
        {
        }

        private const string ConnectionFullName = "MySql.Data.MySqlClient.MySqlConnection";

        public override (bool supported, string serverVersion) Accept(DbConnection connection, ILogger logger)
        {
            bool supported = default;
            string serverVersion = string.Empty;
            try
            {
                // The type is matched by its full-name string, so the MySQL client need not be
                // referenced here; a subclass of that connection type does not match.
                if (connection == null ||
                    !ConnectionFullName.Equals(connection.GetType().FullName))
                {
                    supported = false;
                    logger?.LogInformation($"connection {connection?.GetType()} not accept by {GetType()}");
                    return (supported, serverVersion);
                }

                var command = connection.CreateCommand();
                command.CommandText = "SELECT version() AS `version`;";
                command.CommandType = CommandType.Text;
                connection.Open();
                // ServerVersion is used only in the log message; the returned version comes from
                // the query.
                var version = connection.ServerVersion;
                // CloseConnection ties the connection to the reader, so disposing the reader
                // closes what Open opened.
                using (var reader = command.ExecuteReader(CommandBehavior.CloseConnection | CommandBehavior.SingleRow | CommandBehavior.SingleResult))
                {
                    while (reader.Read())
                    {
                        serverVersion = reader.GetString(0);
                        break;
                    }

                    reader.Close();
                }

                // Only the first row's first column counts; a query with no rows leaves
                // serverVersion empty and the connection is rejected.
                supported = !string.IsNullOrWhiteSpace(serverVersion);
                logger?.LogInformation($"Connection to MySQL {version} accept {supported}");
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
