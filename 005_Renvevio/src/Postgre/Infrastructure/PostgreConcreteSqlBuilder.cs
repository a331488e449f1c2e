/*
 * Creates, fills and removes the tables that formula evaluation reads, using PostgreSQL syntax.
 * The two build methods walk the same binding from sheet id to table name and skip unknown sheets
 * and blank names. Each table they build has the record id and row number as its first two
 * columns. The input method runs generated CREATE TABLE operations and then bulk-copies in-memory
 * DataTables; the store method sends one command of CREATE TABLE … AS and INSERT … SELECT pairs.
 * The Safe… methods and the database query only append text to a caller's command builder and
 * execute nothing.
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
using Newtonsoft.Json.Linq;
using Npgsql;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;

namespace Renvevio.Postgre.Infrastructure
{
    /// <summary>
    /// PostgreSQL commands for the tables a formula binds to its sheets: each bound table holds
    /// the record id and row number first, then the bound fields; it is filled from the input
    /// JSON ({sheet id: [rows]}) by bulk copy, or from the stored rows of the record.
    /// </summary>
    public class PostgreConcreteSqlBuilder : ConcreteSqlBuilderBase, IConcreteSqlBuilder
    {
        /// <summary>
        /// Every table's schema and rows are built in memory first, and all tables are created in
        /// one executed batch before any bulk copy, because the copies need the tables to exist.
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
                // Maps a field id to its DataTable column ordinal, which is used when the input
                // rows are loaded.
                var mapping = new Dictionary<int, int>();
                var fields = new List<DataFieldEntity>();

                AddKeyColumns(sheet, kv.Value, createTable, table);

                // A sheet with no bound fields still gets a table holding only the two key
                // columns.
                tableParamFields.TryGetValue(kv.Key, out var bound);
                foreach (var field in bound ?? Enumerable.Empty<DataFieldEntity>())
                {
                    // The record id and row number already exist as ordinals 0 and 1 from
                    // AddKeyColumns, so reserved field 1 maps to 0 and field 2 maps to 1 instead
                    // of adding a second column.
                    if (field.NormalizedId == 1 || field.NormalizedId == 2)
                    {
                        mapping[field.Id] = field.NormalizedId - 1;
                    }
                    else
                    {
                        var column = AddColumnDefinition(kv.Value, field, decimalMapping, createTable.Columns, table);
                        // A field with no column definition is left out of both mapping and
                        // fields, so none of its input values are loaded.
                        if (column == null)
                            continue;
                        mapping[field.Id] = column.Ordinal;
                    }

                    fields.Add(field);
                }

                // The sheet's rows are read from the input under the sheet id as a string key,
                // e.g. param["12"] for sheet 12; a missing entry or a token that is not an array
                // arrives as null.
                LoadParamOrDefault(table, param?[$"{sheet.Id}"] as JArray, fields, mapping, recordId, 0m, DBNull.Value);

                operations.Add(createTable);
                tables.Add(table);
            }

            // Nothing is executed when no binding produced a table.
            if (!operations.Any())
                return;

            var connection = dbContext.GetService<IRelationalConnection>();
            // All CREATE TABLE operations go through the migrations SQL generator and executor in
            // one call, on the context's own relational connection.
            var commands = dbContext.GetService<IMigrationsSqlGenerator>().Generate(operations);
            await dbContext.GetService<IMigrationCommandExecutor>().ExecuteNonQueryAsync(commands, connection);

            var bulkCopy = dbContext.GetService<ISqlBulkCopy>();
            foreach (var table in tables)
            {
                // Each DataTable was named after its binding, which is also the name of the table
                // it is copied into.
                await bulkCopy.WriteToServerAsync(table, table.TableName);
            }
        }

        /// <summary>
        /// CREATE TABLE … AS takes no parameters in PostgreSQL, so the table is made empty from the
        /// query and the record's rows are inserted with the record id as a parameter.
        /// </summary>
        public async Task BuildTempTableFromStore(IDbContextProvider contextProvider, IReadOnlyCollection<DataSheetEntity> dataSheets, IReadOnlyDictionary<int, string> tableParamBinding, IReadOnlyDictionary<int, HashSet<DataFieldEntity>> tableParamFields, int recordId)
        {
            var helper = contextProvider.RuntimeSqlGenerationHelper;
            // One builder collects the statements for every bound table, so all of them are sent
            // as a single command.
            var builder = contextProvider.Context.GetService<IRelationalCommandBuilderFactory>().Create();
            const string recordParameter = "__record_id";
            var any = false;

            foreach (var kv in tableParamBinding)
            {
                var sheet = dataSheets?.FirstOrDefault(e => e.Id == kv.Key);
                if (sheet == null || string.IsNullOrWhiteSpace(kv.Value))
                    continue;

                // The record id column is the sheet's reserved field 1, falling back to "rid"; the
                // same column filters the rows that are inserted.
                var rid = sheet.Children.FirstOrDefault(e => e.NormalizedId == 1)?.Column ?? "rid";
                var oby = sheet.Children.FirstOrDefault(e => e.NormalizedId == 2)?.Column;

                tableParamFields.TryGetValue(kv.Key, out var bound);
                var columns = new List<string>
                {
                    helper.DelimitIdentifier(rid),
                    // A master sheet has one row per record and no row number of its own.
                    oby != null ? helper.DelimitIdentifier(oby) : "1 AS " + helper.DelimitIdentifier("obyid"),
                };
                // Reserved fields are dropped here because the first two entries already select
                // them; the remaining columns follow the bound set's enumeration order.
                columns.AddRange((bound ?? Enumerable.Empty<DataFieldEntity>())
                    .Where(e => e.NormalizedId != 1 && e.NormalizedId != 2)
                    .Select(e => helper.DelimitIdentifier(e.Column)));

                // Both statements below reuse this one select text, so the INSERT, which has no
                // column list, lines up with the columns the CREATE took from it.
                var select = "SELECT " + string.Join(", ", columns)
                    + " FROM " + helper.DelimitIdentifier(sheet.TableName());

                // For binding "t1" on a sheet whose table is "s" and whose record column is "RID",
                // this appends CREATE TABLE "t1" AS SELECT "RID", … FROM "s" WITH NO DATA, then
                // INSERT INTO "t1" SELECT … FROM "s" WHERE "RID" = the record parameter.
                builder.Append("CREATE TABLE ").Append(helper.DelimitIdentifier(kv.Value))
                    .Append(" AS ").Append(select).Append(" WITH NO DATA")
                    .AppendLine(helper.StatementTerminator)
                    .Append("INSERT INTO ").Append(helper.DelimitIdentifier(kv.Value)).Append(" ")
                    .Append(select)
                    .Append(" WHERE ").Append(helper.DelimitIdentifier(rid)).Append(" = ")
                    .Append(helper.GenerateParameterName(recordParameter))
                    .AppendLine(helper.StatementTerminator);
                any = true;
            }

            // When no binding matched a sheet, the builder is empty and no command runs.
            if (!any)
                return;

            // The parameter is registered once, after the loop, because every INSERT refers to the
            // same name; its value is passed again at execution under that name.
            builder.AddRawParameter(recordParameter, new NpgsqlParameter(recordParameter, NpgsqlTypes.NpgsqlDbType.Integer) { Value = recordId });
            await builder.Build().ExecuteNonQueryAsync(contextProvider.CreateParameterObject(new Dictionary<string, object> { [recordParameter] = recordId }));
        }

        /// <summary>
        /// Blank names are skipped, and IF EXISTS keeps a missing table from failing the batch.
        /// </summary>
        public void BuildSafeDeleteTableCommand(IDbContextProvider contextProvider, IEnumerable<string> names, IRelationalCommandBuilder builder)
        {
            var helper = contextProvider.RuntimeSqlGenerationHelper;
            foreach (var name in names.Where(e => !string.IsNullOrWhiteSpace(e)))
            {
                builder.Append("DROP TABLE IF EXISTS ").Append(helper.DelimitIdentifier(name))
                    .AppendLine(helper.StatementTerminator);
            }
        }

        /// <summary>
        /// PostgreSQL has no TRUNCATE … IF EXISTS; a DO block truncates each table that exists.
        /// </summary>
        public void BuildSafeTruncateTableCommand(IDbContextProvider contextProvider, IEnumerable<string> names, IRelationalCommandBuilder builder)
        {
            var helper = contextProvider.RuntimeSqlGenerationHelper;
            foreach (var name in names.Where(e => !string.IsNullOrWhiteSpace(e)))
            {
                // The name is delimited first and then has its single quotes doubled, so the
                // quoted identifier fits inside the to_regclass string literal, which yields NULL
                // for a missing table instead of an error.
                var table = helper.DelimitIdentifier(name);
                builder.Append("DO $renvevio$ BEGIN IF to_regclass('").Append(table.Replace("'", "''"))
                    .Append("') IS NOT NULL THEN TRUNCATE TABLE ").Append(table)
                    .Append("; END IF; END $renvevio$")
                    .AppendLine(helper.StatementTerminator);
            }
        }

        public void BuildSafeDeleteViewCommand(IDbContextProvider contextProvider, IEnumerable<string> names, IRelationalCommandBuilder builder)
        {
            var helper = contextProvider.RuntimeSqlGenerationHelper;
            foreach (var name in names.Where(e => !string.IsNullOrWhiteSpace(e)))
            {
                // Follows the same pattern as the table drop, but for views.
                builder.Append("DROP VIEW IF EXISTS ").Append(helper.DelimitIdentifier(name))
                    .AppendLine(helper.StatementTerminator);
            }
        }

        public void BuildQueryDatabaseCommand(IRelationalCommandBuilder builder)
        {
            // Lists the server's non-template databases by name, in sorted order.
            builder.Append("SELECT datname AS name FROM pg_database WHERE NOT datistemplate ORDER BY datname;");
        }

        /// <summary>
        /// The record id and row number columns, named as the sheet's reserved fields are.
        /// </summary>
        private static void AddKeyColumns(DataSheetEntity sheet, string tableName, CreateTableOperation createTable, DataTable table)
        {
            // When the sheet has no reserved fields, the key columns default to RID and OBYID.
            var rid = sheet.Children.FirstOrDefault(e => e.NormalizedId == 1)?.Column ?? "RID";
            var oby = sheet.Children.FirstOrDefault(e => e.NormalizedId == 2)?.Column ?? "OBYID";

            // The record id is added first and the row number second, giving ordinals 0 and 1,
            // which the reserved-field mapping in BuildTempTableFromInput relies on.
            foreach (var name in new[] { rid, oby })
            {
                createTable.Columns.Add(new AddColumnOperation
                {
                    Name = name,
                    Table = tableName,
                    ClrType = typeof(int),
                    IsNullable = false,
                });
                // The DataTable gets the same columns in the same order as the CREATE TABLE
                // operation, keeping the in-memory layout in step with the created table.
                table.Columns.Add(name, typeof(int));
            }
        }
    }
}
