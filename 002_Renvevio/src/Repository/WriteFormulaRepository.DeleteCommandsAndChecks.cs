/*
 * Deletes rows selected by a write formula and checks, before running a formula, that its query
 * executes and that its result columns fit the target sheet's field types. Each delete method
 * marks the parameter table's rows as deleted, attaches a temporary parameterised DELETE command
 * to the caller's adapter, and has the adapter run it for each marked row inside one transaction.
 * The check methods rewrite the formula's SELECT to return at most one row, run it to read the
 * result schema, and restore the query afterwards. The schema then feeds CheckFormulaTypeMapping.
 * A last helper builds the expression that selects the sheets related to a formula.
 */
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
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
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Localization;
using Renvevio.Logging;
using Renvevio.Options;
using static Renvevio.Expressions.SqlAbstractSyntaxTree;

namespace Renvevio.Repository
{
    internal partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        #region Calculate update or write section
        /// <summary>
        /// Returns null when it deletes nothing or succeeds, and the exception message when the
        /// adapter update fails. Column 0 of the table holds the row id and column 1 the second
        /// key; both are bound by column name, not by value.
        /// </summary>
        private String ExecuteDeleteRecordCommand(WriteFormulaEntity entity, DbDataAdapter adapter, DataTable dataTable)
        {
            Logger.LogInformation($"Execute update formula action formula.id={entity.Id}, formula.writetype={(WriteType)entity.WriteType} datatable.rows.count={dataTable?.Rows.Count}");
            // Record deletes need both key columns, so a table with fewer than two columns is
            // rejected along with a null or empty one.
            if (dataTable == null || dataTable.Rows.Count <= 0 || dataTable.Columns.Count < 2)
            {
                Logger.LogWarning("Delete parameter table is null or empty, action stoped");
                return null;
            }
            // The target sheet is found in the expression context's model by the formula's
            // TargetId; without a table name there is nothing to delete from.
            var sheet = entity.Attribute<ExpressionContext>().Model.FirstOrDefault(e => e.Id == entity.TargetId);
            String tableName = sheet?.TableName;
            if (String.IsNullOrEmpty(tableName))
            {
                Logger.LogWarning("Delete target information missing, action stoped");
                return null;
            }
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug($"Delete target information template.id={sheet.Owner}, tables={String.Join(',', tableName)}");
            }
            DataColumn rowIdColumn = dataTable.Columns[0];
            DataColumn operateColumn = dataTable.Columns[1];

            StringBuilder delCommandBuilder = new StringBuilder(256);
            ISqlGenerationHelper generationHelper = DbContextProvider.RuntimeSqlGenerationHelper;
            // One statement is built and run once per deleted row. SQL placeholders and parameter
            // names both come from GenerateParameterName, so they match whatever prefix the
            // provider uses.
            _ = delCommandBuilder.AppendLine($"DELETE FROM {generationHelper.DelimitIdentifier(tableName)}" +
                  $" WHERE {generationHelper.DelimitIdentifier("RID")}={generationHelper.GenerateParameterName("p0")}" +
                  $" AND {generationHelper.DelimitIdentifier("OBYID")}={generationHelper.GenerateParameterName("p1")}");

            // Rows with a null in either key column are left unmarked and never reach the
            // database. Delete only works as intended on rows in the Unchanged or Modified state.
            // A row still in the Added state is removed from the table outright, so the update
            // below skips it. Example: rows (5,7) and (6,null) give one DELETE, with p0=5 and
            // p1=7.
            foreach (DataRow row in dataTable.Rows)
            {
                if (row[rowIdColumn] != DBNull.Value && row[operateColumn] != DBNull.Value)
                {
                    row.Delete();
                }
            }

