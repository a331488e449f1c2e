/*
 * Turns field definitions into EF Core migration column operations, fills DataTables from JSON
 * input, then creates database tables and bulk-copies the rows into them. LoadParamOrDefault
 * writes one row per JSON array element, or a single default row when there is no input. Columns 0
 * and 1 of each row hold the record id and a 1-based sequence number. BuildTempTableFromInput
 * renames each DataTable's field-id columns to the fields' column names and builds one
 * CreateTableOperation per distinct mapping name through AddColumnDefinition. It then runs the
 * generated SQL and copies every table's rows with one shared ISqlBulkCopy.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Infrastructure
{
    public abstract class ConcreteSqlBuilderBase
    {
        /// <summary>
        /// Appends one AddColumnOperation matching the field's base type to columns. When table is
        /// not null it also adds a DataColumn of the same CLR type and returns it; otherwise it
        /// returns null. A base type outside the six handled cases adds nothing and returns null.
        /// Primary-key fields become non-nullable in every case except Datetime.
        /// </summary>
        protected DataColumn AddColumnDefinition(string tableName, DataFieldEntity field, RelationalTypeMapping decimalMapping, IList<AddColumnOperation> columns, DataTable table)
        {

            DataColumn dc = null;

            switch ((DataFieldType)field.BaseType)
            {
                #region "String"

                case DataFieldType.Text:
                    columns.Add(new AddColumnOperation
                    {
                        Name = field.Column,
                        Table = tableName,
                        ClrType = typeof(string),
                        MaxLength = field.FieldLength,
                        IsUnicode = true,
                        IsNullable = !field.PrimaryKey,
                    });
                    // A null table makes dc null. BuildTempTableFromInput passes null, so there
                    // only the migration operation is produced.
                    dc = table?.Columns.Add(field.Column, typeof(string));
                    break;

                #endregion

                #region "Number"

                case DataFieldType.Numeric:
                    // A missing or negative scale becomes 0: Scale null or -2 both give 0. The
                    // clamped scale and FieldLength go into a copy of the decimal mapping, and
                    // that copy's StoreType becomes the column type.
                    var scale = Math.Max(0, field.Scale.GetValueOrDefault());
                    var typeMapping = decimalMapping.Clone(field.FieldLength, scale);

                    columns.Add(new AddColumnOperation
                    {
                        Name = field.Column,
                        Table = tableName,
                        ClrType = typeof(decimal),
                        ColumnType = typeMapping.StoreType,
                        IsNullable = !field.PrimaryKey,
                    });
                    dc = table?.Columns.Add(field.Column, typeof(decimal));
                    break;

                #endregion

                #region "Date"

                // Datetime columns are nullable even for primary-key fields.
                case DataFieldType.Datetime:
                    columns.Add(new AddColumnOperation
                    {
                        Name = field.Column,
                        Table = tableName,
                        ClrType = typeof(DateTime),
                        IsNullable = true,
                    });
                    dc = table?.Columns.Add(field.Column, typeof(DateTime));

                    break;

                #endregion

                #region "Memo"

                // Memo and Rich get the same definition, a fixed 4000-character Unicode column
                // that ignores FieldLength.
                case DataFieldType.Memo:
                    columns.Add(new AddColumnOperation
                    {
                        Name = field.Column,
                        Table = tableName,
                        ClrType = typeof(string),
                        MaxLength = 4000,
                        IsUnicode = true,
                        IsNullable = !field.PrimaryKey,
                    });
                    dc = table?.Columns.Add(field.Column, typeof(string));
                    break;

                #endregion

                #region "Rich"

                case DataFieldType.Rich:
                    columns.Add(new AddColumnOperation
                    {
                        Name = field.Column,
                        Table = tableName,
                        ClrType = typeof(string),
                        MaxLength = 4000,
                        IsUnicode = true,
                        IsNullable = !field.PrimaryKey,
                    });

                    dc = table?.Columns.Add(field.Column, typeof(string));
                    break;

                #endregion

                #region "Integer"

                case DataFieldType.Integer:
                    // Integer columns are non-nullable for primary keys and also for fields whose
                    // NormalizedId is 1.
                    columns.Add(new AddColumnOperation
                    {
                        Name = field.Column,
                        Table = tableName,
                        ClrType = typeof(int),
                        IsNullable = !field.PrimaryKey && field.NormalizedId != 1,
                    });
                    dc = table?.Columns.Add(field.Column, typeof(int));

                    break;

                #endregion
                #region "Boolean"

                case DataFieldType.Boolean:
                    columns.Add(new AddColumnOperation
                    {
                        Name = field.Column,
                        Table = tableName,
                        ClrType = typeof(bool),
                        IsNullable = !field.PrimaryKey,
                    });
                    dc = table?.Columns.Add(field.Column, typeof(bool));

                    break;

                #endregion
            }

            return dc;
        }

        /// <summary>
        /// Fills table from JSON input, placing each field's value at the column index that mapping
        /// gives for its Id. The mapping lookup runs before fields with NormalizedId 1 or 2 are
        /// skipped, so those fields also need an entry. Numbers and dates missing from the input
        /// take the supplied defaults.
        /// </summary>
        protected void LoadParamOrDefault(DataTable table, JArray input, ICollection<DataFieldEntity> fields, IReadOnlyDictionary<int, int> mapping, int recordId, object defaultNumber, object defaultDate)
        {
            // Null or empty input still produces exactly one row, with sequence number 1 and type
            // defaults.
            if (input == null || input.Count <= 0)
            {
                var row = table.NewRow();
                if (fields?.Any() == true)
                {
                    foreach (var field in fields)
                    {
                        var targetId = mapping[field.Id];

                        // Fields with NormalizedId 1 or 2 are left as NewRow created them.
                        if (field.NormalizedId == 1 ||
                            field.NormalizedId == 2)
                            continue;

                        switch ((DataFieldType)field.BaseType)
                        {
                            case DataFieldType.Numeric:
                            case DataFieldType.Integer:
                                row[targetId] = defaultNumber;
                                break;

                            // On this path dates are set to DBNull, not defaultDate as in the
                            // per-element path.
                            case DataFieldType.Datetime:
                                row[targetId] = DBNull.Value;
                                break;

                            case DataFieldType.Boolean:
                                row[targetId] = false;
                                break;

                            // Text, Memo, Rich and any other type get an empty string.
                            default:
                                row[targetId] = string.Empty;
                                break;
                        }
                    }
                }

                row[0] = recordId;
                row[1] = 1;

                table.Rows.Add(row);
                return;
            }

            // One row per array element, numbered from 1: three elements give sequence values 1, 2
            // and 3.
            for (var i = 0; i < input.Count; i++)
            {
                var token = input[i];

                var row = table.NewRow();
                row[0] = recordId;
                row[1] = i + 1;

                // Unlike the empty-input branch, fields is not checked for null here.
                foreach (var field in fields)
                {
                    var targetId = mapping[field.Id];

                    if (field.NormalizedId == 1 ||
                        field.NormalizedId == 2)
                        continue;

                    // Normalized fields are read by an "r"-prefixed key and others by their Id.
                    // NormalizedId 5 reads "r5", while NormalizedId 0 with Id 42 reads "42". A
                    // negative NormalizedId also falls back to the Id.
                    var jsonToken = field.NormalizedId > 0
                        ? token[$"r{field.NormalizedId}"]
                        : token[$"{field.Id}"];

                    // A missing property counts as Null, which sends every branch below to its
                    // default.
                    var type = jsonToken?.Type ?? JTokenType.Null;

                    switch ((DataFieldType)field.BaseType)
                    {
                        #region "Number"

                        case DataFieldType.Numeric:
                        case DataFieldType.Integer:

                            // Only JSON integer or float tokens are converted, and both field
                            // types store a decimal. A value of 3 becomes 3m, while a numeric
                            // string such as "3" gets defaultNumber.
                            var @number = type == JTokenType.Integer || type == JTokenType.Float
                                ? (object)jsonToken.Value<decimal>()
                                : defaultNumber;

                            row[targetId] = number;
                            break;

                        #endregion

                        #region "Date"

                        case DataFieldType.Datetime:
                            // Only tokens already typed as Date are used. A date held as a plain
                            // String token falls back to defaultDate.
                            var dt = type == JTokenType.Date
                                ? (object)jsonToken.Value<DateTime>()
                                : defaultDate;

                            row[targetId] = dt;
                            break;

                        #endregion

                        #region "String"

                        // Text is not handled here; it takes the default branch below.
                        case DataFieldType.Memo:
                        case DataFieldType.Rich:
                            var str = type == JTokenType.String
                                ? jsonToken.Value<string>()
                                : string.Empty;

                            row[targetId] = str;
                            break;

                        #endregion

                        #region "Boolean"

                        case DataFieldType.Boolean:
                            // Only a JSON boolean true yields true. The string "true", the number
                            // 1 or a missing value all give false.
                            var flag = type == JTokenType.Boolean && jsonToken.Value<bool>();
                            row[targetId] = flag;

                            break;

                        #endregion

                        // Text fields read the token as a string, so non-string scalars are stored
                        // in their text form. A missing token gives an empty string.
                        default:
                            row[targetId] = jsonToken?.Value<string>() ?? string.Empty;
                            break;
                    }
                }

                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// Creates one table per distinct DataSheet mapping name and bulk-copies each bound
        /// DataTable into it. Only DataTable columns whose names are field ids of that sheet become
        /// table columns.
        /// </summary>
        public async Task BuildTempTableFromInput(IDbContextProvider contextProvider, IReadOnlyDictionary<DataSheetEntity, DataTable> tableParamBinding, IReadOnlyDictionary<int, HashSet<DataFieldEntity>> tableParamFields)
        {
            var dbContext = contextProvider.Context;

            var migrationBuilder = new List<MigrationOperation>();
            var datavalues = new Dictionary<DataTable, ICollection<BulkCopyColumnMapping>>();

            // The decimal mapping is looked up once and cloned per Numeric field in
            // AddColumnDefinition.
            var decimalMapping = contextProvider.RelationalTypeMappingSource.FindMapping(typeof(decimal));

            // Names are compared ignoring case. If two sheets map to "Tmp" and "TMP", only the
            // first is created and copied.
            var tableNameHash = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in tableParamBinding)
            {
                var table = kv.Key;
                if (table == null)
                    continue;

                var tableName = kv.Key.MappingName;
                if (string.IsNullOrWhiteSpace(tableName))
                    continue;

                if (!tableNameHash.Add(tableName))
                    continue;

                var createTable = new CreateTableOperation
                {
                    Name = tableName,
                };

                var columnMappings = new List<BulkCopyColumnMapping>();
                var dt = kv.Value;
                // The DataTable takes the mapping name so the later WriteToServerAsync call can
                // use it as the destination.
                dt.TableName = tableName;

                foreach (DataColumn dc in dt.Columns)
                {
                    // A column name that is not a number parses to 0 and matches only a field with
                    // Id 0. Unmatched columns stay in the DataTable without a table column or
                    // bulk-copy mapping.
                    int.TryParse(dc.ColumnName, out var fid);
                    var field = table.Children.FirstOrDefault(e => e.Id == fid);
                    if (field == null)
                        continue;

                    // add new column
                    AddColumnDefinition(tableName, field, decimalMapping, createTable.Columns, null);

                    // change original column name
                    dc.ColumnName = field.Column;
                    // Pairs the source column's ordinal with the renamed destination column.
                    columnMappings.Add(new BulkCopyColumnMapping(dc.Ordinal, field.Column));
                }

                migrationBuilder.Add(createTable);
                datavalues[dt] = columnMappings;
            }

            // With no table to create, no database calls are made.
            if (!migrationBuilder.Any())
                return;

            var dbConnection = dbContext.GetService<IRelationalConnection>();
            var migrationCommandExecutor = dbContext.GetService<IMigrationCommandExecutor>();
            var commands = dbContext.GetService<IMigrationsSqlGenerator>().Generate(migrationBuilder);

            // All CREATE TABLE commands run on the context's relational connection before any rows
            // are copied.
            await migrationCommandExecutor.ExecuteNonQueryAsync(commands, dbConnection);

            if (datavalues.Any())
            {
                // A single ISqlBulkCopy from the context receives the mappings and rows of every
                // table in turn.
                var bulkcopy = dbContext.GetService<ISqlBulkCopy>();

                foreach (var kv in datavalues)
                {
                    var columnMappings = kv.Value;
                    foreach (var columnMapping in columnMappings)
                        bulkcopy.AddColumnMapping(columnMapping);

                    // The destination is the TableName assigned when the tables were built.
                    await bulkcopy.WriteToServerAsync(kv.Key, kv.Key.TableName);
                }
            }
        }
    }
}
