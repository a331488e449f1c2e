/*
 * Bulk-copies rows into a SQL Server table over the relational connection, using column mappings
 * that AddColumnMapping queues for the next write. The DataTable overloads open the connection,
 * run a fresh SqlBulkCopy with no transaction, then close the connection. The DataRow overload
 * runs under a connection guard that tries to begin, commit or roll back a transaction. While a
 * scope from BeginBulkScope is open, that overload reuses the scope's SqlBulkCopy.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.SqlServer.Infrastructure
{
    internal sealed class SqlServerBulkCopyService : Renvevio.Infrastructure.BulkCopy
    {
        private readonly IRelationalConnection _connection;
        /// <summary>
        /// Mappings queued for the next write; each write copies them onto its SqlBulkCopy and
        /// clears them after the copy finishes, so a mapping applies to one destination table only.
        /// </summary>
        private readonly System.Collections.Generic.ICollection<SqlBulkCopyColumnMapping> _mappings;

        /// <summary>
        /// Set by BeginBulkScope and reset to null by the scope's Dispose; while it is set, DataRow
        /// writes share its SqlBulkCopy.
        /// </summary>
        private SqlServerBulkScope _bulkScope;

        public SqlServerBulkCopyService(IRelationalConnection connection)
        {
            _connection = connection;
            _mappings = new System.Collections.Generic.List<SqlBulkCopyColumnMapping>();
            _bulkScope = null;
        }

        //----------------------------------------------------------------------------------
        public override void AddColumnMapping(BulkCopyColumnMapping mapping)
        {
            var sm = new SqlBulkCopyColumnMapping();

            // A non-empty column name wins over the ordinal, so a mapping with both set is matched
            // by name.
            if (string.IsNullOrEmpty(mapping.SourceColumn))
            {
                sm.SourceOrdinal = mapping.SourceOrdinal;
            }
            else
            {
                sm.SourceColumn = mapping.SourceColumn;
            }

            if (string.IsNullOrEmpty(mapping.DestinationColumn))
            {
                sm.DestinationOrdinal = mapping.DestinationOrdinal;
            }
            else
            {
                sm.DestinationColumn = mapping.DestinationColumn;
            }

            _mappings.Add(sm);
        }
        
        //----------------------------------------------------------------------------------
        public override async Task WriteToServerAsync(DataTable source, string destinationTableName, CancellationToken cancellationToken)
        {
            _connection.Open();

            using (var bulk = new SqlBulkCopy((SqlConnection)_connection.DbConnection))
            {
                bulk.DestinationTableName = destinationTableName;

                foreach (var mapping in _mappings)
                {
                    bulk.ColumnMappings.Add(mapping);
                }

                // If the copy throws, the clear below is skipped and the queued mappings stay for
                // the next write.
                await bulk.WriteToServerAsync(source, cancellationToken);

                _mappings.Clear();
            }

            _connection.Close();
        }

        //----------------------------------------------------------------------------------
        public override async Task WriteToServerAsync(DataRow[] source, string destinationTableName, CancellationToken cancellationToken)
        {
            var guard = new DbConnectionGuard(_connection);

            try
            {
                SqlBulkCopy autoBulkCopy = null;
                try
                {
                    guard.Open();
                    guard.TryBeginTransaction();

                    // Inside a scope the shared SqlBulkCopy is used; otherwise a new one bound to
                    // the guard's transaction is kept in autoBulkCopy, so the finally block closes
                    // only that one and never the scope's instance.
                    var bulk = _bulkScope?.BulkCopy ?? new SqlBulkCopy((SqlConnection)_connection.DbConnection, SqlBulkCopyOptions.Default, (SqlTransaction)guard.GetDbTransaction());

                    if (_bulkScope == null)
                    {
                        autoBulkCopy = bulk;
                    }

                    bulk.DestinationTableName = destinationTableName;

                    foreach (var mapping in _mappings)
                    {
                        bulk.ColumnMappings.Add(mapping);
                    }

                    await bulk.WriteToServerAsync(source, cancellationToken);

                    // The scoped SqlBulkCopy outlives this call, so its mappings are removed here;
                    // otherwise the next write through the same scope would add new mappings on
                    // top of the old ones.
                    bulk.ColumnMappings.Clear();
                    _mappings.Clear();

                    await guard.TryCommitAsync();
                }
                catch (Exception)
                {
                    await guard.TryRollbackAsync();

                    throw;
                }
                finally
                {
                    autoBulkCopy?.Close();
                }
            }
            finally
            {
                guard.Dispose();
            }
        }

        //----------------------------------------------------------------------------------
        public override IDisposable BeginBulkScope()
        {
            // Repeated calls while a scope is open return the same instance, so disposing any
            // returned handle ends the scope for all callers.
            if (_bulkScope == null)
            {
                // The scope's SqlBulkCopy is tied to the transaction that is current on the
                // connection when the scope begins.
                _bulkScope = new SqlServerBulkScope(this, new SqlBulkCopy((SqlConnection)_connection.DbConnection, SqlBulkCopyOptions.Default, (SqlTransaction)_connection.CurrentTransaction.GetDbTransaction()));
            }

            return _bulkScope;
        }

        //----------------------------------------------------------------------------------
        public override void WriteToServer(DataTable source, string destinationTableName)
        {
            _connection.Open();

            using (var bulk = new SqlBulkCopy((SqlConnection)_connection.DbConnection))
            {
                bulk.DestinationTableName = destinationTableName;

                foreach (var mapping in _mappings)
                {
                    bulk.ColumnMappings.Add(mapping);
                }

                bulk.WriteToServer(source);

                _mappings.Clear();
            }

            _connection.Close();
        }

        private class SqlServerBulkScope : IDisposable 
        {
            private readonly SqlServerBulkCopyService _owner;

            public SqlServerBulkScope(SqlServerBulkCopyService owner, SqlBulkCopy bulkCopy)
            {
                _owner = owner;

                BulkCopy = bulkCopy;
            }

            public SqlBulkCopy BulkCopy { get; }

            /// <summary>
            /// Closes the shared SqlBulkCopy and clears the owner's field, so the next
            /// BeginBulkScope builds a new one and DataRow writes go back to creating their own.
            /// </summary>
            public void Dispose()
            {
                BulkCopy.Close();

                _owner._bulkScope = null;
            }
        }
    }
}
