using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.SqlServer.Infrastructure
{
    /// <summary>
    /// Turns the SQL Server key violations of a save (errors 2627 and 2601) into a conflict
    /// message naming the form table; any other error gives status 0, so the caller keeps its
    /// general message.
    /// </summary>
    public class SqlServerDbErrorAnalyzer : IDbErrorAnalyzer
    {
        public (int statusCode, string message) Parse(IList<DataSheetEntity> entities, IStringLocalizer localizer, DbException exception)
        {
            if (exception is SqlException sqlException
                && (sqlException.Number == 2627 || sqlException.Number == 2601))
            {
                // The message names the object as 'dbo.<table>'; the sheet of that table names it
                // for the user.
                var sheet = entities?.FirstOrDefault(e => !string.IsNullOrEmpty(e.TableName)
                    && sqlException.Message.Contains("." + e.TableName + "'"));

                var eventId = sqlException.Number == 2627 && sqlException.Message.Contains("'PK_")
                    ? LoggingEvents.PrimaryKeyConflict
                    : LoggingEvents.UniqueKeyConflict;

                return (409, localizer.GetString(eventId, sheet?.Name ?? sheet?.TableName));
            }

            return (0, null);
        }
    }
}
