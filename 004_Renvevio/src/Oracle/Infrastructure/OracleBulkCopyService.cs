/*
 * Inserts the rows of a DataTable or a DataRow array into a database table by building one
 * parameterized INSERT and handing it to a provider DataAdapter as its InsertCommand, so that
 * Update runs it once per added row. Column mappings added beforehand decide which source columns
 * are sent and under which destination names, and the same mapping list drives both the parameter
 * list and the column list of the statement. Each write runs in a transaction that is committed
 * only after Update returns. While a scope from BeginBulkScope is open, the DataRow overload
 * reuses one adapter across calls, and disposing that scope frees the adapter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvevio.Interfaces;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.Oracle.Infrastructure
{
    /// <summary>
    /// Mappings live on the instance and apply to every later write, since nothing here clears
    /// them.
    /// </summary>
    internal sealed class OracleBulkCopyService : BulkCopy
    {
        #region Private Fields

        private readonly IRelationalConnection _connection;
        private readonly IDbProviderFactory _factory;
        private readonly ISqlGenerationHelper _helper;
        /// <summary>
        /// With no mappings every source column is inserted; otherwise a source column that no
        /// mapping names, by its name or its ordinal, is left out of the INSERT and gets no parameter.
        /// </summary>
        private readonly ICollection<BulkCopyColumnMapping> _mappings = new List<BulkCopyColumnMapping>();
        /// <summary>
        /// Null while no scope is open; BeginBulkScope sets it and the scope's Dispose resets it to
        /// null.
        /// </summary>
        private OracleBulkScope _bulkScope;

        #endregion


        #region Public Constructors

        /// <summary>
        /// The provider factory and SQL helper are resolved once from the context's services, so
        /// they follow whatever provider that context is configured with.
        /// </summary>
        public OracleBulkCopyService(IRelationalConnection connection)
        {
            this._connection = connection;
            this._factory = _connection.Context.GetService<IDbProviderFactory>();
            this._helper = _connection.Context.GetService<ISqlGenerationHelper>();
            this._bulkScope = null;
        }

        #endregion


        #region Overriden Methods

        /// <summary>
        /// The incoming mapping is copied into a new one that holds the source name, or the source
        /// ordinal when that name is null or empty; the destination side is copied the same way.
        /// Mappings are appended, so adding the same source twice keeps both, and
        /// DestinationColumnName then uses the first one that has a destination name.
        /// </summary>
        public override void AddColumnMapping(BulkCopyColumnMapping mapping)
        {
            var bulkMapping = new BulkCopyColumnMapping();
            if (mapping.SourceColumn == null || String.IsNullOrEmpty(mapping.SourceColumn))
            {
                bulkMapping.SourceOrdinal = mapping.SourceOrdinal;
            }
            else
            {
                bulkMapping.SourceColumn = mapping.SourceColumn;
            }
            if (mapping.DestinationColumn == null || String.IsNullOrEmpty(mapping.DestinationColumn))
            {
                bulkMapping.DestinationOrdinal = mapping.DestinationOrdinal;
            }
            else
            {
                bulkMapping.DestinationColumn = mapping.DestinationColumn;
            }
            _mappings.Add(bulkMapping);
        }

        public override async Task WriteToServerAsync(DataTable source, string destinationTableName, CancellationToken cancellationToken)
        {
            try
            {
                // A closed connection is opened here; an already open one is used as is.
                var conn = this._connection.DbConnection;
                if (conn.State != ConnectionState.Open)
                {
                    await conn.OpenAsync(cancellationToken);
                }

                using var transaction = conn.BeginTransaction();
                using var adapter = this._factory.CreateDataAdapter();
                using var cmd = conn.CreateCommand();
                cmd.CommandType = CommandType.Text;
                cmd.Transaction = transaction;
                var columns = new List<string>();
                // Each selected column becomes a parameter named after the source column, with
                // SourceColumn set so the adapter copies that column's value from every row it
                // inserts.
                foreach (DataColumn item in source.Columns)
                {
                    // True when there are no mappings or one of them names this column.
                    if (_mappings.Count == 0 || _mappings.Any(e => IsSourceOf(e, item)))
                    {
                        var param = _factory.CreateParameter();
                        param.ParameterName = item.ColumnName;
                        param.SourceColumn = item.ColumnName;
                        // DateTime maps to DateTime and the four numeric types map to Decimal;
                        // every other type, bool included, is sent as String.
                        if (item.DataType == typeof(DateTime))
                        {
                            param.DbType = DbType.DateTime;
                        }
                        else if (item.DataType == typeof(decimal) || item.DataType == typeof(short) || item.DataType == typeof(int) || item.DataType == typeof(long))
                        {
                            param.DbType = DbType.Decimal;
                        }
                        else
                        {
                            param.DbType = DbType.String;
                        }
                        cmd.Parameters.Add(param);
                        columns.Add(item.ColumnName);
                    }
                }
                adapter.InsertCommand = cmd;

                var sb = new StringBuilder();
                // Destination names are listed in the same order as the parameters. For columns Id
                // and Name, a mapping from Name to FULL_NAME and the table name orders, the text
                // is INSERT INTO ORDERS (Id,FULL_NAME) VALUES (:Id,:Name), with each identifier
                // delimited. The placeholders keep the source names so that they match
                // ParameterName.
                sb.Append($"INSERT INTO {_helper.DelimitIdentifier(destinationTableName.ToUpper())} ")
                    .Append("(")
                    .AppendJoin(',', columns.Select(e => _helper.DelimitIdentifier(DestinationColumnName(source.Columns[e]))).ToList())
                    .Append(")")
                    .Append(" VALUES ")
                    .Append("(")
                    .AppendJoin(',', columns.Select(e => $":{e}").ToList())
                    .Append(")");
                cmd.CommandText = sb.ToString();

                // Update runs the InsertCommand only for rows whose RowState is Added, so
                // unchanged or modified rows in source are not written.
                adapter.Update(source);
                // The commit comes only after every row has gone through, so an exception raised
                // earlier leaves the transaction uncommitted.
                transaction.Commit();
                adapter.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
            // Any exception in the body rolls back the uncommitted transaction and is rethrown
            // to the caller.
            await Task.CompletedTask;
        }

        public override async Task WriteToServerAsync(DataRow[] source, string destinationTableName, CancellationToken cancellationToken)
        {
            // The guard is disposed when the method ends, after the commit or rollback below.
            using var guard = new DbConnectionGuard(_connection);
            DbDataAdapter ownedAdapter = null;
            try
            {
                guard.Open();
                guard.TryBeginTransaction();
                // While a bulk scope is open, its adapter is reused. Otherwise a fresh adapter is
                // made and kept in ownedAdapter, so that finally disposes only this one and leaves
                // the scope's adapter to the scope.
                var adapter = this._bulkScope?.Adapter ?? this._factory.CreateDataAdapter();
                if (this._bulkScope == null)
                {
                    ownedAdapter = adapter;
                }
                var cmd = _connection.DbConnection.CreateCommand();
                cmd.CommandType = CommandType.Text;
                cmd.Transaction = guard.GetDbTransaction();
                var columns = new List<string>();
                // Columns are read from the table of the first row, so source must hold at least
                // one row and every row is expected to share that table's schema. An empty array
                // throws here, and the exception goes through the rollback below.
                foreach (DataColumn item in source[0].Table.Columns)
                {
                    if (_mappings.Count == 0 || _mappings.Any(e => IsSourceOf(e, item)))
                    {
                        var param = _factory.CreateParameter();
                        param.ParameterName = item.ColumnName;
                        param.SourceColumn = item.ColumnName;
                        if (item.DataType == typeof(DateTime))
                        {
                            param.DbType = DbType.DateTime;
                        }
                        else if (item.DataType == typeof(decimal) || item.DataType == typeof(short) || item.DataType == typeof(int) || item.DataType == typeof(long))
                        {
                            param.DbType = DbType.Decimal;
                        }
                        else if (item.DataType == typeof(bool))
                        {
                            // Unlike the DataTable overloads, bool columns are sent as Int32,
                            // which is why the copied table below turns them into int columns.
                            param.DbType = DbType.Int32;
                        }
                        else
                        {
                            param.DbType = DbType.String;
                        }
                        cmd.Parameters.Add(param);
                        columns.Add(item.ColumnName);
                    }
                }

                // Clone copies the schema without rows, so column types can still be changed
                // before any row is imported, and the caller's table and rows stay untouched.
                var dt = source[0].Table.Clone();
                foreach (DataColumn item in dt.Columns)
                {
                    if (item.DataType == typeof(bool))
                    {
                        item.DataType = typeof(int);
                    }
                }
                foreach (var row in source)
                {
                    // ImportRow keeps each row's RowState, so only rows that were Added in their
                    // own table are inserted by Update below.
                    dt.ImportRow(row);
                }
                adapter.InsertCommand = cmd;

                var sb = new StringBuilder();
                sb.Append($"INSERT INTO {_helper.DelimitIdentifier(destinationTableName.ToUpper())} ")
                    .Append("(")
                    .AppendJoin(',', columns.Select(e => _helper.DelimitIdentifier(DestinationColumnName(source[0].Table.Columns[e]))).ToList())
                    .Append(")")
                    .Append(" VALUES ")
                    .Append("(")
                    .AppendJoin(',', columns.Select(e => $":{e}").ToList())
                    .Append(")");
                cmd.CommandText = sb.ToString();

                adapter.Update(dt);
                // Commits the guard's transaction once Update has returned for every imported row.
                await guard.TryCommitAsync(default);
            }
            catch (Exception)
            {
                // As in the DataTable overloads, a failure here rolls back the transaction and
                // rethrows to the caller.
                await guard.TryRollbackAsync(default);
                throw;
            }
            finally
            {
                ownedAdapter?.Dispose();
            }
        }

        /// <summary>
        /// Synchronous counterpart of the DataTable WriteToServerAsync, with the same column
        /// selection, parameter types and statement, and a blocking Open.
        /// </summary>
        public override void WriteToServer(DataTable source, string destinationTableName)
        {
            try
            {
                var conn = this._connection.DbConnection;
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                using var transaction = conn.BeginTransaction();
                using var adapter = this._factory.CreateDataAdapter();
                using var cmd = conn.CreateCommand();
                cmd.CommandType = CommandType.Text;
                cmd.Transaction = transaction;
                var columns = new List<string>();
                foreach (DataColumn item in source.Columns)
                {
                    if (_mappings.Count == 0 || _mappings.Any(e => IsSourceOf(e, item)))
                    {
                        var param = _factory.CreateParameter();
                        param.ParameterName = item.ColumnName;
                        param.SourceColumn = item.ColumnName;
                        if (item.DataType == typeof(DateTime))
                        {
                            param.DbType = DbType.DateTime;
                        }
                        else if (item.DataType == typeof(decimal) || item.DataType == typeof(short) || item.DataType == typeof(int) || item.DataType == typeof(long))
                        {
                            param.DbType = DbType.Decimal;
                        }
                        else
                        {
                            param.DbType = DbType.String;
                        }
                        cmd.Parameters.Add(param);
                        columns.Add(item.ColumnName);
                    }
                }
                adapter.InsertCommand = cmd;

                var sb = new StringBuilder();
                sb.Append($"INSERT INTO {_helper.DelimitIdentifier(destinationTableName.ToUpper())} ")
                    .Append("(")
                    .AppendJoin(',', columns.Select(e => _helper.DelimitIdentifier(DestinationColumnName(source.Columns[e]))).ToList())
                    .Append(")")
                    .Append(" VALUES ")
                    .Append("(")
                    .AppendJoin(',', columns.Select(e => $":{e}").ToList())
                    .Append(")");
                cmd.CommandText = sb.ToString();

                adapter.Update(source);
                transaction.Commit();
                adapter.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override IDisposable BeginBulkScope()
        {
            // Returns the scope that is already open, if there is one, so repeated calls share one
            // adapter. Only after that scope is disposed does a later call create a new scope and
            // adapter.
            return this._bulkScope ??= new OracleBulkScope(this, this._factory.CreateDataAdapter());
        }
        #endregion

        #region Private Method

        private string DelimitIdentifier(string e)
        {
            return _helper.DelimitIdentifier(e);
        }

        private string DestinationColumnName(DataColumn column)
        {
            // Takes the first mapping that names this column and carries a destination name. A
            // mapping that gives only a destination ordinal has no effect here, so the source
            // column name is used; for example, a mapping from source ordinal 2 to destination
            // ordinal 0 leaves column 2 inserted under its own name.
            var destination = _mappings.Where(e => IsSourceOf(e, column) && !String.IsNullOrEmpty(e.DestinationColumn)).Select(e => e.DestinationColumn).FirstOrDefault();
            return destination ?? column.ColumnName;
        }

        /// <summary>
        /// AddColumnMapping keeps the source name when there is one, else the ordinal.
        /// </summary>
        private static bool IsSourceOf(BulkCopyColumnMapping mapping, DataColumn column)
        {
            // A mapping with SourceOrdinal 1 and no name matches the second column whatever its
            // name, while one with SourceColumn Name matches only a column whose name is exactly
            // Name, case included.
            return String.IsNullOrEmpty(mapping.SourceColumn) ? mapping.SourceOrdinal == column.Ordinal : mapping.SourceColumn == column.ColumnName;
        }

        /// <summary>
        /// Holds the adapter that the DataRow overload reuses. Dispose frees that adapter and
        /// clears the owner's field, so a later BeginBulkScope creates a fresh scope.
        /// </summary>
        private sealed class OracleBulkScope : IDisposable
        {
            private readonly OracleBulkCopyService _owner;

            public OracleBulkScope(OracleBulkCopyService owner, DbDataAdapter adapter)
            {
                this._owner = owner;
                Adapter = adapter;
            }

            public DbDataAdapter Adapter { get; }

            public void Dispose()
            {
                Adapter.Dispose();
                _owner._bulkScope = null;
            }
        }

        #endregion
    }
}
