using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Npgsql;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.Postgre.Infrastructure
{
    /// <summary>
    /// Turns the PostgreSQL key violations of a save (SQLSTATE 23505) into a conflict message
    /// naming the form table; any other error gives status 0, so the caller keeps its general
    /// message.
    /// </summary>
    public class PostgreDbErrorAnalyzer : IDbErrorAnalyzer
    {
        public (int statusCode, string message) Parse(IList<DataSheetEntity> entities, IStringLocalizer localizer, DbException exception)
        {
            if (exception is PostgresException postgresException
                && postgresException.SqlState == PostgresErrorCodes.UniqueViolation)
            {
                var sheet = entities?.FirstOrDefault(e => !string.IsNullOrEmpty(e.TableName)
                    && string.Equals(e.TableName, postgresException.TableName, System.StringComparison.OrdinalIgnoreCase));

                var eventId = postgresException.ConstraintName?.StartsWith("PK_") == true
                    ? LoggingEvents.PrimaryKeyConflict
                    : LoggingEvents.UniqueKeyConflict;

                return (409, localizer.GetString(eventId, sheet?.Name ?? sheet?.TableName));
            }

            return (0, null);
        }
    }
}
