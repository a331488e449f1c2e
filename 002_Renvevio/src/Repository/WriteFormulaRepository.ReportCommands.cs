/*
 * Writes formula results into a report's destination table in one of two ways. Either it inserts
 * new rows through a DbDataAdapter on the current connection, or it fills a given DbCommand with a
 * parameterised INSERT or DELETE against a table described by scaffolded schema metadata. On the
 * adapter path, rows are checked for repeats first, and rows marked in a hidden tag column are
 * switched to Added. Each of those rows then gets a generated RID and any blank serial-number
 * fields, and one INSERT, whose parameters are bound to table columns, runs inside a transaction.
 * The two command builders bind each parameter to the DataTable column named by the field id, and
 * they leave the command text empty when no column matches.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Scaffolding.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    internal partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        /// <summary>
        /// Returns null when nothing needed inserting or when the insert committed. Otherwise it
        /// returns the message from the repeat check or from the failed insert. A missing
        /// destination sheet still throws instead of returning a message.
        /// </summary>
        private async Task<string> ExecuteAddReportCommandAsync(WriteFormulaEntity entity, DbDataAdapter adapter, DataTable dataTable, IWorkScope workScope)
        {
            // The repeat check runs before the table is changed. A non-empty first item stops the
            // whole insert, and that message becomes the result.
            var repeat = ExecuteRepeatRecordCommand(entity, adapter);
            if (!string.IsNullOrEmpty(repeat.Item1))
            {
                return repeat.Item1;
            }

            // This hidden int column exists only to mark rows. It is passed to TagUniqueDataRow
            // with the repeat data, and the loop below treats a cell value of 1 as the mark.
            var tagColumnName = "_xyx_";
            var tag = new DataColumn(tagColumnName, typeof(int));
            dataTable.Columns.Add(tag);

            // Collects the ids of unique columns that carry an expression, either a parsed tree or
            // non-empty text. They are kept as strings because DataTable columns are named by
            // field id.
            var fidList = entity.Columns
                .Where(e => e.Unique && (e.AstExpression != null || !string.IsNullOrEmpty(e.Expression)))
                .Select(e => e.FieldId.ToString())
                .ToList();

            var repeatData = repeat.Item2;
            TagUniqueDataRow(dataTable, repeatData, tag, fidList);

            var tagMarkValue = 1;

            // SetAdded only works on Unchanged rows, so a Modified row accepts its changes first
            // (keeping its current values); rows already Added or Deleted are skipped here. Marked
            // rows become inserts on the next Update.
            foreach (DataRow row in dataTable.Rows)
            {
                // Equals compares the boxed cell with a boxed 1. A DBNull cell or any other value
                // therefore leaves the row's state unchanged.
                if (row[tag].Equals(tagMarkValue)
                    && (row.RowState == DataRowState.Unchanged || row.RowState == DataRowState.Modified))
                {
                    row.AcceptChanges();
                    row.SetAdded();
                }
            }

            var model = entity.Attribute<ExpressionContext>().Model;
            // The destination sheet is looked up in the expression model. If it cannot be found,
            // ArgumentNullException is thrown instead of returning an error string.
            var destIdFn = GetDestSheetPredicateOfEntity(entity);
            var destsheet = model.FirstOrDefault(destIdFn);
            if (destsheet == null)
            {
                throw new ArgumentNullException(nameof(destsheet));
            }

            var profile = workScope.UserContextAccessor.UserContext;

            var specBingdings = new Dictionary<DataColumn, DataFieldEntity>();
            // Every serial-number field, meaning type Spec with a SpecId, is given a string
            // column. This way a serial can be written for it even when the formula result has no
            // such column.
            foreach (var specField in destsheet.Children.Where(e => ((DataFieldType?)e.SpecType) == DataFieldType.Spec && !string.IsNullOrEmpty(e.SpecId)))
            {
                var fid = dataTable.Columns[specField.Id.ToString()];
                if (fid == null)
                {
                    fid = dataTable.Columns.Add(specField.Id.ToString(), typeof(string));
                }
                specBingdings[fid] = specField;
            }

            // The count is taken after tagging, so it includes rows that were already Added. Zero
            // returns null as a success with nothing written, although the spec columns added
            // above remain in the table.
            var addRowCount = dataTable.Rows.Cast<DataRow>().Count(row => row.RowState == DataRowState.Added);
            Logger.LogInformation($"Insert row count(>0)={addRowCount}");
            if (addRowCount <= 0)
            {
                return null;
            }

            // Serial definitions are loaded in one query for the distinct spec ids. No query runs
            // when the sheet has no serial fields.
            var serialIds = specBingdings.Values.Select(e => e.SpecId()).Distinct().ToList();
            IDataSpecRepository dataspecRepository = (IDataSpecRepository)workScope.ServiceProvider.GetService(typeof(IDataSpecRepository));
            var serials = serialIds.Any() ? await dataspecRepository.QuerySerialAsync(e => serialIds.Contains(e.Id)) : new List<DataSpecSerialEntity>();

            // An existing RID column is reused; otherwise an int column is added. The insert
            // parameter below reads each row's id from it.
            var ridColumn = dataTable.Columns["RID"] ?? dataTable.Columns.Add("RID", typeof(int));
            {
                // The generator is sized to addRowCount, which matches the number of NextAsync
                // calls: one for each Added row.
                var generator = CreateGenerator(GeneratorIdentity.FormReport, addRowCount);
                foreach (DataRow row in dataTable.Rows)
                {
                    if (row.RowState == DataRowState.Added)
                    {
                        var rid = await generator.NextAsync();
                        row[ridColumn] = rid;

                        foreach (var pair in specBingdings)
                        {
                            // Only blank cells get a serial: null, DBNull or whitespace. Values
                            // already present are kept. Each request occupies one number for this
                            // template, record id and field, and the first item returned is
                            // stored.
                            if(string.IsNullOrWhiteSpace(row[pair.Key]?.ToString()))
                            {
                                var request = new DataSpecSerialRequest
                                {
                                    TemplateId = destsheet.Owner,
                                    RecordId = rid,
                                    FieldId = pair.Value.Id,
                                    State = (int)SerialCodeState.Occupy,
                                    Num = 1,
                                    RecordNum = 0
                                };
                                var specId = pair.Value.SpecId();
                                var spec = serials.FirstOrDefault(e => e.Id == specId);

                                var items = await dataspecRepository.GetSerialNumber(spec, request, profile);
                                row[pair.Key] = items.FirstOrDefault();
                            }
                        }
                    }
                }
            }

            // The insert command uses the select command's connection, so the transaction begun
            // later on that connection covers the insert.
            var conn = adapter.SelectCommand.Connection;
            var insertCommand = CurrentContext.GetDbProviderFactory().CreateCommand();
            insertCommand.Connection = conn;
            insertCommand.CommandType = CommandType.Text;
            adapter.InsertCommand = insertCommand;

            var sqlGeneratorHelper = DbContextProvider.RuntimeSqlGenerationHelper;
            var pi = 0;
            // pg post-increments pi, so names run p0, p1, p2 and so on, in creation order, each
            // passed through the provider's GenerateParameterName. Columns and parameters are
            // appended in the same order, so the two lists line up by position.
            Func<string> pg = () => sqlGeneratorHelper.GenerateParameterName("p" + pi++);

            var columns = new List<string>(20);
            var parameters = new List<string>(20);

            // the hidden field
            columns.Add("RID");
            // The RID parameter is bound through SourceColumn, so the adapter supplies each row's
            // own generated id.
            var pParam = insertCommand.CreateParameter();
            pParam.DbType = DbType.Int32;
            pParam.ParameterName = pg();
            pParam.SourceColumn = ridColumn.ColumnName;
            pParam.Direction = ParameterDirection.Input;
            insertCommand.Parameters.Add(pParam);
            parameters.Add(pParam.ParameterName);

            columns.Add("FILLDATE");
            
            // FILLDATE has a fixed Value rather than a SourceColumn. Every row inserted in this
            // call therefore gets the same timestamp, taken while the command is built.
            var fillDate = insertCommand.CreateParameter();
            fillDate.DbType = DbType.DateTime;
            fillDate.ParameterName = pg();
            fillDate.Value = DateTime.Now;
            fillDate.Direction = ParameterDirection.Input;
            insertCommand.Parameters.Add(fillDate);
            parameters.Add(fillDate.ParameterName);

            // The two arrays are matched by index. For example, FILLUSERID gets the user id,
            // FILLORGID gets the department id, REPORTSTATUS gets DraftSaved, and the others get
            // 0. Since RID and FILLDATE took p0 and p1, these six take p2 to p7.
            var dataValues = new int[] { profile.Id, 0, profile.DeptId, 0, (int)FormState.DraftSaved, 0 };
            var dataColumns = new string[] { "FILLUSERID", "LASTMODUSER", "FILLORGID", "ISINWF", "REPORTSTATUS", "TAG" };
            columns.AddRange(dataColumns);
            for (var i = 0; i < dataColumns.Length; ++i)
            {
                var parameter = insertCommand.CreateParameter();
                // The workflow flag is a boolean column (bit on SQL Server, boolean on PostgreSQL).
                parameter.DbType = dataColumns[i] == "ISINWF" ? DbType.Boolean : DbType.Int32;
                parameter.Value = dataColumns[i] == "ISINWF" ? (object)(dataValues[i] != 0) : dataValues[i];
                parameter.ParameterName = pg();
                parameter.Direction = ParameterDirection.Input;
                insertCommand.Parameters.Add(parameter);
                parameters.Add(parameter.ParameterName);
            }

            // Each field with NormalizedId 0 becomes an insert column. When the result has no
            // column for it, GetFieldDefaultColumn supplies one so the parameter still has a
            // source. No DbType is set here, so the provider infers it from each value.
            foreach (var field in destsheet.Children.Where(e => e.NormalizedId == 0))
            {
                var column = dataTable.Columns[field.Id.ToString()];
                if (column == null)
                {
                    column = GetFieldDefaultColumn(field);
                    dataTable.Columns.Add(column);
                }

                columns.Add(field.Column);

                var parameter = insertCommand.CreateParameter();
                parameter.ParameterName = pg();
                parameter.SourceColumn = column.ColumnName;
                parameter.Direction = ParameterDirection.Input;
                insertCommand.Parameters.Add(parameter);
                parameters.Add(parameter.ParameterName);
            }

            // Builds one statement of the form INSERT INTO table (RID,FILLDATE,...) VALUES
            // (p0,p1,...), with identifiers quoted by the provider's helper.
            var builder = new StringBuilder("INSERT INTO ", 128);
            builder.Append(sqlGeneratorHelper.DelimitIdentifier(destsheet.TableName))
                .Append(" (")
                .AppendJoin(',', columns.Select(sqlGeneratorHelper.DelimitIdentifier))
                .Append(") ");
            builder.Append("VALUES (")
                .AppendJoin(',', parameters)
                .Append(")");

            // The guard opens the context's relational connection for this block. The transaction
            // is begun on conn, the connection taken from the select command.
            using (var connGuard = new ConnectionGuard(CurrentContext.GetService<IRelationalConnection>()))
            {
                connGuard.Open();
                string error = null;

                insertCommand.CommandText = builder.ToString();
                var transaction = conn.BeginTransaction();
                try
                {
                    var watch = Stopwatch.StartNew();
                    insertCommand.Transaction = transaction;
                    // Only Added rows are handed to Update, so it runs InsertCommand once per row
                    // and leaves all other rows alone.
                    adapter.Update(dataTable.Select(null, null, DataViewRowState.Added));
                    transaction.Commit();
                    watch.Stop();

                    Logger.DbCommandExecuted(LogLevel.Information, insertCommand, "Execute insert record command", watch.Elapsed, true);
                }
                catch (Exception ex)
                {
                    // Rolling back discards any rows of this batch that were already inserted. The
                    // failure is logged with the SQL text and returned as a message.
                    transaction.Rollback();

                    Logger.LogError(ex, "Execute insert record command failed" + Environment.NewLine + insertCommand.CommandText);
                    error = ex.Message;
                }
                finally
                {
                    transaction.Dispose();
                    insertCommand.Dispose();

                    // Clearing the property stops the adapter from holding the command that was
                    // just disposed.
                    adapter.InsertCommand = null;
                }

                return error;
            }
        }

        /// <summary>
        /// Fills dbCommand with a single INSERT into the table described by tableInfo. One
        /// parameter is created per matched output column, and its SourceColumn is the field id so
        /// values come from each DataTable row.
        /// </summary>
        private void BuildRemoteAddReportCommand(WriteFormulaEntity entity, DataTable dataTable, DataSheetEntity destsheet,
            DatabaseTable tableInfo, IDbSingletonDependencies dbDependency, DbCommand dbCommand)
        {
            var providerFactory = dbDependency.GetService<IDbProviderFactory>();
            var builder = dbDependency.GetService<IRelationalCommandBuilderFactory>().Create();
            var pickler = DbContextProvider.GetService<INameGeneratorFactory>().CreateParameterNameGenerator();
            var sqlGeratorHelper = dbDependency.GetService<ISqlGenerationHelper>();

            var parameters = new List<DbParameter>();
            var columns = new List<DatabaseColumn>();
            // An output is used only if it has a parsed expression, its field id names a DataTable
            // column, its field belongs to the destination sheet, and that field's column matches
            // a tableInfo column ignoring case. Any output failing these checks is skipped
            // silently.
            foreach (var output in entity.Columns.Where(e => e.AstExpression != null))
            {
                if (dataTable.Columns.Contains(output.FieldId.ToString()))
                {
                    var field = destsheet.Children.FirstOrDefault(e => e.Id == output.FieldId);
                    if (field == null)
                    {
                        continue;
                    }
                    var column = tableInfo.Columns.FirstOrDefault(e => e.Name.Equals(field.Column, StringComparison.OrdinalIgnoreCase));
                    if(column == null)
                    {
                        continue;
                    }
                    columns.Add(column);

                    var parameter = dbCommand.CreateParameter();
                    // Names come from EF Core's parameter name generator, counting from p0. In the
                    // SQL text each name is written through GenerateParameterName, which adds the
                    // provider's prefix.
                    parameter.ParameterName = pickler.GenerateNext();
                    parameter.SourceColumn = field.Id.ToString();
                    parameter.Direction = ParameterDirection.Input;
                    // DbType is set only when the store type maps to one. Otherwise the provider
                    // infers it from the value.
                    var typeMapping = builder.TypeMappingSource.FindMapping(column.StoreType);
                    if (typeMapping.DbType.HasValue)
                    {
                        parameter.DbType = typeMapping.DbType.Value;
                    }
                    parameters.Add(parameter);
                }
            }
            // Empty text and no parameters tell the caller there is nothing to insert.
            if (!parameters.Any() || !columns.Any())
            {
                dbCommand.CommandText = string.Empty;
                dbCommand.Parameters.Clear();
                return;
            }

            builder.Append("INSERT INTO ").Append(sqlGeratorHelper.DelimitIdentifier(tableInfo.Name)).Append('(');
            builder.Append(string.Join(',', columns.Select(e => sqlGeratorHelper.DelimitIdentifier(e.Name))));
            builder.Append(')');
            builder.Append(" VALUES(");
            builder.Append(string.Join(',', parameters.Select(e => sqlGeratorHelper.GenerateParameterName(e.ParameterName))));
            builder.Append(')');
            builder.Append(sqlGeratorHelper.StatementTerminator);

            // Build takes the accumulated text. The parameters are attached afterwards, in the
            // same order as the columns.
            dbCommand.CommandText = builder.Build().CommandText;

            parameters.ForEach(e => dbCommand.Parameters.Add(e));
        }

        /// <summary>
        /// Fills dbCommand with a DELETE that removes rows equal to the current row on every Match
        /// column that can be mapped. The matching rules are the same as for the insert builder.
        /// </summary>
        private void BuildRemoteDeleteReportCommand(WriteFormulaEntity entity, DataTable dataTable, DataSheetEntity destsheet,
            DatabaseTable tableInfo, IDbSingletonDependencies dbDependency, DbCommand dbCommand)
        {
            var providerFactory = dbDependency.GetService<IDbProviderFactory>();
            var builder = dbDependency.GetService<IRelationalCommandBuilderFactory>().Create();
            var pickler = DbContextProvider.GetService<INameGeneratorFactory>().CreateParameterNameGenerator();
            var sqlGeratorHelper = dbDependency.GetService<ISqlGenerationHelper>();

            var parameters = new List<DbParameter>();
            var columns = new List<DatabaseColumn>();
            // The prefix, ending in WHERE, is written before any condition exists.
            builder.Append("DELETE FROM ").Append(sqlGeratorHelper.DelimitIdentifier(tableInfo.Name)).Append(" WHERE ");
            foreach (var output in entity.Columns.Where(e => e.AstExpression != null && e.Match))
            {
                if (dataTable.Columns.Contains(output.FieldId.ToString()))
                {
                    var field = destsheet.Children.FirstOrDefault(e => e.Id == output.FieldId);
                    if (field == null)
                    {
                        continue;
                    }
                    var column = tableInfo.Columns.FirstOrDefault(e => e.Name.Equals(field.Column, StringComparison.OrdinalIgnoreCase));
                    if (column == null)
                    {
                        continue;
                    }
                    columns.Add(column);

                    var parameter = dbCommand.CreateParameter();
                    parameter.ParameterName = pickler.GenerateNext();
                    parameter.SourceColumn = field.Id.ToString();
                    parameter.Direction = ParameterDirection.Input;
                    var typeMapping = builder.TypeMappingSource.FindMapping(column.StoreType);
                    if (typeMapping.DbType.HasValue)
                    {
                        parameter.DbType = typeMapping.DbType.Value;
                    }
                    // AND goes only between conditions. For example, match columns A and B produce
                    // DELETE FROM table WHERE A = p0 AND B = p1, followed by the terminator.
                    if(parameters.Count > 0)
                    {
                        builder.Append(" AND ");
                    }
                    parameters.Add(parameter);

                    builder.Append(sqlGeratorHelper.DelimitIdentifier(column.Name)).Append(" = ").Append(sqlGeratorHelper.GenerateParameterName(parameter.ParameterName));
                }
            }
            // With no condition, the prefix written above is discarded and the command is emptied,
            // so no statement ending in a bare WHERE is left behind.
            if(!parameters.Any() || !columns.Any())
            {
                dbCommand.CommandText = string.Empty;
                dbCommand.Parameters.Clear();
                return;
            }

            builder.Append(sqlGeratorHelper.StatementTerminator);

            dbCommand.CommandText = builder.Build().CommandText;

            parameters.ForEach(e => dbCommand.Parameters.Add(e));
        }
    }
}
