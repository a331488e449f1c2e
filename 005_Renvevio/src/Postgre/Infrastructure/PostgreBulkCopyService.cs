/*
 * Writes DataTable rows into a PostgreSQL table with one COPY command per write, sending each row
 * as a line of tab-separated text. Column mappings added before a write choose the source and
 * destination columns for that write only. The service holds at most one open bulk scope, and the
 * scope changes only whether a write begins and ends a transaction of its own.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Postgre.Infrastructure
{
    /// <summary>
    /// Bulk insert through PostgreSQL's COPY … FROM STDIN in text format, so the server converts
    /// each value to its column's type as an INSERT would. Without mappings every column of the
    /// source goes to the destination column of the same name.
    /// </summary>
    internal sealed class PostgreBulkCopyService : Renvevio.Infrastructure.BulkCopy
    {
        private readonly IRelationalConnection _connection;
        private readonly List<BulkCopyColumnMapping> _mappings = new List<BulkCopyColumnMapping>();
        /// <summary>
        /// Non-null while a bulk scope is open; each write checks it to decide whether to begin,
        /// commit or roll back a transaction.
        /// </summary>
        private PostgreBulkScope _bulkScope;

        public PostgreBulkCopyService(IRelationalConnection connection)
        {
            _connection = connection;
        }

        public override void AddColumnMapping(BulkCopyColumnMapping mapping)
        {
            _mappings.Add(mapping);
        }

        public override void WriteToServer(DataTable source, string destinationTableName)
        {
            WriteToServerAsync(source.Select(), source, destinationTableName, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override Task WriteToServerAsync(DataTable source, string destinationTableName, CancellationToken cancellationToken)
        {
            return WriteToServerAsync(source.Select(), source, destinationTableName, cancellationToken);
        }

        public override Task WriteToServerAsync(DataRow[] source, string destinationTableName, CancellationToken cancellationToken)
        {
            // With no rows but some mappings, the table is null and a COPY with no data lines
            // still runs, which also clears the mappings.
            return source.Length == 0 && _mappings.Count == 0
                ? Task.CompletedTask
                : WriteToServerAsync(source, source.FirstOrDefault()?.Table, destinationTableName, cancellationToken);
        }

        /// <summary>
        /// Inside a bulk scope the rows join the caller's transaction; otherwise each write runs in
        /// a transaction of its own, rolled back when the copy fails.
        /// </summary>
        public override IDisposable BeginBulkScope()
        {
            // A second call while a scope is open returns the same object, so disposing any one of
            // them ends the scope for all callers.
            return _bulkScope ??= new PostgreBulkScope(this);
        }

        private async Task WriteToServerAsync(DataRow[] rows, DataTable table, string destinationTableName, CancellationToken cancellationToken)
        {
            var columns = Columns(table);
            // Cleared as soon as the columns are resolved, before anything can fail or return
            // early, so the next write starts without mappings.
            _mappings.Clear();
            if (columns.Count == 0)
            {
                return;
            }

            using var guard = new DbConnectionGuard(_connection);
            try
            {
                await guard.OpenAsync(cancellationToken);
                if (_bulkScope == null)
                {
                    await guard.TryBeginTransactionAsync(cancellationToken);
                }

                // The cast requires the EF Core connection to be an Npgsql one, because the text
                // import is only available on NpgsqlConnection.
                var connection = (NpgsqlConnection)_connection.DbConnection;
                // Example: destination public.orders with columns id and name gives COPY
                // "public"."orders" ("id", "name") FROM STDIN.
                var command = "COPY " + Delimit(destinationTableName) + " ("
                    + string.Join(", ", columns.Select(e => Delimit(e.Destination))) + ") FROM STDIN";

                // Disposing the writer completes the COPY, and the commit below runs only after
                // this block, so the transaction is committed only once every row has been sent.
                using (var writer = connection.BeginTextImport(command))
                {
                    var line = new StringBuilder();
                    foreach (var row in rows)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        line.Clear();
                        for (var i = 0; i < columns.Count; i++)
                        {
                            if (i > 0) line.Append('\t');
                            // A source index below 0, as when a mapped source name is not in the
                            // table, writes NULL for that column.
                            AppendValue(line, columns[i].Source >= 0 ? row[columns[i].Source] : null);
                        }
                        line.Append('\n');
                        await writer.WriteAsync(line.ToString());
                    }
                }

                if (_bulkScope == null)
                {
                    await guard.TryCommitAsync(cancellationToken);
                }
            }
            catch (Exception)
            {
                if (_bulkScope == null)
                {
                    await guard.TryRollbackAsync(cancellationToken);
                }
                throw;
            }
        }

        private List<(int Source, string Destination)> Columns(DataTable table)
        {
            if (_mappings.Count == 0)
            {
                return table?.Columns.Cast<DataColumn>().Select(e => (e.Ordinal, e.ColumnName)).ToList()
                    ?? new List<(int, string)>();
            }

            return _mappings.Select(e =>
            {
                // A non-empty source name takes precedence over the ordinal; IndexOf gives -1 for
                // an unknown name, and a null table also gives -1.
                var source = string.IsNullOrEmpty(e.SourceColumn) ? e.SourceOrdinal : table?.Columns.IndexOf(e.SourceColumn) ?? -1;
                var destination = e.DestinationColumn;
                if (string.IsNullOrEmpty(destination))
                {
                    // Only a named destination is supported; ordinals would need the table's schema.
                    throw new NotSupportedException("A PostgreSQL bulk copy maps to destination columns by name.");
                }
                return (source, destination);
            }).ToList();
        }

        /// <summary>
        /// Example: public.orders becomes "public"."orders", and a part that already carries
        /// quotes, such as "Orders", has them trimmed and re-added, so its case is kept.
        /// </summary>
        private static string Delimit(string name)
        {
            // schema.table names keep their parts; each part is quoted as PostgreSQL requires.
            return string.Join(".", name.Split('.').Select(e => "\"" + e.Trim('"').Replace("\"", "\"\"") + "\""));
        }

        /// <summary>
        /// COPY text format: \N is null; backslash, tab, newline and carriage return are escaped.
        /// </summary>
        private static void AppendValue(StringBuilder line, object value)
        {
            string text;
            switch (value)
            {
                case null:
                case DBNull _:
                    line.Append("\\N");
                    return;
                case bool b:
                    text = b ? "t" : "f";
                    break;
                case DateTime d:
                    // Six F digits give at most microseconds; trailing zero digits are left out,
                    // and so is the dot when the fraction is zero.
                    text = d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture);
                    break;
                case DateTimeOffset o:
                    text = o.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFzzz", CultureInfo.InvariantCulture);
                    break;
                case byte[] bytes:
                    // Example: bytes 0x01 and 0xAB give \x01AB, the hex input form for bytea; the
                    // loop below then doubles the backslash, as COPY text requires.
                    text = "\\x" + BitConverter.ToString(bytes).Replace("-", string.Empty);
                    break;
                case IFormattable f:
                    // The invariant culture keeps the dot as the decimal separator, so 1.5 is
                    // written as 1.5 whatever the current culture is.
                    text = f.ToString(null, CultureInfo.InvariantCulture);
                    break;
                default:
                    text = value.ToString();
                    break;
            }

            // Escaping stops a tab or newline inside a value from being read as a column or row
            // break; the \N for null above is appended before this loop and so is not escaped.
            foreach (var c in text)
            {
                switch (c)
                {
                    case '\\': line.Append("\\\\"); break;
                    case '\t': line.Append("\\t"); break;
                    case '\n': line.Append("\\n"); break;
                    case '\r': line.Append("\\r"); break;
                    default: line.Append(c); break;
                }
            }
        }

        private sealed class PostgreBulkScope : IDisposable
        {
            private readonly PostgreBulkCopyService _owner;

            public PostgreBulkScope(PostgreBulkCopyService owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // Clearing the field ends the scope, so the next write begins and ends its own
                // transaction again.
                _owner._bulkScope = null;
            }
        }
    }
}
