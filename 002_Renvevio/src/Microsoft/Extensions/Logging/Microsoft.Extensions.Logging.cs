/*
 * Writes a DbCommand to an ILogger before and after execution. Each method first checks IsEnabled,
 * then formats the parameter collection, optionally with values, and builds one message with the
 * tag, CommandType, CommandTimeout and, on a new line, the SQL text; the after-execution variant
 * also includes the elapsed milliseconds.
 */
using System;
using System.Data.Common;
using System.Globalization;

using Microsoft.EntityFrameworkCore.Storage.Internal;

namespace Microsoft.Extensions.Logging;

internal static class DbCommandLoggerExtensions
{
    /// <summary>
    /// 记录指定的DbCommand的执行信息
    /// </summary>
    /// <param name="logParameterValue">是否记录DbCommand的参数值</param>
    public static void DbCommandExecuting(this ILogger logger, LogLevel logLevel, DbCommand command, string tag, bool logParameterValue = false)
    {
        // Skips all formatting when the level is off, so no parameter string is built.
        if (logger.IsEnabled(logLevel))
        {
            var parameters = command.Parameters.FormatParameters(logParameterValue);

            logger.Log(logLevel,
                $"Executing DbCommnad of {tag}, [Parameters=[{parameters}], " +
                $"CommandType='{command.CommandType}', " +
                $"CommandTimeout='{command.CommandTimeout}']"
                + Environment.NewLine +
                command.CommandText);
        }
    }

    /// <summary>
    /// 记录已执行的DbCommand的执行信息
    /// </summary>
    /// <param name="logParameterValue">是否记录DbCommand的参数值</param>
    public static void DbCommandExecuted(this ILogger logger, LogLevel logLevel, DbCommand command, string tag, TimeSpan duration, bool logParameterValue = false)
    {
        if (logger.IsEnabled(logLevel))
        {
            // N0 with invariant culture rounds to whole milliseconds with comma grouping: 1234.56
            // ms gives "1,235" and 0.4 ms gives "0".
            var elapsed = string.Format(CultureInfo.InvariantCulture, "{0:N0}", duration.TotalMilliseconds);
            var parameters = command.Parameters.FormatParameters(logParameterValue);

            logger.Log(logLevel,
                $"Executed DbCommnad({elapsed}ms) of {tag}, [Parameters=[{parameters}], " +
                $"CommandType='{command.CommandType}', " +
                $"CommandTimeout='{command.CommandTimeout}']"
                + Environment.NewLine +
                command.CommandText);
        }
    }
}
