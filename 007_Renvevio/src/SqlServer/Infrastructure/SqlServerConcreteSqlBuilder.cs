/*
 * Creates and fills the tables a formula binds to data sheets on SQL Server, either from posted
 * JSON or by copying one record's stored rows, and builds guarded drop and truncate batches. The
 * input path collects one create-table operation and one DataTable per bound sheet, runs all the
 * creates as one migration batch, then bulk copies each DataTable into its table. The store path
 * appends one SELECT INTO per sheet to a single command that shares one record id parameter. In
 * both paths a sheet missing from the list or bound to a blank table name is skipped, and nothing
 * is sent when none remain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;

namespace Renvevio.SqlServer.Infrastructure
{
    /// <summary>
    /// SQL Server commands for the tables a formula binds to its sheets: each bound table holds
    /// the record id (RID) and row number (OBYID) first, then the bound fields; it is filled from
    /// the input JSON ({sheet id: [rows]}) by bulk copy, or from the stored rows of the record.
    /// </summary>
    public class SqlServerConcreteSqlBuilder : ConcreteSqlBuilderBase, IConcreteSqlBuilder
    {
        /// <summary>
        /// The binding maps a sheet id to its table name, and the field map gives the fields the
        /// formula reads per sheet; a sheet with no entry there gets a table of only the two key
        /// columns.
        /// </summary>
        public async Task BuildTempTableFromInput(IDbContextProvider contextProvider, IReadOnlyCollection<DataSheetEntity> dataSheets, IReadOnlyDictionary<int, string> tableParamBinding, IReadOnlyDictionary<int, HashSet<DataFieldEntity>> tableParamFields, int recordId, JToken param)
        {
            var dbContext = contextProvider.Context;
            var decimalMapping = contextProvider.RelationalTypeMappingSource.FindMapping(typeof(decimal));
            var operations = new List<MigrationOperation>();
            var tables = new List<DataTable>();

            foreach (var kv in tableParamBinding)
            {
                var sheet = dataSheets?.FirstOrDefault(e => e.Id == kv.Key);
                if (sheet == null || string.IsNullOrWhiteSpace(kv.Value))
                    continue;

                var createTable = new CreateTableOperation { Name = kv.Value };
                var table = new DataTable(kv.Value);
                var mapping = new Dictionary<int, int>();
                var fields = new List<DataFieldEntity>();

                AddKeyColumns(sheet, kv.Value, createTable, table);

                tableParamFields.TryGetValue(kv.Key, out var bound);
                foreach (var field in bound ?? Enumerable.Empty<DataFieldEntity>())
                {
                    if (field.NormalizedId == 1 || field.NormalizedId == 2)
                    {
                        // Reserved fields read into the key columns AddKeyColumns placed first:
                        // NormalizedId 1 maps to ordinal 0 and 2 to ordinal 1, so a field with Id
                        // 40 and NormalizedId 2 loads into the second, row number, column.
                        mapping[field.Id] = field.NormalizedId - 1;
                    }
                    else
                    {
                        var column = AddColumnDefinition(kv.Value, field, decimalMapping, createTable.Columns, table);
                        // A field for which AddColumnDefinition gives no column is left out of
                        // both the mapping and the field list, so it is never loaded.
                        if (column == null)
                            continue;
                        mapping[field.Id] = column.Ordinal;
                    }

                    // Reserved fields are added to the list as well, so the loader fills the key
                    // columns through the same mapping.
                    fields.Add(field);
                }

                // The rows are looked up under the sheet id as text, e.g. param["12"] for sheet
                // 12; a null param, a missing key or a value that is not an array passes null.
                LoadParamOrDefault(table, param?[$"{sheet.Id}"] as JArray, fields, mapping, recordId, 0m, DBNull.Value);

                operations.Add(createTable);
                tables.Add(table);
            }

            // Without any usable sheet no service is resolved and no SQL is sent.
            if (!operations.Any())
                return;

            // All create-table operations run before any bulk copy, because each copy writes into
            // a table that must already exist.
            var connection = dbContext.GetService<IRelationalConnection>();
            var commands = dbContext.GetService<IMigrationsSqlGenerator>().Generate(operations);
            await dbContext.GetService<IMigrationCommandExecutor>().ExecuteNonQueryAsync(commands, connection);

            var bulkCopy = dbContext.GetService<ISqlBulkCopy>();
            foreach (var table in tables)
            {
                await bulkCopy.WriteToServerAsync(table, table.TableName);
            }
        }

        /// <summary>
        /// Copies the bound columns of one record's stored rows into new tables by SELECT INTO, one
        /// statement per sheet in a single batch, so each statement creates its own target table.
        /// </summary>
        public async Task BuildTempTableFromStore(IDbContextProvider contextProvider, IReadOnlyCollection<DataSheetEntity> dataSheets, IReadOnlyDictionary<int, string> tableParamBinding, IReadOnlyDictionary<int, HashSet<DataFieldEntity>> tableParamFields, int recordId)
        {
            var helper = contextProvider.RuntimeSqlGenerationHelper;
            var builder = contextProvider.Context.GetService<IRelationalCommandBuilderFactory>().Create();
            const string recordParameter = "__record_id";
            var any = false;

            foreach (var kv in tableParamBinding)
            {
                var sheet = dataSheets?.FirstOrDefault(e => e.Id == kv.Key);
                if (sheet == null || string.IsNullOrWhiteSpace(kv.Value))
                    continue;

                // The record id column is the sheet's field with NormalizedId 1, else RID; it is
                // both the first selected column and the filter column.
                var rid = sheet.Children.FirstOrDefault(e => e.NormalizedId == 1)?.Column ?? "RID";
                var oby = sheet.Children.FirstOrDefault(e => e.NormalizedId == 2)?.Column;

                tableParamFields.TryGetValue(kv.Key, out var bound);
                var columns = new List<string>
                {
                    helper.DelimitIdentifier(rid),
                    // A master sheet has one row per record and no row number of its own.
                    oby != null ? helper.DelimitIdentifier(oby) : "1 AS " + helper.DelimitIdentifier("OBYID"),
                };
                // Reserved fields are skipped here because they already fill the first two
                // columns, and selecting them again would give SELECT INTO duplicate column names;
                // with bound fields Amount and Note the statement comes out as SELECT [RID],
                // [OBYID], [Amount], [Note] INTO [target] FROM [sheet table] WHERE [RID] =
                // @__record_id.
                columns.AddRange((bound ?? Enumerable.Empty<DataFieldEntity>())
                    .Where(e => e.NormalizedId != 1 && e.NormalizedId != 2)
                    .Select(e => helper.DelimitIdentifier(e.Column)));

                builder.Append("SELECT ")
                    .Append(string.Join(", ", columns))
                    .Append(" INTO ").Append(helper.DelimitIdentifier(kv.Value))
                    .Append(" FROM ").Append(helper.DelimitIdentifier(sheet.TableName()))
                    .Append(" WHERE ").Append(helper.DelimitIdentifier(rid)).Append(" = ")
                    .Append(helper.GenerateParameterName(recordParameter))
                    .AppendLine(helper.StatementTerminator);
                any = true;
            }

            // No statement was appended, so the parameter is not added and nothing is executed.
            if (!any)
                return;

            // One int parameter serves every statement of the batch, so it is added once, after
            // the loop.
            builder.AddRawParameter(recordParameter, new SqlParameter(recordParameter, SqlDbType.Int) { Value = recordId });
            await builder.Build().ExecuteNonQueryAsync(contextProvider.CreateParameterObject(null));
        }

        public void BuildSafeDeleteTableCommand(IDbContextProvider contextProvider, IEnumerable<string> names, IRelationalCommandBuilder builder)
        {
            // Type U limits the existence check to user tables, so a view of the same name is not
            // dropped by this command.
            AppendIfExists(contextProvider, names, "U", "DROP TABLE", builder);
        }

        public void BuildSafeTruncateTableCommand(IDbContextProvider contextProvider, IEnumerable<string> names, IRelationalCommandBuilder builder)
        {
            AppendIfExists(contextProvider, names, "U", "TRUNCATE TABLE", builder);
        }

        public void BuildSafeDeleteViewCommand(IDbContextProvider contextProvider, IEnumerable<string> names, IRelationalCommandBuilder builder)
        {
            AppendIfExists(contextProvider, names, "V", "DROP VIEW", builder);
        }

        public void BuildQueryDatabaseCommand(IRelationalCommandBuilder builder)
        {
            // Lists the database names sys.databases returns, in alphabetical order.
            builder.Append("SELECT name FROM sys.databases ORDER BY name;");
        }

        /// <summary>
        /// IF OBJECT_ID(@name, type) IS NOT NULL &lt;statement&gt; [name]; for each name, the name
        /// passed as a parameter.
        /// </summary>
        private static void AppendIfExists(IDbContextProvider contextProvider, IEnumerable<string> names, string objectType, string statement, IRelationalCommandBuilder builder)
        {
            var helper = contextProvider.RuntimeSqlGenerationHelper;
            // The counter gives each name its own parameter, __object_0, __object_1 and so on;
            // blank names are filtered out before it advances, so the numbers stay consecutive.
            var index = 0;

            foreach (var name in names.Where(e => !string.IsNullOrWhiteSpace(e)))
            {
                var parameter = "__object_" + index++;
                // The parameter holds the delimited name, e.g. [tmp_a], which OBJECT_ID resolves
                // in the same way as the identifier in the statement that follows.
                builder.AddRawParameter(parameter, new SqlParameter(parameter, SqlDbType.NVarChar) { Value = helper.DelimitIdentifier(name) });
                builder.Append("IF OBJECT_ID(").Append(helper.GenerateParameterName(parameter))
                    .Append(", N'").Append(objectType).Append("') IS NOT NULL ")
                    .Append(statement).Append(" ").Append(helper.DelimitIdentifier(name))
                    .AppendLine(helper.StatementTerminator);
            }
        }

        /// <summary>
        /// The record id and row number columns, named as the sheet's reserved fields are.
        /// </summary>
        private static void AddKeyColumns(DataSheetEntity sheet, string tableName, CreateTableOperation createTable, DataTable table)
        {
            // Falls back to RID and OBYID when the sheet has no reserved field of that kind;
            // unlike the store path, the row number column is always created here, so a master
            // sheet's table also has one.
            var rid = sheet.Children.FirstOrDefault(e => e.NormalizedId == 1)?.Column ?? "RID";
            var oby = sheet.Children.FirstOrDefault(e => e.NormalizedId == 2)?.Column ?? "OBYID";

            // The order sets the record id at ordinal 0 and the row number at ordinal 1, the
            // positions the field mapping uses for NormalizedId 1 and 2; both are non-null int in
            // the operation and in the DataTable, so the bulk copy types match.
            foreach (var name in new[] { rid, oby })
            {
                createTable.Columns.Add(new AddColumnOperation
                {
                    Name = name,
                    Table = tableName,
                    ClrType = typeof(int),
                    IsNullable = false,
                });
                table.Columns.Add(name, typeof(int));
            }
        }
    }
}
