/*
 * Runs a stored write formula and writes its result rows back to a destination sheet. The
 * formula's SQL select tree is translated against the loaded sheet and field metadata and run on
 * the context's relational connection, and the rows are loaded into a DataTable. When the
 * destination sheet is a data view, a linked-server registration and the remote table schema are
 * looked up. Existing rows are then found by joining on unique columns, row states are marked, and
 * a provider data adapter pushes the change remotely. Otherwise the write type picks a local
 * record or report command method. The result is null, or an error message for the caller.
 */
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Scaffolding.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Renvevio.Options;
using static Renvevio.Expressions.SqlAbstractSyntaxTree;

namespace Renvevio.Repository
{
    internal partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        /// <summary>
        /// Returns null when the query yields no rows or the remote setup is incomplete, otherwise
        /// the write step's message or a caught exception's message; exceptions thrown before the
        /// try block reach the caller instead.
        /// </summary>
        public async Task<string> ExecuteFormulaEntityAstAsync(WriteFormulaEntity entity, IWorkScope workScope)
        {
            // The query tree is filled lazily: when it is still null, the stored formula is
            // decompressed into the entity first.
            if (entity.AstPackage().Query == null) await DecompressUpdateFormulaEntityAsync(entity);

            // The `as` cast yields null for any non-select statement, so Check.NotNull rejects
            // every other query kind.
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, nameof(select));
            Expression<Func<DataSheetEntity, bool>> sheetPred = GetSheetPredicateOfEntity(entity);
            // These projections load only the sheet and field columns that translation and the
            // write commands read.
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelectExp = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelectExp = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId,
                FieldLength = e.FieldLength,
                Scale = e.Scale,
                SpecId = e.SpecId,
                SpecType = e.SpecType
            };
            var dataSheets = await GetTemplateSheetAndFields(sheetPred, sheetSelectExp, fieldSelectExp, true);

            // Attaching the context to the entity lets ExecuteRepeatRecordCommand retrieve it
            // later through Attribute<ExpressionContext>().
            ExpressionContext expContext = CreateContext().WithModel(dataSheets);
            entity.WithAttribute(expContext);
            // A RecordId of zero or less marks a manual run. For example, RecordId 0 gives manual
            // true and max false, while RecordId 5 with a NewReport write type gives max true.
            bool manual = workScope.WorkContextProvider.RecordId <= 0;
            bool max = !manual && entity.WriteType == (int)WriteType.NewReport;
            expContext.WithOption(new ExpressionContextOption(max, true, true)
            {
                EnableExtendIn = true
            });
            int recordId = workScope.WorkContextProvider.RecordId;
            // The variable translator gets the current record id, so the formula's variables
            // resolve against that record during translation.
            expContext.WithTranslatorPlugin(new ExpressionVariableTranslator(recordId));
            // Translation fills expContext.RelationalCommandBuilder, which is built into the
            // executed command below.
            Translator.Translate(select, expContext);
            IDbProviderFactory f = CurrentContext.GetDbProviderFactory();
            DbDataAdapter adapter = f.CreateDataAdapter();
            // This check sits outside the try block, so a missing adapter throws without running
            // the cleanup in finally.
            if (adapter == null)
            {
                throw new ArgumentNullException(nameof(adapter));
            }

            // This command is never executed directly; it receives a copy of the executed query so
            // the adapter can re-run it later.
            DbConnection conn0 = CurrentContext.Database.GetDbConnection();
            DbCommand selectCommand = conn0.CreateCommand();
            string error = null;
            // Opened inside try and closed in finally, so the connection is released on every path
            // that reaches try.
            var conn = DbContextProvider.Context.GetService<IRelationalConnection>();
            try
            {
                await conn.OpenAsync(default);
                IRelationalCommand command = expContext.RelationalCommandBuilder.Build();

                // Each command parameter, keyed by its invariant name, maps to the same
                // ParameterValueProvider object.
                RelationalCommandParameterObject paramObject = DbContextProvider.CreateParameterObject(
                    command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));

                var param = workScope.WorkContextProvider.Param as JToken;
                // The request parameter is passed only for manual runs; these dependencies are
                // released by CleanupCommandDependencies in finally.
                await expContext.PrepareCommandDependencies(recordId, manual ? param : null);
                var dataTable = new DataTable();
                using (RelationalDataReader db = await command.ExecuteReaderAsync(paramObject))
                {
                    dataTable.Load(db.DbDataReader);
                    // Copying the text and each parameter's name, type, value and direction keeps
                    // the query runnable through the adapter after the reader is disposed;
                    // ExecuteRepeatRecordCommand and the write methods rely on it.
                    selectCommand.CommandText = command.CommandText;
                    foreach (DbParameter item in db.DbCommand.Parameters)
                    {
                        DbParameter dup = selectCommand.CreateParameter();
                        dup.ParameterName = item.ParameterName;
                        dup.DbType = item.DbType;
                        dup.Value = item.Value;
                        dup.Direction = item.Direction;
                        selectCommand.Parameters.Add(dup);
                    }
                }

                adapter.SelectCommand = selectCommand;
                // An empty result ends the run with null, but the finally block still cleans up
                // dependencies and closes the connection.
                if (dataTable.Columns.Count <= 0 || dataTable.Rows.Count <= 0)
                {
                    Logger.LogInformation("Current formula process ends due to the empty result datatable of query command");
                    return null;
                }

                // If no sheet matches, destsheet is null, `?.` yields null, and the local write
                // branch runs.
                DataSheetEntity destsheet = dataSheets.Where(GetDestSheetPredicateOfEntity(entity)).FirstOrDefault();
                if (destsheet?.Type == (int)DataSheetType.DataView)
                {
                    LinkedServerEntity linkedServer = null;
                    // The registration is keyed by sheet id, and its Owner holds the id of the
                    // linked server to connect to.
                    var registration = await EntityQuery<LinkServerObjectRegistration>(false).Where(e => e.SheetId == destsheet.Id).FirstOrDefaultAsync();
                    if (registration != null) linkedServer = await EntityQuery<LinkedServerEntity>(false).Where(e => e.Id == registration.Owner).FirstOrDefaultAsync();
                    if (registration == null || linkedServer == null)
                    {
                        Logger.LogWarning($"Remote server object information missing, link sheet_id = {destsheet.Id}");
                        return null;
                    }

                    var dbs = CurrentContext.GetService<IDbSingletonDependenciesFactory>();
                    // The linked server's Type, cast to DatabaseServer, selects the provider
                    // dependencies; null means that database kind has no support.
                    var dependencies = dbs.Create((DatabaseServer)linkedServer.Type);
                    if (dependencies == null)
                    {
                        Logger.LogInformation("Unsupported remote database type");
                        return null;
                    }

                    var connFactory = dependencies.GetService<IDbConnectionBuilderFactory>().Create((DatabaseServer)linkedServer.Type);
                    DbConnection rc = connFactory.FromObject(linkedServer).BuildDbConnection();
                    var dbm = dependencies.GetService<IDatabaseModelFactory>();
                    // Only the registered object name is scaffolded, and the first returned table
                    // serves as the remote schema.
                    var dtm = dbm.Create(rc, new DatabaseModelFactoryOptions(new[] { registration.Name }));
                    DatabaseTable dt0 = dtm.Tables.FirstOrDefault();
                    if (dt0 == null || !dt0.Columns.Any())
                    {
                        Logger.LogInformation("Obtain empty table information of target database");
                        return null;
                    }

                    // A non-empty error from the repeat query ends the run at once. Item2 is null
                    // when the formula has no unique columns.
                    Tuple<string, DataTable> result = ExecuteRepeatRecordCommand(entity, adapter);
                    if (!string.IsNullOrEmpty(result.Item1))
                        return result.Item1;
                    DataTable repeatRows = result.Item2;
                    // Field ids are turned into strings because the repeat query aliases its
                    // columns by FieldId.ToString(), so these names match repeatRows' columns.
                    List<string> uniqueColumns = entity.Columns.Where(e => e.Unique && !string.IsNullOrEmpty(e.Expression))
                        .Select(e => e.FieldId.ToString()).ToList();
                    IDbProviderFactory factory = dependencies.GetService<IDbProviderFactory>();
                    DbDataAdapter da = factory.CreateDataAdapter();
                    DbCommand dc = factory.CreateCommand();
                    // A command is built only when MarkRowState reports true. AddRecord and
                    // DeleteRecord fall to the default branch here and write nothing remotely.
                    switch ((WriteType)entity.WriteType)
                    {
                        case WriteType.UpdateRecord:
                            if (MarkRowState(dataTable, repeatRows, uniqueColumns, DataRowState.Modified))
                            {
                                BuildRemoteUpdateReportCommand(entity, dataTable, destsheet, dt0, dependencies, dc);
                                da.UpdateCommand = dc;
                            }
                            break;
                        case WriteType.DeleteReport:
                            if (MarkRowState(dataTable, repeatRows, uniqueColumns, DataRowState.Deleted))
                            {
                                BuildRemoteDeleteReportCommand(entity, dataTable, destsheet, dt0, dependencies, dc);
                                da.DeleteCommand = dc;
                            }
                            break;
                        case WriteType.NewReport:
                            if (MarkRowState(dataTable, repeatRows, uniqueColumns, DataRowState.Added))
                            {
                                BuildRemoteAddReportCommand(entity, dataTable, destsheet, dt0, dependencies, dc);
                                da.InsertCommand = dc;
                            }
                            break;
                        default:
                            Logger.LogInformation($"Unsupported formula remote write type {entity.WriteType}");
                            break;
                    }

                    Logger.LogInformation("Remote formula command: " + dc.CommandText);
                    // Command text stays empty when no command was built, so the remote update is
                    // skipped.
                    if (dc.CommandText.Length > 0)
                    {
                        try
                        {
                            rc.Open();
                            dc.Connection = rc;
                            // The adapter applies its insert, update or delete command to rows
                            // according to the states marked above.
                            da.Update(dataTable);
                        }
                        finally
                        {
                            rc?.Close();
                        }
                    }
                }
                else
                {
                    // A WriteType of None is skipped silently, while other unknown values are
                    // logged.
                    switch ((WriteType)entity.WriteType)
                    {
                        case WriteType.UpdateRecord:
                            error = ExecuteUpdateRecordCommand(entity, adapter, dataTable);
                            break;
                        case WriteType.AddRecord:
                            error = await ExecuteAddRecordCommandAsync(entity, adapter, dataTable);
                            break;
                        case WriteType.DeleteRecord:
                            error = ExecuteDeleteRecordCommand(entity, adapter, dataTable);
                            break;
                        case WriteType.DeleteReport:
                            error = ExecuteDeleteReportCommand(entity, adapter, dataTable);
                            break;
                        case WriteType.NewReport:
                            error = await ExecuteAddReportCommandAsync(entity, adapter, dataTable, workScope);
                            break;
                        default:
                            if (entity.WriteType == (int)WriteType.None) break;
                            Logger.LogInformation($"Unsupported formula write type {entity.WriteType}");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Failed to execute write formula command");
                // Any exception inside the try block becomes the returned message instead of
                // propagating.
                error = e.Message;
            }
            finally
            {
                // Cleanup runs on every path out of try: command dependencies first, then the
                // adapter, then the relational connection.
                await expContext.CleanupCommandDependencies();
                adapter.Dispose();
                conn.Close();
            }

            return error;
        }

        /// <summary>
        /// Returns a message when no column is both a match column and has an expression; otherwise
        /// null.
        /// </summary>
        private string ValidateRemoteDelete(WriteFormulaEntity entity)
        {
            if (!entity.Columns.Any(e => e.Match && !string.IsNullOrEmpty(e.Expression))) return "公式的输出需至少设置一个匹配项";

            return null;
        }

        /// <summary>
        /// Requires at least one match column and at least one non-match (fill) column with an
        /// expression, checked in that order; the first failing rule's message is returned.
        /// </summary>
        private string ValidateRemoteUpdate(WriteFormulaEntity entity)
        {
            if (!entity.Columns.Any(e => e.Match && !string.IsNullOrEmpty(e.Expression))) return "公式的输出需至少设置一个匹配项";

            if (!entity.Columns.Any(e => !e.Match && !string.IsNullOrEmpty(e.Expression))) return "公式的输出需至少设置一个填充项";

            return null;
        }

        /// <summary>
        /// Finds rows of the formula result that already exist in the destination table. For unique
        /// fields 7 and 9 on columns c1 and c2 of table T, it builds roughly SELECT DISTINCT
        /// e.7,e.9 FROM (query) e JOIN T ON e.7 = T.c1 AND e.9 = T.c2, quoted by the runtime SQL
        /// helper.
        /// </summary>
        private Tuple<string, DataTable> ExecuteRepeatRecordCommand(WriteFormulaEntity entity, DbDataAdapter adapter)
        {
            string error = null;
            ExpressionContext exp = entity.Attribute<ExpressionContext>();
            // Columns with either a tree or a raw expression count here, so this set can differ
            // from the caller's list built from non-empty Expression values.
            List<WriteFormulaFieldEntity> uniqueColumns = entity.Columns.Where(e => e.Unique && (e.AstExpression != null || e.Expression != null)).ToList();
            if (!uniqueColumns.Any())
            {
                // With no unique columns there is nothing to match, so both the error and the
                // table are null.
                return new Tuple<string, DataTable>(null, null);
            }

            Func<DataSheetEntity, bool> pred = GetDestSheetPredicateOfEntity(entity);
            DataSheetEntity destsheet = exp.Model.FirstOrDefault(pred);
            if (destsheet == null) throw new ArgumentNullException(nameof(destsheet));
            DbCommand selectCommand = adapter.SelectCommand;
            string query = selectCommand.CommandText;
            int i = 0;
            var uniqueClause = new StringBuilder(128);
            var joinCommandText = new StringBuilder("SELECT DISTINCT ", 256);
            foreach (WriteFormulaFieldEntity column in uniqueColumns)
            {
                // Unique columns whose field is missing from the destination sheet are skipped; i
                // counts only joined columns, and zero joined columns throws below.
                var field = destsheet.Children.FirstOrDefault(e => e.Id == column.FieldId);
                if (field != null)
                {
                    if (i > 0)
                    {
                        joinCommandText.Append(',');
                        uniqueClause.Append(" AND ");
                    }

                    exp.RuntimeSqlGenerationHelper.DelimitIdentifier(joinCommandText, column.FieldId.ToString(), "e");
                    exp.RuntimeSqlGenerationHelper.DelimitIdentifier(uniqueClause, column.FieldId.ToString(), "e");
                    uniqueClause.Append(" = ");
                    exp.RuntimeSqlGenerationHelper.DelimitIdentifier(uniqueClause, field.Column, destsheet.TableName);
                    i++;
                }
            }

            if (i <= 0) throw new ArgumentNullException(nameof(uniqueColumns));

            joinCommandText.Append(" FROM (").Append(query).Append(") e JOIN ").Append(destsheet.TableName)
                .Append(" ON ").Append(uniqueClause);

            var reportTable = new DataTable();
            // The adapter's select text is swapped just for this fill; finally restores the
            // original query so later users of the adapter run the formula query again.
            selectCommand.CommandText = joinCommandText.ToString();
            try
            {
                var sw = Stopwatch.StartNew();
                adapter.Fill(reportTable);
                sw.Stop();
                // Logs the executed command together with the elapsed fill time.
                Logger.DbCommandExecuted(LogLevel.Information, selectCommand,
                    $"Query repeat data of Queryformula entity.id=[{entity.Id}]", sw.Elapsed);
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to execute command=" + selectCommand.CommandText);
                error = exception.Message;
            }
            finally
            {
                selectCommand.CommandText = query;
            }

            return new Tuple<string, DataTable>(error, reportTable);
        }
    }
}