            // The command reuses the connection of the adapter's SelectCommand. It must already be
            // open, because a transaction is begun on it here without opening it.
            DbConnection connection = adapter.SelectCommand.Connection;
            DbCommand executeCommand = Microsoft.EntityFrameworkCore.DbContextExtensions.GetDbProviderFactory(CurrentContext).CreateCommand();
            executeCommand.Connection = connection;
            executeCommand.CommandType = CommandType.Text;
            // Nothing is read back into the rows after each delete.
            executeCommand.UpdatedRowSource = UpdateRowSource.None;
            adapter.DeleteCommand = executeCommand;
            DbParameter rowIdParameter = executeCommand.CreateParameter();
            rowIdParameter.DbType = DbType.Int32;
            rowIdParameter.ParameterName = generationHelper.GenerateParameterName("p0");
            rowIdParameter.Direction = ParameterDirection.Input;
            // With SourceColumn set, the adapter fills each parameter from that column of the row
            // being deleted.
            rowIdParameter.SourceColumn = rowIdColumn.ColumnName;
            DbParameter operateIdParameter = executeCommand.CreateParameter();
            operateIdParameter.DbType = DbType.Int32;
            operateIdParameter.ParameterName = generationHelper.GenerateParameterName("p1");
            operateIdParameter.Direction = ParameterDirection.Input;
            operateIdParameter.SourceColumn = operateColumn.ColumnName;
            _ = executeCommand.Parameters.Add(rowIdParameter);
            _ = executeCommand.Parameters.Add(operateIdParameter);
            String error = null;
            executeCommand.CommandText = delCommandBuilder.ToString();
            // All row deletes share this transaction, so any failure rolls back every row deleted
            // so far.
            DbTransaction transaction = connection.BeginTransaction();
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                executeCommand.Transaction = transaction;
                // Only rows in the Deleted state are passed in. ADO.NET adapters treat a delete
                // that reports zero affected rows as a concurrency error, which lands in the catch
                // below.
                _ = adapter.Update(dataTable.Select(null, null, DataViewRowState.Deleted));
                transaction.Commit();
                sw.Stop();
                Logger.DbCommandExecuted(LogLevel.Information, executeCommand, "Execute delete record command", sw.Elapsed, false);
            }
            catch (Exception e)
            {
                transaction.Rollback();
                Logger.LogError(e, $"Execute delete record command failed{Environment.NewLine}{executeCommand.CommandText}");
                error = e.Message;
            }
            finally
            {
                transaction.Dispose();
                executeCommand.Dispose();
                // The temporary command is detached from the adapter, which belongs to the caller,
                // so the adapter does not keep a disposed command.
                adapter.DeleteCommand = null;
            }
            return error;
        }
        /// <summary>
        /// Deletes a report's rows across all tables of the target template. Only column 0 is used,
        /// and it is bound as the row id. Returns null on success or when skipped, and the
        /// exception message on failure.
        /// </summary>
        private String ExecuteDeleteReportCommand(WriteFormulaEntity entity, DbDataAdapter adapter, DataTable dataTable)
        {
            Logger.LogInformation($"Execute update formula action formula.id={entity.Id}, formula.writetype={(WriteType)entity.WriteType},datatable.rows.count={dataTable?.Rows.Count}");
            if (dataTable == null || dataTable.Rows.Count <= 0 || dataTable.Columns.Count <= 0)
            {
                Logger.LogWarning("Delete parameter table is null or empty, action stoped");
                return null;
            }
            // Tables are those in the model owned by the target, ordered by Seq. Their DELETE
            // statements run in that order.
            var tables = entity.Attribute<ExpressionContext>().Model.Where(e => e.Owner == entity.TargetId).OrderBy(e => e.Seq).Select(e => e.TableName).ToList();
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug($"Delete target information template.id={entity.TargetId}, tables={String.Join(',', tables)}");
            }
            DataColumn rowIdColumn = dataTable.Columns[0];
            StringBuilder delCommandBuilder = new StringBuilder(256);
            ISqlGenerationHelper generationHelper = DbContextProvider.RuntimeSqlGenerationHelper;
            // Each table gets its own statement, and all share the one p0 parameter. For tables A
            // and B each deleted row runs "DELETE FROM A WHERE …=p0; DELETE FROM B WHERE …=p0;" as
            // one batch.
            foreach (String table in tables)
            {
                _ = delCommandBuilder.AppendLine($"DELETE FROM {generationHelper.DelimitIdentifier(table)}" +
                  $" WHERE {generationHelper.DelimitIdentifier("RID")}={generationHelper.GenerateParameterName("p0")};");
            }
            foreach (DataRow row in dataTable.Rows)
            {
                // Only rows with a non-null id are marked. The same Added-state caveat as in the
                // record delete applies.
                if (row[rowIdColumn] != DBNull.Value)
                {
                    row.Delete();
                }
            }
            DbConnection connection = adapter.SelectCommand.Connection;
            DbCommand executeCommand = Microsoft.EntityFrameworkCore.DbContextExtensions.GetDbProviderFactory(CurrentContext).CreateCommand();
            executeCommand.Connection = connection;
            executeCommand.CommandType = CommandType.Text;
            executeCommand.UpdatedRowSource = UpdateRowSource.None;
            adapter.DeleteCommand = executeCommand;
            DbParameter rowIdParameter = executeCommand.CreateParameter();
            rowIdParameter.DbType = DbType.Int32;
            rowIdParameter.ParameterName = generationHelper.GenerateParameterName("p0");
            rowIdParameter.Direction = ParameterDirection.Input;
            rowIdParameter.SourceColumn = rowIdColumn.ColumnName;
            _ = executeCommand.Parameters.Add(rowIdParameter);
            String error = null;
            executeCommand.CommandText = delCommandBuilder.ToString();
            // One transaction covers every row and every table, so a failure in any statement
            // undoes all of them.
            DbTransaction transaction = connection.BeginTransaction();
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                executeCommand.Transaction = transaction;
                _ = adapter.Update(dataTable.Select(null, null, DataViewRowState.Deleted));
                transaction.Commit();
                sw.Stop();
                Logger.DbCommandExecuted(LogLevel.Information, executeCommand, "Execute delete report command", sw.Elapsed, false);
            }
            catch (Exception e)
            {
                transaction.Rollback();
                Logger.LogError(e, $"Execute delete report command failed{Environment.NewLine}{executeCommand.CommandText}");
                error = e.Message;
            }
            finally
            {
                transaction.Dispose();
                executeCommand.Dispose();
                adapter.DeleteCommand = null;
            }
            return error;
        }
        /// <summary>
        /// The query must execute, and its columns must map onto the fields of the sheet whose id
        /// is TargetId. A query error is returned before any type check.
        /// </summary>
        private async Task<String> CheckUpdateRecordExpressionAsync(WriteFormulaEntity entity)
        {
            (String error, DataTable dataTable) = await CheckExpressionCommandAsync(entity);
            return error ?? await CheckFormulaTypeMapping(entity, dataTable, e => e.Id == entity.TargetId);
        }
        /// <summary>
        /// Same checks as for updating a record: the probe query runs first, then the mapping
        /// against the sheet with id TargetId.
        /// </summary>
        private async Task<String> CheckAddRecordExpressionAsync(WriteFormulaEntity entity)
        {
            (String error, DataTable dataTable) = await CheckExpressionCommandAsync(entity);
            return error ?? await CheckFormulaTypeMapping(entity, dataTable, e => e.Id == entity.TargetId);
        }
        /// <summary>
        /// Deleting records writes no field values, so only whether the query runs is checked.
        /// </summary>
        private async Task<String> CheckDeleteRecordExpressionAsync(WriteFormulaEntity entity)
        {
            (String error, DataTable dataTable) = await CheckExpressionCommandAsync(entity);
            return error;
        }
        private async Task<String> CheckDeleteReportExpressionAsync(WriteFormulaEntity entity)
        {
            // Static local, so the predicate below captures only the sheet passed in.
            static Boolean remotePredicate(DataSheetEntity e, DataSheetEntity sheet)
            {
                return e.Id == sheet.Id;
            }

            (String error, DataTable dataTable) = await CheckExpressionCommandAsync(entity);
            if (error != null)
            {
                return error;
            }
            ExpressionContext expContext = entity.Attribute<ExpressionContext>();
            // The type mapping is checked only when the target sheet has Type 3. In every other
            // case the method returns the null error from the probe query.
            DataSheetEntity remoteSheet = entity.Target.Type == 3 ? entity.Target : null;
            return remoteSheet != null ? await CheckFormulaTypeMapping(entity, dataTable, (e) => remotePredicate(e, remoteSheet)) : error;
        }
        /// <summary>
        /// Runs its own probe instead of CheckExpressionCommandAsync. It uses different context
        /// options and does not prepare or clean up command dependencies.
        /// </summary>
        private async Task<String> CheckAddReportExpressionAsync(WriteFormulaEntity entity)
        {
            SelectStatement select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, "select");
            // The original ORDER BY and OFFSET clauses are kept so the shared AST can be put back
            // in the finally block.
            OrderByClause oldOrder = select.QueryExpression.OrderByClause;
            OffsetClause oldLimit = select.QueryExpression.OffsetClause;
            // The probe replaces any ordering and paging with offset 0, fetch 1, so at most one
            // row is read. Only the schema matters here.
            select.QueryExpression.OrderByClause = new OrderByClause
            {
                OrderByElements =
                 {
                     new ExpressionWithSortOrder { Expression = new IdentifierLiteral { Value = "1", QuoteType=QuoteType.DoubleQuote} }
                 }
            };
            select.QueryExpression.OffsetClause = new OffsetClause
            {
                OffsetExpression = new IntegerLiteral { Value = "0" },
                FetchExpression = new IntegerLiteral { Value = "1" }
            };
            ExpressionContext expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, "expContext");
            _ = expContext.WithOption(new ExpressionContextOption(true, false, false) { EnableExtendIn = true });
            _ = expContext.WithTranslatorPlugin(new IExpressionFragmentTranslator[] { new ExpressionVariableTranslator(0) });
            // Translation runs before the try, so the clauses are restored only once translation
            // has completed.
            Translator.Translate(select, expContext);
            String error = null;
            try
            {
                IRelationalCommand relationalCommand = expContext.RelationalCommandBuilder.Build();
                // Every command parameter is mapped to the same ParameterValueProvider object.
                RelationalCommandParameterObject paramObject = DbContextProvider.CreateParameterObject(relationalCommand.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                using RelationalDataReader dataReader = await relationalCommand.ExecuteReaderAsync(paramObject);
                DataTable schemaTable = dataReader.DbDataReader.GetSchemaTable();
                // Sheets are matched by owner and type. A Type 3 target looks for Type 3 sheets
                // and any other target for Type 0 sheets.
                int type = entity.Target.Type == 3 ? 3 : 0;
                error = await CheckFormulaTypeMapping(entity, schemaTable, e => e.Owner == entity.TargetId && e.Type == type);
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Failed to execute write formua command");
                error = e.Message;
            }
            finally
            {
                select.QueryExpression.OrderByClause = oldOrder;
                select.QueryExpression.OffsetClause = oldLimit;
            }
            return error;
        }
        /// <summary>
        /// Returns null when every value-writing column fits, otherwise the localized message for
        /// the first problem found. The table is a schema table, one row per result column, with
        /// ColumnName and DataType. It completes synchronously.
        /// </summary>
        private Task<String> CheckFormulaTypeMapping(WriteFormulaEntity entity, DataTable dataTable, Func<DataSheetEntity, Boolean> predicate)
        {
            String error = null;
            DataSheetEntity sheet = entity.Attribute<ExpressionContext>().Model.FirstOrDefault(predicate);
            // No matching sheet in the model is reported as an internal data error.
            if (sheet == null)
            {
                error = Localizer.GetString(LoggingEvents.InternalDataError);
            }
            else
            {
                // Only columns whose AST has an expression are checked, since only these write
                // values.
                IEnumerable<WriteFormulaFieldEntity> columns = entity.Columns.Where(e => e.AstPackage().Expression != null);
                foreach (WriteFormulaFieldEntity column in columns.Where(e => e.AstPackage().Expression != null))
                {
                    DataFieldEntity field = sheet.Children.FirstOrDefault(e => e.Id == column.FieldId);
                    if (field == null)
                    {
                        error = Localizer.GetString(LoggingEvents.FillOutputTargetMissing, column.FieldNativeName);
                        break;
                    }
                    else if (field.NormalizedId > 0)
                    {
                        error = Localizer.GetString(MessageId.FillOutputTargetDisable, column.FieldNativeName);
                        break;
                    }
                    // The query's result column must be named after the field's id. A field with
                    // id 12 needs a column named "12".
                    DataRow dataRow = dataTable.Select($"ColumnName = '{field.Id}'").FirstOrDefault();
                    if (dataRow == null)
                    {
                        error = Localizer.GetString(LoggingEvents.FillOutputSourceMissing, column.FieldNativeName);
                        break;
                    }
                    // The schema's DataType holds a System.Type, and its full name is resolved
                    // back here. Example: for an int column "System.Int32" becomes typeof(Int32).
                    var typeType = Type.GetType(dataRow["DataType"].ToString());
                    switch ((DataFieldType)field.BaseType)
                    {
                        case DataFieldType.Numeric:
                            // Numeric fields accept only Double, Decimal, Int16, Int32 and Int64.
                            // A String column therefore fails, and so does Single.
                            if (typeType != typeof(Double) && typeType != typeof(Decimal) && typeType != typeof(Int16) && typeType != typeof(Int32) && typeType != typeof(Int64))
                            {
                                error = Localizer.GetString(LoggingEvents.FillOutputTypeInvalId, field.Name, "数值");
                            }
                            break;
                        case DataFieldType.Datetime:
                            // A DBNull column type is accepted for the date, image and attachment
                            // kinds, but not for numeric fields.
                            if (typeType != typeof(DateTime) && typeType != typeof(DBNull))
                            {
                                error = Localizer.GetString(LoggingEvents.FillOutputTypeInvalId, field.Name, "日期");
                            }
                            break;
                        case DataFieldType.Image:
                            if (typeType != typeof(String) && typeType != typeof(DBNull))
                            {
                                error = Localizer.GetString(LoggingEvents.FillOutputTypeInvalId, field.Name, "图片");
                            }
                            break;
                        case DataFieldType.Attachment:
                            if (typeType != typeof(String) && typeType != typeof(DBNull))
                            {
                                error = Localizer.GetString(LoggingEvents.FillOutputTypeInvalId, field.Name, "附件");
                            }
                            break;
                        // Text, Guid and any other field type are not type-checked.
                        case DataFieldType.Text:
                        case DataFieldType.Guid:
                        default:
                            break;
                    }
                    if (error != null)
                    {
                        break;
                    }
                }
            }
            return Task.FromResult(error);
        }
        /// <summary>
        /// Returns the probe error or null together with the result schema. On failure the schema
        /// is an empty DataTable, so callers must check the error first. Command dependencies are
        /// prepared just before the read and always cleaned up with the AST restore.
        /// </summary>
        private async Task<Tuple<String, DataTable>> CheckExpressionCommandAsync(WriteFormulaEntity entity)
        {
            SelectStatement select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, "select");
            OrderByClause oldOrder = select.QueryExpression.OrderByClause;
            OffsetClause oldLimit = select.QueryExpression.OffsetClause;
            select.QueryExpression.OrderByClause = new OrderByClause
            {
                OrderByElements =
                 {
                     new ExpressionWithSortOrder { Expression = new IdentifierLiteral { Value = "1", QuoteType=QuoteType.DoubleQuote} }
                 }
            };
            // Fetch 1 at offset 0 limits the probe to a single row while keeping the full column
            // list.
            select.QueryExpression.OffsetClause = new OffsetClause
            {
                OffsetExpression = new IntegerLiteral { Value = "0" },
                FetchExpression = new IntegerLiteral { Value = "1" }
            };
            ExpressionContext expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, "expContext");
            _ = expContext.WithOption(new ExpressionContextOption(false, true, true) { EnableExtendIn = true });
            _ = expContext.WithTranslatorPlugin(new IExpressionFragmentTranslator[] { new ExpressionVariableTranslator(0) });
            Translator.Translate(select, expContext);
            String error = null;
            DataTable schemaTable = new DataTable();
            try
            {
                IRelationalCommand command = expContext.RelationalCommandBuilder.Build();
                RelationalCommandParameterObject paramObject = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                await expContext.PrepareCommandDependencies(0, null);
                using RelationalDataReader dataReader = await command.ExecuteReaderAsync(paramObject);
                schemaTable = dataReader.DbDataReader.GetSchemaTable();
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Failed to execute write formula command");
                error = e.Message;
            }
            finally
            {
                select.QueryExpression.OrderByClause = oldOrder;
                select.QueryExpression.OffsetClause = oldLimit;
                await expContext.CleanupCommandDependencies();
            }
            return Tuple.Create(error, schemaTable);
        }
        #endregion
        /// <summary>
        /// Builds a query predicate for the sheets linked to a formula. Record write types give a
        /// table id and report types give a template id. None and unknown types give neither.
        /// </summary>
        private Expression<Func<DataSheetEntity, Boolean>> GetSheetPredicateOfEntity(WriteFormulaEntity entity)
        {
            Int32 tableId = 0;
            Int32 templateId = 0;
            switch ((WriteType)entity.WriteType)
            {
                case WriteType.UpdateRecord:
                case WriteType.AddRecord:
                case WriteType.DeleteRecord:
                    tableId = entity.TargetId.GetValueOrDefault();
                    break;
                case WriteType.DeleteReport:
                case WriteType.NewReport:
                    templateId = entity.TargetId.GetValueOrDefault();
                    break;
                case WriteType.None:
                    break;
                default:
                    break;
            }
            // For a table target, the template is its Owner in the database. If the table is not
            // found, FirstOrDefault yields 0.
            if (tableId > 0)
            {
                templateId = CurrentContext.Set<DataSheetEntity>().Where(e => e.Id == tableId).Select(e => e.Owner).FirstOrDefault();
            }
            // Type 3 formulas match sheets listed in their Sources by TableId, plus sheets of the
            // template. Other formulas match sheets of the formula's own Owner or of the template.
            // When templateId is 0, the template clause matches sheets whose Owner is 0.
            if (entity.Type == 3)
            {
                return e => entity.Sources.Select(f => f.TableId).Contains(e.Id) || e.Owner == templateId;
            }
            return e => e.Owner == entity.Owner || e.Owner == templateId;
        }
    }
}
