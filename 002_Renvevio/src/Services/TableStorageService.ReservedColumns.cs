/*
 * Writes a single integer into one reserved column of one row in a sheet's table, matching the row
 * by its RID key. The two public methods turn a lock type or a form operation into a column and a
 * value. Both then go through one private routine that builds a parameterized UPDATE, using the
 * provider's identifier quoting and parameter naming. It runs the statement and returns the number
 * of rows changed. A failure is logged and returned as 0, the same result as when no row matches.
 */
namespace Renvevio.Services
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.Extensions.Logging;
    using Renvevio.DomainModels;

    internal partial class TableStorageService
    {
        /// <summary>
        /// Sets the lock column of one record of the sheet: 1 locked, 0 unlocked, -1 reset.
        /// Returns the rows changed.
        /// </summary>
        public Task<int> UpdateLockAsync(DataSheetEntity sheet, int key, ReportLockType type)
            => UpdateReservedColumnAsync(sheet, key, DefinedColumn.Lock, (int)type);

        /// <summary>
        /// Sets the report status column of one record after an audit operation: audit checks it
        /// (1), anti-audit returns it to unchecked (0), invalidate voids it (2). Other operations
        /// change nothing.
        /// </summary>
        public Task<int> UpdateReportStatusAsync(DataSheetEntity sheet, int key, FormOperation type)
        {
            // For example, Audit gives 1, and the update below then sets the State column to 1;
            // any operation other than the three listed gives null.
            int? status = type switch
            {
                FormOperation.Audit => 1,
                FormOperation.AntiAudit => 0,
                FormOperation.Invalidate => 2,
                _ => null,
            };
            // With no status, a completed task of 0 is returned and no SQL runs.
            return status.HasValue
                ? UpdateReservedColumnAsync(sheet, key, DefinedColumn.State, status.Value)
                : Task.FromResult(0);
        }

        private async Task<int> UpdateReservedColumnAsync(DataSheetEntity sheet, int key, DefinedColumn column, int value)
        {
            var helper = _provider.RuntimeSqlGenerationHelper;
            // Both names come from the same generator, the value's first and the key's second. The
            // same two names are used in the SQL text, the command parameters and the value
            // dictionary below.
            var parameterNameGenerator = _nameGeneratorFactory.CreateParameterNameGenerator();
            var valueName = parameterNameGenerator.GenerateNext();
            var keyName = parameterNameGenerator.GenerateNext();

            var builder = _provider.Context.GetService<IRelationalCommandBuilderFactory>().Create();
            // Table and column names are quoted as identifiers, while the value and the key travel
            // as parameters. The column name is looked up in ReservedField for the requested
            // DefinedColumn.
            builder.Append("UPDATE ").Append(helper.DelimitIdentifier(sheet.TableName))
                .Append(" SET ").Append(helper.DelimitIdentifier(ReservedField[column].DataField.Column))
                .Append(" = ").Append(helper.GenerateParameterName(valueName))
                .Append(" WHERE ").Append(helper.DelimitIdentifier("RID"))
                .Append(" = ").Append(helper.GenerateParameterName(keyName));
            builder.AddRawParameter(valueName, DbType.Int32, value);
            builder.AddRawParameter(keyName, DbType.Int32, key);

            // The dictionary repeats the two values under the same generated names and is the
            // parameter object passed when the command runs.
            var parameters = new Dictionary<string, object> { [valueName] = value, [keyName] = key };
            try
            {
                return await builder.Build().ExecuteNonQueryAsync(_provider.CreateParameterObject(parameters));
            }
            catch (Exception exception)
            {
                // The exception is logged and not rethrown, so callers see only 0 changed rows.
                _logger.LogError(exception, "Update {column} of record {key} in {table} failed", column, key, sheet.TableName);
                return 0;
            }
        }
    }
}
