/*
 * Accepts a SQL Server connection only when the license lists the server's edition and, for a
 * LocalDB server, also allows LocalDB. Accept checks the licensed Editions and the connection's
 * type name, opens the connection, and reads EditionID, IsLocalDB and @@VERSION from one row. It
 * then looks for the edition id as a whole comma-separated item of Editions. Any exception is
 * logged and becomes a rejection, and the reader's CloseConnection flag closes the connection it
 * opened.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Renvevio.DomainModels.Core
{
    internal sealed class SqlServerLicense : DatabaseLicense
    {
        public SqlServerLicense(Hashtable hashtable) : base(hashtable)
        {
        }

        /// <summary>
        /// Both the System.Data and the Microsoft.Data client connection types are accepted, each
        /// matched by full name.
        /// </summary>
        private const string ConnectionFullName = "System.Data.SqlClient.SqlConnection";
        private const string MicrosoftConnectionFullName = "Microsoft.Data.SqlClient.SqlConnection";

        /// <summary>
        /// A comma-separated list of edition ids in decimal, such as "1804890536,-1534726760"; an
        /// empty list rejects every connection.
        /// </summary>
        public string Editions => LicenseTable[Resources.licenseSqlServerEdition]?.ToString() ?? string.Empty;

        /// <summary>
        /// Only a positive integer under the LocalDB key allows LocalDB servers.
        /// </summary>
        public bool IsLocalDb
        {
            get
            {
                return int.TryParse(LicenseTable[Resources.licenseSqlServerLocalDb]?.ToString(), out var oem) && oem > 0;
            }
        }

        public override (bool supported, string serverVersion) Accept(DbConnection connection, ILogger logger)
        {
            bool supported = default;
            string serverVersion = string.Empty;

            try
            {
                // An empty Editions list is rejected before the connection is ever opened.
                if (string.IsNullOrEmpty(Editions) ||
                    connection == null ||
                    ((!ConnectionFullName.Equals(connection.GetType().FullName) && !MicrosoftConnectionFullName.Equals(connection.GetType().FullName))
                    ))
                {
                    supported = false;
                    logger?.LogInformation($"connection {connection?.GetType()} not accept by {GetType()}");
                    return (supported, serverVersion);
                }

                var command = connection.CreateCommand();
                command.CommandText = "SELECT SERVERPROPERTY('EditionID') AS EditionID,SERVERPROPERTY('IsLocalDB') AS IsLocalDB, @@VERSION;";
                command.CommandType = CommandType.Text;
                EditionType editionType = default;
                int sqlExpressLocalDb = default;
                string editionText = string.Empty;
                connection.Open();
                var version = connection.ServerVersion;
                using (var reader = command.ExecuteReader(CommandBehavior.CloseConnection | CommandBehavior.SingleRow | CommandBehavior.SingleResult))
                {
                    while (reader.Read())
                    {
                        // EditionID is read as an int and turned into decimal text so it can be
                        // searched for in Editions.
                        editionText = reader.GetInt32(0).ToString();
                        // A NULL IsLocalDB and a 0 both count as not LocalDB.
                        sqlExpressLocalDb = reader.IsDBNull(1) ? default : reader.GetInt32(1);
                        serverVersion = reader.GetString(2);
                        break;
                    }

                    reader.Close();
                }

                // Rejects when editionText is not a number, as when no row was read and it is
                // still empty.
                if (!Enum.TryParse(editionText, out editionType))
                {
                    supported = false;
                    logger?.LogInformation($"connection {connection.GetType()} not accept by {GetType()} with edition {editionText} parse to EditionType error");
                    return (supported, serverVersion);
                }

                // IndexOf finds the first occurrence only, so the separator checks below decide
                // whether that occurrence is a whole item.
                var index = Editions.IndexOf(editionText, StringComparison.InvariantCulture);
                if (index > -1)
                {
                    // At the start, the match must be the whole list or be followed by a comma; at
                    // the end, it must follow a comma; elsewhere it needs commas on both sides.
                    // With Editions "111,222,333", "222" at index 4 passes, while "22", also at
                    // index 4, is followed by '2' and fails.
                    supported = index == 0 ? Editions == editionText || Editions[editionText.Length] == ',' :
                        index + editionText.Length >= Editions.Length ? Editions[index - 1] == ',' :
                        Editions[index - 1] == ',' && Editions[index + editionText.Length] == ',';
                }

                // A LocalDB server stays accepted only if the license's LocalDB flag is positive;
                // non-LocalDB servers skip this check.
                if (sqlExpressLocalDb != default && supported)
                {
                    supported = IsLocalDb;
                }

                logger?.LogInformation($"Connection to SQL Server {version} accept {supported}");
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

        /// <summary>
        /// Names the EditionID values that SERVERPROPERTY returns; Accept uses it only to check
        /// that the id parses.
        /// </summary>
        private enum EditionType
        {
            EnterpriseEdition = 1804890536,
            EnterpriseEditionCorebased = 1872460670,
            EnterpriseEvaluationEdition = 610778273,
            BusinessIntelligenceEdition = 284895786,
            DeveloperEdition = -2117995310,
            ExpressEdition = -1592396055,
            ExpressEditionWithAdvancedServices = -133711905,
            StandardEdition = -1534726760,
            WebEdition = 1293598313,
            SqlAzure = 1674378470
        }
   }
}
