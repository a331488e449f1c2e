/*
 * Static helpers for the write-formula repository that work on ADO.NET DataTables and the EF Core
 * relational connection. MarkRowState finds input rows with no match in a source table on chosen
 * key columns, skips duplicates among them, and flags the rest with a row state, using TableHasRow
 * as its lookup. GetFieldDefaultColumn builds a typed column with a default value for a data
 * field. ConnectionGuard opens a closed connection and closes it on dispose only when its own Open
 * call reported opening it.
 */
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using static Zennemex.Renvevio.Sql.Parser.SqlParser;

namespace Renvevio.Repository
{
    partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        /// <summary>
        /// Returns true only when at least one row was flagged. With null or empty columns, there
        /// is no source check and no de-duplication, so every input row is flagged.
        /// </summary>
        static bool MarkRowState(DataTable input, DataTable source, IList<string> columns, DataRowState state)
        {
            var hasCols = columns != null && columns.Count > 0;
            var hasSource = hasCols && source != null && source.Columns.Count > 0 && source.Rows.Count > 0;
            // Values are compared with boxed Equals, so the types must match as well as the
            // values: an int 1 and a decimal 1 count as different.
            Func<DataRow, DataRow, bool> impl = (row, cur) => Enumerable.All(columns, e => row[e].Equals(cur[e]));
            // Keyed by row index. Rows are only collected during the scan, so a Delete cannot
            // shift the indices while the loop runs.
            var needs = new Dictionary<int, DataRow>();
            for (int i = 0; i < input.Rows.Count; i++)
            {
                var current = input.Rows[i];
                if (hasSource && TableHasRow(source, current, impl))
                    continue;
                // Keeps only the first of several input rows that share the same key values.
                if (hasCols && needs.Any(e => impl(e.Value, current)))
                    continue;
                needs[i] = current;
            }
            if (!needs.Any())
                return false;
            Action<DataRow> act = null;
            switch (state)
            {
                case DataRowState.Added:
                    // SetAdded and SetModified throw unless the row is currently Unchanged.
                    act = e => e.SetAdded();
                    break;
                case DataRowState.Deleted:
                    act = e => e.Delete();
                    break;
                case DataRowState.Modified:
                    act = e => e.SetModified();
                    break;
                // Any other state flags nothing and returns false, even when rows qualified.
                default: return false;
            }
            foreach (var p in needs)
                act(p.Value);
            return needs.Any();
        }
        static bool TableHasRow(DataTable table, DataRow input, Func<DataRow, DataRow, bool> comparer)
        {
            foreach (DataRow row in table.Rows)
            {
                if (comparer(row, input))
                    return true;
            }
            return false;
        }
        static DataColumn GetFieldDefaultColumn(DataFieldEntity field)
        {
            // The column is named after the field's Id. DataColumn converts each string default,
            // such as "0" or "1900-01-01", to the column's DataType.
            var col = new DataColumn(field.Id.ToString());
            switch (field.BaseType)
            {
                case (int)DataFieldType.Text:
                case (int)DataFieldType.ValueSelect:
                case (int)DataFieldType.ValueMultiSelect:
                    col.DataType = typeof(string);
                    col.DefaultValue = "";
                    break;
                case (int)DataFieldType.Integer:
                    col.DataType = typeof(int);
                    col.DefaultValue = "0";
                    break;
                case (int)DataFieldType.Numeric:
                    col.DataType = typeof(decimal);
                    col.DefaultValue = "0";
                    break;
                case (int)DataFieldType.Datetime:
                    col.DataType = typeof(DateTime);
                    col.DefaultValue = "1900-01-01";
                    break;
                case (int)DataFieldType.Boolean:
                    col.DataType = typeof(bool);
                    col.DefaultValue = false;
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(field.BaseType));
            }
            return col;
        }
        class ConnectionGuard : IDisposable
        {
            private readonly IRelationalConnection _connection;
            private bool _needClose;
            public ConnectionGuard(IRelationalConnection connection)
            {
                _connection = connection;
            }
            public void Open()
            {
                if (_connection.DbConnection.State == ConnectionState.Closed)
                    _needClose = _connection.Open();
            }
            public void Dispose()
            {
                if (_needClose)
                {
                    _connection.Close();
                    // Resetting the flag means a second Dispose does not close the connection
                    // again.
                    _needClose = false;
                }
            }
        }
    }
}
