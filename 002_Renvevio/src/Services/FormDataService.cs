/*
 * Builds ADO.NET DataSets for writing a submitted form back to the database tables described by a
 * template of sheets. An add or update first reads an empty schema for every sheet's table through
 * a zero-row SELECT, then drops primary keys and constraint checks from that schema. Client rows
 * are then copied into it, with each field converted by its base type. Client tables are named by
 * sheet id: a bare id holds new rows on add and updated rows on update, and the suffixes "_add"
 * and "_del" hold the extra rows on update. Each output row's DataRowState records its intended
 * insert, update or delete. The record id and the detail index columns are filled last, from a
 * sequence generator on add, or from the master row's id and the stored maximum index on update.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    /// <summary>
    /// Converts client-submitted form data into schema-shaped DataSets for new and updated form
    /// records, using the context provider for schema, id and index queries.
    /// </summary>
    public class FormDataService : IFormDataService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the DbContext, its connection and the SQL helper used to delimit identifiers
        /// and name parameters.
        /// </summary>
        private readonly IDbContextProvider _contextProvider;
        /// <summary>
        /// Maps DefinedColumn values to normalized column names; each method creates its own
        /// generator from it.
        /// </summary>
        private readonly INameGeneratorFactory _nameGeneratorFactory;

        public FormDataService(ILogger<FormDataService> logger,
                               IDbContextProvider contextProvider,
                               INameGeneratorFactory nameGeneratorFactory)
        {
            _logger = logger;
            _contextProvider = contextProvider;
            _nameGeneratorFactory = nameGeneratorFactory;
        }
        /// <summary>
        /// Builds the DataSet for a new form record: schema, converted rows, master audit columns,
        /// then a freshly drawn record id applied to every table.
        /// </summary>
        public async Task<DataSet> ProcessAddFormAsync(IList<DataSheetEntity> template, DataSet dataSet, UserContext profile, bool workflow)
        {
            if (template == null || !template.Any()) { throw new ArgumentNullException(nameof(template)); }
            if (dataSet == null || dataSet.IsNullOrEmpty()) { throw new ArgumentNullException(nameof(dataSet)); }
            // The profile id must be positive because it is written into the master row's FillUid
            // column.
            if (profile == null || profile.Id < 1) { throw new ArgumentException(nameof(profile)); }

            var nameGenerator = _nameGeneratorFactory.CreateObjectNameGenerator();
            string ObjectNameGen(DefinedColumn e) => nameGenerator.GenerateNormalizedColumnName(e);

            // On add the master schema requests every system column stamped below, so those
            // columns exist even when no form field maps to them.
            DataSet LoadSchema()
            {
                IEnumerable<string> columnProvider(DataSheetEntity sheet)
                {
                    var columns = new List<DefinedColumn>() { DefinedColumn.Id };
                    // Every sheet gets Id; the switch adds more system columns by sheet type, and
                    // any other type keeps only Id. For example, a Detail sheet reads Id and Index
                    // ahead of its own field columns.
                    switch ((DataSheetType)sheet.Type)
                    {
                        case DataSheetType.Master:
                            columns.AddRange(new DefinedColumn[] { DefinedColumn.FillUid, DefinedColumn.FillOid, DefinedColumn.FiilDate, DefinedColumn.ModUid, DefinedColumn.ModDate, DefinedColumn.Workflow, DefinedColumn.Lock, DefinedColumn.State, DefinedColumn.Tag });
                            break;
                        case DataSheetType.Detail:
                            columns.Add(DefinedColumn.Index);
                            break;
                        case DataSheetType.Cross:
                            columns.Add(DefinedColumn.Index);
                            columns.Add(DefinedColumn.RIndex);
                            columns.Add(DefinedColumn.CIndex);
                            break;
                    }
                    return columns.Select(e => ObjectNameGen(e));
                }
                // GetDataTableSchema closes this connection when it finishes.
                var conn = _contextProvider.Context.Database.GetDbConnection();
                return GetDataTableSchema(conn, template, columnProvider);
            }
            var formData = LoadSchema();
            // Must run before any rows are added: new rows have no Id or Index until
            // FixRecordIdentifier runs at the end, and a live primary key would reject those null
            // or repeated key values.
            RemovePrimaryKeyConstraints(formData);
            // On add, each client table is named by the bare sheet id, e.g. sheet 12 is read from
            // table "12".
            ConvertAddTable(template, e => e.Id.ToString(), dataSet, formData);

            var masterSheet = template.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
            if (masterSheet == null || masterSheet.Id <= 0 || string.IsNullOrWhiteSpace(masterSheet.TableName))
            {
                throw new Exception("Master sheet information invalid!");
            }
            var masterTable = formData.Tables[masterSheet.TableName];
            if (masterTable == null) { throw new Exception("Target master table schema missing!"); }

            // Reuses the first submitted master row when there is one, otherwise creates a blank
            // row; only that one row is stamped.
            var masterRow = masterTable.Rows.Count < 1 ? masterTable.NewRow() : masterTable.Rows[0];
            masterRow[ObjectNameGen(DefinedColumn.FillUid)] = profile.Id;
            masterRow[ObjectNameGen(DefinedColumn.FillOid)] = profile.DeptId;
            masterRow[ObjectNameGen(DefinedColumn.FiilDate)] = DateTime.Now;
            masterRow[ObjectNameGen(DefinedColumn.ModUid)] = 0;
            masterRow[ObjectNameGen(DefinedColumn.Workflow)] = workflow;
            masterRow[ObjectNameGen(DefinedColumn.Lock)] = 1;
            masterRow[ObjectNameGen(DefinedColumn.State)] = 0;
            masterRow[ObjectNameGen(DefinedColumn.Tag)] = 0;
            // A newly created row still has to be attached, while a row taken from Rows[0] already
            // belongs to the table.
            if (masterTable.Rows.Count < 1)
            {
                masterTable.Rows.Add(masterRow);
            }
            // generate id
            var generator = _contextProvider.Context.GetService<ISequenceValueGeneratorFactory>().Create(GeneratorIdentity.FormReport, 1, _logger);
            int recordId = await generator.NextAsync();
            // No index table is passed, so Added detail and cross rows are numbered from 0: the
            // counter starts at -1 and is pre-incremented, giving 0, 1, 2 for three new rows.
            FixRecordIdentifier(template, recordId, formData);
            return formData;
        }

        /// <summary>
        /// 更新表单主数据
        /// </summary>
        /// <param name="template">表单内容描述</param>
        /// <param name="dataSet">通过表单客户端提交回来的数据集</param>
        /// <param name="profile">用户信息对象，用于操作审计的标记</param>
        /// <returns></returns>
        public async Task<DataSet> ProcessUpdateFormAsync(IList<DataSheetEntity> template, DataSet dataSet, UserContext profile)
        {
            // The same argument checks as on add; here the master sheet is also validated before
            // any database work.
            if (template == null || !template.Any()) { throw new ArgumentNullException(nameof(template)); }
            if (dataSet == null || dataSet.IsNullOrEmpty()) { throw new ArgumentNullException(nameof(dataSet)); }
            if (profile == null || profile.Id < 1) { throw new ArgumentException(nameof(profile)); }

            var masterSheet = template.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
            if (masterSheet == null || masterSheet.Id <= 0 || string.IsNullOrWhiteSpace(masterSheet.TableName))
            {
                throw new Exception("Master sheet information invalid!");
            }

            var nameGenerator = _nameGeneratorFactory.CreateObjectNameGenerator();
            string ObjectNameGen(DefinedColumn e) => nameGenerator.GenerateNormalizedColumnName(e);

            DataSet LoadSchema()
            {
                // On update the master schema carries only ModUid and ModDate besides Id, so the
                // fill and state columns are absent from the rows produced here.
                IEnumerable<string> columnProvider(DataSheetEntity sheet)
                {
                    var columns = new List<DefinedColumn>() { DefinedColumn.Id };
                    switch ((DataSheetType)sheet.Type)
                    {
                        case DataSheetType.Master:
                            columns.AddRange(new DefinedColumn[] { DefinedColumn.ModUid, DefinedColumn.ModDate });
                            break;
                        case DataSheetType.Detail:
                            columns.Add(DefinedColumn.Index);
                            break;
                        case DataSheetType.Cross:
                            columns.Add(DefinedColumn.Index);
                            columns.Add(DefinedColumn.RIndex);
                            columns.Add(DefinedColumn.CIndex);
                            break;
                    }
                    return columns.Select(e => ObjectNameGen(e));
                }
                var conn = _contextProvider.Context.Database.GetDbConnection();
                return GetDataTableSchema(conn, template, columnProvider);
            }
            var formData = LoadSchema();
            RemovePrimaryKeyConstraints(formData);
            // Updated rows come from the table named by the bare sheet id and are marked Modified.
            ConvertUpdateTable(template, e => e.Id.ToString(), dataSet, formData);

            var masterTable = formData.Tables[masterSheet.TableName];
            if (masterTable == null) { throw new Exception("Target master table schema missing!"); }
            // A master update row is required; its Id, copied from the client's "id" column,
            // identifies the record.
            var masterRow = masterTable.Rows[0];
            masterRow[ObjectNameGen(DefinedColumn.ModUid)] = profile.Id;
            masterRow[ObjectNameGen(DefinedColumn.ModDate)] = DateTime.Now;

            var recordId = Convert.ToInt32(masterRow[ObjectNameGen(DefinedColumn.Id)]);
            // Reads the current maximum index of each non-master table for this record, -1 where
            // none is stored.
            var indexs = await GetFormRecordIndex(_contextProvider.Context.Database.GetDbConnection(), template, recordId);
            // Added and deleted rows are appended after the updated ones, each table drawing from
            // the client tables "<id>_add" and "<id>_del".
            ConvertAddTable(template, e => e.Id.ToString() + "_add", dataSet, formData);
            ConvertDeleteTable(template, e => e.Id.ToString() + "_del", dataSet, formData, recordId);
            // With the index table, new detail rows continue after the stored maximum: a stored
            // maximum of 4 gives two new rows indexes 5 and 6. Modified rows keep their client
            // index, and Deleted rows are left untouched.
            FixRecordIdentifier(template, recordId, formData, indexs);
            await Task.CompletedTask;
            return formData;
        }

        /// <summary>
        /// 将数值内容从客户端依据字段类型转换成需要写入数据库的值
        /// </summary>
        /// <param name="field">字段类型描述</param>
        /// <param name="from">数据源</param>
        /// <param name="dest">数据目标</param>
        /// <returns></returns>
        private bool ConvertDataFieldValue(DataFieldEntity field, DataRow from, DataRow dest)
        {
            // Reads the client value by field id and writes it under the field's column; returns
            // false and leaves the destination unset for an unknown base type.
            bool result = true;
            string column = field.Column;
            // The client column is the field id as text, e.g. field 305 is read from column "305".
            object valueFrom = from[field.Id.ToString()];
            switch ((DataFieldType)field.BaseType)
            {
                case DataFieldType.Text: dest[column] = valueFrom?.ToString() ?? String.Empty; break;
                case DataFieldType.Numeric:
                    if (Double.TryParse(valueFrom.ToString(), out double valueNum))
                    {
                        // Math.Round accepts only 0 to 15 digits, so the scale is clamped to that
                        // range; a null scale means 0 decimals, so 2.5 becomes 3 with AwayFromZero
                        // rather than 2.
                        int decimals = Math.Max(0, Math.Min(15, field.Scale ?? 0));
                        dest[column] = Math.Round(valueNum, decimals, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // Text that does not parse as a number is stored as 0, not as null.
                        dest[column] = 0;
                    }
                    break;
                case DataFieldType.Datetime:
                    // DateTime values pass through unchanged; anything else is parsed with the
                    // current culture, and null or unparseable input becomes DBNull and is logged.
                    if (valueFrom is DateTime value) { dest[column] = value; }
                    else
                    {
                        if (DateTime.TryParse(valueFrom?.ToString(), out value))
                        {
                            dest[column] = value;
                        }
                        else
                        {
                            dest[column] = DBNull.Value;
                            _logger.LogError($"ConvertDataFieldValue:Parse {valueFrom} to Datetime failed!");
                        }
                    }
                    break;
                case DataFieldType.Boolean: dest[column] = valueFrom ?? string.Empty; break;
                case DataFieldType.Decimal: dest[column] = valueFrom ?? string.Empty; break;
                default: result = false; break;
            }
            return result;
        }

        /// <summary>
        /// Appends every client row as a new output row, whose RowState is Added; Id and Index stay
        /// empty for FixRecordIdentifier to fill.
        /// </summary>
        private void ConvertAddTable(IList<DataSheetEntity> template, Func<DataSheetEntity, string> table, DataSet input, DataSet output)
        {
            // Only Master, Detail and Cross sheets are converted; other sheet types are ignored.
            Func<DataSheetEntity, bool> filter = e => e.Type == (int)DataSheetType.Master || e.Type == (int)DataSheetType.Detail || e.Type == (int)DataSheetType.Cross;
            foreach (var sheet in template.Where(filter))
            {
                // The builder maps a sheet to its client table name, so one method serves both the
                // plain add tables and the "_add" tables.
                var tableInput = table.Invoke(sheet);
                if (string.IsNullOrEmpty(tableInput))
                {
                    throw new ArgumentNullException(nameof(table), $"Null or empty table name returned from builder with sheet({sheet.Id},{sheet.TableName})");
                }
                var tableAdd = input.Tables[tableInput];
                if (tableAdd == null || tableAdd.Rows.Count <= 0)
                {
                    _logger.LogInformation($"Add-table of sheet {sheet.Id} is null or empty, process skiped");
                    continue;
                }
                var nameGenerator = _nameGeneratorFactory.CreateObjectNameGenerator();
                string ColumnName(DefinedColumn e) => nameGenerator.GenerateNormalizedColumnName(e);

                // Cross rows also carry grid coordinates, copied from the client's "row" and "col"
                // columns into RIndex and CIndex.
                var custom = sheet.Type == (int)DataSheetType.Cross;
                var tableOutput = output.Tables[sheet.TableName];
                foreach (DataRow rowInput in tableAdd.Rows)
                {
                    var rowOutput = tableOutput.NewRow();
                    // All is used here as a loop. The lambda always returns true, so every field
                    // owned by the sheet is visited, and fields of an unknown type are left unset.
                    sheet.Children.Where(e => e.Owner == sheet.Id).All(field => { ConvertDataFieldValue(field, rowInput, rowOutput); return true; });
                    if (custom)
                    {
                        rowOutput[ColumnName(DefinedColumn.RIndex)] = rowInput["row"];
                        rowOutput[ColumnName(DefinedColumn.CIndex)] = rowInput["col"];
                    }
                    tableOutput.Rows.Add(rowOutput);
                }
            }
        }
        /// <summary>
        /// Like ConvertAddTable, but each row also copies its key from the client and ends in the
        /// Modified state.
        /// </summary>
        private void ConvertUpdateTable(IList<DataSheetEntity> template, Func<DataSheetEntity, string> table, DataSet input, DataSet output)
        {
            Func<DataSheetEntity, bool> filter = e => e.Type == (int)DataSheetType.Master || e.Type == (int)DataSheetType.Detail || e.Type == (int)DataSheetType.Cross;
            foreach (var sheet in template.Where(filter))
            {
                var tableInput = table.Invoke(sheet);
                if (string.IsNullOrEmpty(tableInput))
                {
                    throw new ArgumentNullException(nameof(table), $"Null or empty table name returned from builder with sheet({sheet.Id},{sheet.TableName})");
                }
                var tableUpdate = input.Tables[tableInput];
                if (tableUpdate == null || tableUpdate.Rows.Count <= 0)
                {
                    _logger.LogInformation($"Update-table of sheet {sheet.Id} is null or empty, process skiped");
                    continue;
                }
                var nameGenerator = _nameGeneratorFactory.CreateObjectNameGenerator();
                string ColumnName(DefinedColumn e) => nameGenerator.GenerateNormalizedColumnName(e);

                var custom = sheet.Type == (int)DataSheetType.Cross;
                // Master rows are keyed by the client's "id" column and detail or cross rows by
                // "index", written into Id or Index respectively.
                var inputPrimary = sheet.Type == (int)DataSheetType.Master ? "id" : "index";
                var outputPrimary = sheet.Type == (int)DataSheetType.Master ? ColumnName(DefinedColumn.Id) : ColumnName(DefinedColumn.Index);

                var tableOutput = output.Tables[sheet.TableName];
                foreach (DataRow rowInput in tableUpdate.Rows)
                {
                    var rowOutput = tableOutput.NewRow();
                    rowOutput[outputPrimary] = rowInput[inputPrimary];
                    sheet.Children.Where(e => e.Owner == sheet.Id).All(field => { ConvertDataFieldValue(field, rowInput, rowOutput); return true; });
                    if (custom)
                    {
                        rowOutput[ColumnName(DefinedColumn.RIndex)] = rowInput["row"];
                        rowOutput[ColumnName(DefinedColumn.CIndex)] = rowInput["col"];
                    }
                    tableOutput.Rows.Add(rowOutput);
                    // SetModified works only on an Unchanged row, so the freshly Added row is
                    // accepted first; being Modified, it keeps its client index in
                    // FixRecordIdentifier.
                    rowOutput.AcceptChanges();
                    rowOutput.SetModified();
                }
            }
        }
        /// <summary>
        /// Turns each client delete row into a Deleted output row identified by the record id and
        /// the row's index.
        /// </summary>
        private void ConvertDeleteTable(IList<DataSheetEntity> template, Func<DataSheetEntity, string> table, DataSet input, DataSet output, int recordId)
        {
            var nameGenerator = _nameGeneratorFactory.CreateObjectNameGenerator();
            string ColumnName(DefinedColumn e) => nameGenerator.GenerateNormalizedColumnName(e);

            // Only Detail and Cross sheets are read here, so master records are never deleted by
            // this method.
            Func<DataSheetEntity, bool> filter = e => e.Type == (int)DataSheetType.Detail || e.Type == (int)DataSheetType.Cross;
            foreach (var sheet in template.Where(filter))
            {
                var tableInput = table.Invoke(sheet);
                if (string.IsNullOrEmpty(tableInput))
                {
                    throw new ArgumentNullException(nameof(table), $"Null or empty table name returned from builder with sheet({sheet.Id},{sheet.TableName})");
                }
                var tableDelete = input.Tables[tableInput];
                if (tableDelete == null || tableDelete.Rows.Count <= 0)
                {
                    _logger.LogInformation($"Delete-table of sheet {sheet.Id} is null or empty, process skiped");
                    continue;
                }
                var tableOutput = output.Tables[sheet.TableName];
                foreach (DataRow rowInput in tableDelete.Rows)
                {
                    // Only the key columns are filled; the client's "index" value selects the row
                    // to delete.
                    var row = tableOutput.NewRow();
                    row[ColumnName(DefinedColumn.Id)] = recordId;
                    row[ColumnName(DefinedColumn.Index)] = Convert.ToInt32(rowInput["index"]);
                    tableOutput.Rows.Add(row);
                    // Delete on an Added row would simply remove it, so the row is accepted first
                    // to become Unchanged, and Delete then marks it Deleted.
                    row.AcceptChanges();
                    row.Delete();
                }
            }
        }
        /// <summary>
        /// 为指定的表单数据集赋IDENTIFIER值，如果不提供索引表则对新加记录有效。
        /// 如果提供索引表则对所有绑定表不能为空的记录会进行IDENTIFIER赋值（不为空且记录状态为Add或Modified），
        /// 不在索引表中的记录则进行新增操作。
        /// </summary>
        /// <remarks>索引表单提供则视同Update操作，不提供视同Add操作</remarks>
        /// <param name="template">表单数据所绑定的表结构内容</param>
        /// <param name="dataSet">操作中的表单数据集合</param>
        /// <param name="id">表单数据表主记录的标识ID</param>
        /// <param name="indexTable">表单数据表的索引表</param>
        private void FixRecordIdentifier(IList<DataSheetEntity> template, int id, DataSet dataSet, DataTable indexTable = null)
        {
            // fixing corrosponding columns with the system predefined identifier   
            var nameGenerator = _nameGeneratorFactory.CreateObjectNameGenerator();
            // Both column names come from the same generator used to build the schema, so they
            // match the schema columns.
            var recordIdentifier = nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id);
            var indexIdentifier = nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Index);
            // Walks every sheet in the template, including types the conversion methods skip.
            foreach (var sheet in template)
            {
                var tempTable = dataSet.Tables[sheet.TableName];
                if (tempTable.IsNullOrEmpty()) { continue; }
                var additional = sheet.Type == (int)DataSheetType.Detail || sheet.Type == (int)DataSheetType.Cross;
                // The counter starts at -1 for master sheets and when no index table is given;
                // otherwise it starts at this table's stored maximum, read from the index column
                // named after the table.
                var indexRecord = (!additional || indexTable == null || indexTable.Rows.Count < 1) ? -1 : Convert.ToInt32(indexTable.Rows[0][sheet.TableName]);
                foreach (DataRow item in tempTable.Rows)
                {
                    // 索引表中的记录必须保证时Modified状态，新增的记录必须是Add状态
                    if (item.RowState == DataRowState.Unchanged || item.RowState == DataRowState.Modified || item.RowState == DataRowState.Added)
                    {
                        item[recordIdentifier] = id;
                        if (!additional) { continue; }
                        switch (item.RowState)
                        {
                            // Each new row takes the next number after the counter, e.g. a start
                            // of 4 gives 5, then 6.
                            case DataRowState.Added: item[indexIdentifier] = ++indexRecord; break;
                            case DataRowState.Modified:
                            case DataRowState.Unchanged:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// FillSchema brings each table's primary key along; dropping it lets rows with missing or
        /// repeated key values be added until identifiers are fixed.
        /// </summary>
        private void RemovePrimaryKeyConstraints(DataSet dataSet)
        {
            if (dataSet == null || dataSet.Tables.Count <= 0) { return; }
            foreach (DataTable temp in dataSet.Tables)
            {
                var keys = temp.PrimaryKey;
                if (keys.Any())
                {
                    // Key columns are non-nullable while they form the key, so they are made
                    // nullable explicitly before the key is removed.
                    foreach (var key in keys) { key.AllowDBNull = true; }
                    temp.PrimaryKey = new DataColumn[] { };
                }
            }
            // Disables the remaining constraints of the whole set, such as unique constraints read
            // with the schema.
            dataSet.EnforceConstraints = false;
        }
        /// <summary>
        /// 获取指定数据库表列表的结构
        /// </summary>
        /// <param name="conn">数据库连接符</param>
        /// <param name="dataSheets">需要或结构的数据库表列表</param>
        /// <returns></returns>
        private DataSet GetDataTableSchema(System.Data.Common.DbConnection conn, IList<DataSheetEntity> dataSheets, Func<DataSheetEntity, IEnumerable<string>> columnProvider)
        {
            // Collects the schema of every sheet's table into one DataSet, each table named by
            // sheet.TableName.
            var dsRead = new DataSet();
            // The adapter comes from the context's provider factory, so it matches the database
            // provider in use.
            var adapter = _contextProvider.Context.GetDbProviderFactory().CreateDataAdapter();
            try
            {
                // One command is reused for all sheets; only its text changes per sheet.
                adapter.SelectCommand = conn.CreateCommand();
                adapter.SelectCommand.CommandType = CommandType.Text;
                var cmdBuilder = new StringBuilder(256);
                foreach (var sheet in dataSheets)
                {
                    // Clear returns the same builder, so each sheet's query starts from an empty
                    // buffer.
                    BuildSchemaQueryCommand(sheet, cmdBuilder.Clear(), columnProvider.Invoke(sheet));
                    adapter.SelectCommand.CommandText = cmdBuilder.ToString();
                    // FillSchema adds the table's columns and key information without loading
                    // rows; the query returns none anyway.
                    adapter.FillSchema(dsRead, SchemaType.Mapped, sheet.TableName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get data schema of table list " + string.Join<string>(',', dataSheets.Select(e => e.TableName)));
                // Rethrows the original exception after logging the table list.
                throw;
            }
            finally
            {
                // Runs on every exit, so the connection is closed and the adapter disposed even
                // when reading a schema fails.
                conn.Close();
                adapter.Dispose();
            }
            return dsRead;
        }
        /// <summary>
        /// Returns a one-row table with one column per non-master sheet, named after its table,
        /// holding the maximum index stored for the record, or -1.
        /// </summary>
        private async Task<DataTable> GetFormRecordIndex(System.Data.Common.DbConnection conn, IList<DataSheetEntity> dataSheets, int id)
        {
            var helper = _contextProvider.RuntimeSqlGenerationHelper;
            var factory = _contextProvider.Context.GetService<INameGeneratorFactory>();
            var nameGenerator = factory.CreateObjectNameGenerator();
            var nameGenParam = factory.CreateParameterNameGenerator();
            var cmdFactory = _contextProvider.Context.GetService<IRelationalCommandBuilderFactory>();
            var parametersDef = new Dictionary<string, object>();
            // One parameter carries the record id and is shared by every subquery.
            var paramPrimary = nameGenParam.GenerateNext();

            var sheets = dataSheets.Where(e => e.Type != (int)DataSheetType.Master).ToList();
            // With no non-master sheets there is nothing to index; FixRecordIdentifier treats null
            // as no index table.
            if (!sheets.Any()) { return null; }

            var cmdBuilder = cmdFactory.Create();
            cmdBuilder.Append("SELECT ");
            var indexs = new List<StringBuilder>();
            // Each sheet adds a scalar subquery, giving a command of the form SELECT (SELECT
            // MAX(index) FROM A WHERE id = p) AS A, (...) AS B FROM tb_sys_temporary, with the
            // real names delimited by the helper.
            foreach (var sheet in sheets)
            {
                var item = new StringBuilder();
                item.Append(" (SELECT MAX(")
                    .Append(helper.DelimitIdentifier(nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Index)))
                    .Append(")")
                    .Append(" FROM ").Append(helper.DelimitIdentifier(sheet.TableName))
                    .Append(" WHERE ").Append(helper.DelimitIdentifier(nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id)))
                    .Append(" = ").Append(helper.GenerateParameterName(paramPrimary))
                    .Append(" ) ")
                    .Append(" AS ").Append(helper.DelimitIdentifier(sheet.TableName));
                indexs.Add(item);
            }
            cmdBuilder.Append(string.Join<StringBuilder>(",", indexs))
                .Append(" FROM ")
                .Append(helper.DelimitIdentifier("tb_sys_temporary"));
            // The parameter is declared on the command builder, and its value is passed again
            // through the dictionary at execution time.
            cmdBuilder.AddRawParameter(paramPrimary, System.Data.DbType.Int32, id);
            parametersDef[paramPrimary] = id;
            var command = cmdBuilder.Build();
            var parameters = _contextProvider.CreateParameterObject(parametersDef);
            var results = new DataTable();
            using (var reader = await command.ExecuteReaderAsync(parameters))
            {
                results.Load(reader.DbDataReader);
            }
            // If tb_sys_temporary returns no rows, the table stays empty and FixRecordIdentifier
            // starts every counter at -1.
            if (results.Rows.Count > 0)
            {
                var result = results.Rows[0];
                foreach (DataColumn column in results.Columns)
                {
                    // Loaded columns can be read-only, so they are made writable before nulls are
                    // replaced.
                    column.ReadOnly = false;
                    // MAX over no matching rows gives DBNull; replacing it with -1 makes the first
                    // new row of that table index 0.
                    if (result[column] is DBNull) { result[column] = -1; }
                }
            }
            return results;
        }
        /// <summary>
        /// Writes a zero-row SELECT for one sheet's table: the extra columns first, then the
        /// columns of fields owned by the sheet.
        /// </summary>
        private void BuildSchemaQueryCommand(DataSheetEntity sheet, StringBuilder builder, IEnumerable<string> extraColumns = null)
        {
            var helper = _contextProvider.RuntimeSqlGenerationHelper;

            List<string> columns = new List<string>(20);
            foreach (var field in sheet.Children.Where(e => e.Owner == sheet.Id))
            {
                columns.Add(helper.DelimitIdentifier(field.Column));
            }
            if (extraColumns != null)
            {
                // Extra system columns are placed first, with empty names dropped, and are
                // delimited like the field columns.
                columns.InsertRange(0, extraColumns.Where(e => !string.IsNullOrEmpty(e)).Select(e => helper.DelimitIdentifier(e)));
            }

            // Each provider needs its own zero-row syntax: TOP 0 for SQL Server, LIMIT 0 for MySQL
            // and PostgreSQL, and rownum<=0 for Oracle.
            switch (_contextProvider.Context.Database.ProviderName)
            {
                case "Microsoft.EntityFrameworkCore.SqlServer": builder.Append("SELECT TOP 0 " + string.Join<string>(',', columns) + " FROM " + helper.DelimitIdentifier(sheet.TableName)); break;
                case "Pomelo.EntityFrameworkCore.MySql": builder.Append("SELECT " + string.Join<string>(',', columns) + " FROM " + helper.DelimitIdentifier(sheet.TableName) + " LIMIT 0"); break;
                case "Oracle.EntityFrameworkCore": builder.Append("SELECT " + string.Join<string>(',', columns) + " FROM " + helper.DelimitIdentifier(sheet.TableName) + " where rownum<=0"); break;
                case "Npgsql.EntityFrameworkCore.PostgreSQL": builder.Append("SELECT " + string.Join<string>(',', columns) + " FROM " + helper.DelimitIdentifier(sheet.TableName) + " LIMIT 0"); break;
                // Any other provider gets the TOP 0 form.
                default: builder.Append("SELECT TOP 0 " + string.Join<string>(',', columns) + " FROM " + helper.DelimitIdentifier(sheet.TableName)); break;
            }
            // The IsEnabled check keeps the debug message from being formatted when debug logging
            // is off.
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug($"Query table schema command of {sheet.TableName}, {builder}");
            }
        }
    }
}
