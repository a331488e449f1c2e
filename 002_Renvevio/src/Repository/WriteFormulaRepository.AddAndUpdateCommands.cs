/*
 * Writes formula results held in a DataTable into a destination database table through ADO.NET
 * commands. One builder fills a caller-supplied DbCommand with an UPDATE whose SET and WHERE parts
 * come from EF Core table metadata. The insert path tags new rows and numbers them per record with
 * OBYID values read from the database, then inserts them through the DbDataAdapter. The update
 * path marks one row per key as modified and updates it through the same adapter. Both execute
 * paths use the adapter's SelectCommand connection, set the adapter's insert or update command
 * only for the write, and return null when nothing failed or the error message when it did.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Scaffolding.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    /// <summary>
    /// 数据库表更新函数操作仓储实现
    /// </summary>
    internal partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        /// <summary>
        /// Fills dbCommand so a DbDataAdapter can update rows one at a time. Entity columns with an
        /// AST expression and Match unset become "col = param" SET items. Those with Match set
        /// become "col = param" WHERE conditions joined by AND. Each parameter's SourceColumn is
        /// the field id string, so values bind from DataTable columns named by field id. For
        /// example, non-match fields A and B plus match field K give "UPDATE T SET A = p,B = p
        /// WHERE K = p" plus the terminator. If either part ends up empty, CommandText is set to
        /// empty and no parameters remain, so callers must check for empty text before running it.
        /// </summary>
        private void BuildRemoteUpdateReportCommand(WriteFormulaEntity entity, DataTable dataTable, DataSheetEntity destsheet,
            DatabaseTable tableInfo,
            IDbSingletonDependencies dbDependency,
            DbCommand dbCommand)
        {
            var dbFactory = dbDependency.GetService<IDbProviderFactory>();
            var builder = dbDependency.GetService<IRelationalCommandBuilderFactory>().Create();
            // One generator serves both loops, so WHERE parameter names continue the SET numbering
            // and never clash with it.
            var paraNameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateParameterNameGenerator();
            var helper = dbDependency.GetService<ISqlGenerationHelper>();

            //定义SQL参数列表
            var paras = new List<DbParameter>();
            //定义SQL更新目标字段列表
            var columns = new List<DatabaseColumn>();

            builder.Append("UPDATE ").Append(helper.DelimitIdentifier(tableInfo.Name)).Append(" SET ");

            foreach (var output in entity.Columns
                .Where(e => e.AstExpression != null && !e.Match))
            {
                // Only outputs whose field id also names a DataTable column can be bound, so other
                // outputs are skipped without error.
                if (dataTable.Columns.Contains(output.FieldId.ToString()))
                {
                    //目标描述字段
                    var field = destsheet.Children
                        .FirstOrDefault(e => e.Id == output.FieldId);
                    if (field is null)
                    {
                        continue;
                    }
                    //获取目标字段数据库类型
                    var dbColumn = tableInfo.Columns.FirstOrDefault(e =>
                        e.Name.Equals(field.Column, StringComparison.OrdinalIgnoreCase));
                    if (dbColumn is null)
                    {
                        continue;
                    }

                    columns.Add(dbColumn);

                    //构造更新参数
                    var para = dbCommand.CreateParameter();
                    para.ParameterName = paraNameGenerator.GenerateNext();
                    para.SourceColumn = field.Id.ToString();
                    para.Direction = ParameterDirection.Input;

                    //查询数据类型映射
                    var mapping = builder.TypeMappingSource.FindMapping(dbColumn.StoreType);
                    if (mapping.DbType != null)
                    {
                        para.DbType = mapping.DbType.Value;
                    }


                    //添加参数
                    if (paras.Count > 0)
                    {
                        builder.Append(',');
                    }

                    paras.Add(para);

                    builder.Append(helper.DelimitIdentifier(dbColumn.Name)).Append(" = ")
                        .Append(helper.GenerateParameterName(para.ParameterName));
                }
            }

            // With no SET item the statement would be invalid, so the command is reset and left
            // empty.
            if (!paras.Any() || !columns.Any())
            {
                //未生成有效更新字段
                dbCommand.CommandText = string.Empty;
                dbCommand.Parameters.Clear();
                return;
            }

            //更新数据集参数添加到数据库执行命令
            paras.ForEach(e =>
            {
                // SET parameters go into the command before the WHERE loop runs; the empty-WHERE
                // branch below clears them again so no half-built command remains.
                dbCommand.Parameters.Add(e);
            });

            //构造WHERE更新过滤条件
            columns.Clear();
            // Both lists are reused to collect the WHERE parameters, so their counts now refer
            // only to conditions.
            paras.Clear();

            //构造UPDATE SQL过滤条件
            foreach (var output in entity.Columns
                .Where(e => e.AstExpression != null && e.Match))
            {
                if (dataTable.Columns.Contains(output.FieldId.ToString()))
                {
                    //目标描述字段
                    var field = destsheet.Children
                        .FirstOrDefault(e => e.Id == output.FieldId);
                    if (field is null)
                    {
                        continue;
                    }
                    //获取目标字段数据库类型
                    var dbColumn = tableInfo.Columns.FirstOrDefault(e =>
                        e.Name.Equals(field.Column, StringComparison.OrdinalIgnoreCase));
                    if (dbColumn is null)
                    {
                        continue;
                    }

                    columns.Add(dbColumn);

                    //构造更新参数
                    var para = dbCommand.CreateParameter();
                    para.ParameterName = paraNameGenerator.GenerateNext();
                    para.SourceColumn = field.Id.ToString();
                    para.Direction = ParameterDirection.Input;

                    //查询数据类型映射
                    var mapping = builder.TypeMappingSource.FindMapping(dbColumn.StoreType);
                    if (mapping.DbType != null)
                    {
                        para.DbType = mapping.DbType.Value;
                    }

                    //添加参数
                    if (paras.Count <= 0)
                    {
                        builder.Append(" WHERE ");
                    }
                    else
                    {
                        builder.Append(" AND ");
                    }

                    paras.Add(para);

                    builder.Append(helper.DelimitIdentifier(dbColumn.Name)).Append(" = ")
                        .Append(helper.GenerateParameterName(para.ParameterName));
                }
            }

            // Without a WHERE condition the UPDATE would hit every row of the table, so the
            // command is emptied instead.
            if (!paras.Any())
            {
                //未生成有效过滤条件
                dbCommand.CommandText = string.Empty;
                dbCommand.Parameters.Clear();
                return;
            }

            builder.Append(helper.StatementTerminator);

            // Only the built text is taken from the relational builder; parameters are attached to
            // dbCommand by hand below.
            dbCommand.CommandText = builder.Build().CommandText;

            //添加到数据库执行命令
            paras.ForEach(e =>
            {
                dbCommand.Parameters.Add(e);
            });
        }

        /// <summary>
        ///     异步执行添加记录命令
        /// </summary>
        /// <param name="entity">要话单更新实体</param>
        /// <param name="adapter"></param>
        /// <param name="dataTable"></param>
        /// <returns></returns>
        private async Task<string> ExecuteAddRecordCommandAsync(WriteFormulaEntity entity,
            DbDataAdapter adapter, DataTable dataTable)
        {
            // The repeat check runs first; a non-empty first item is an error message and is
            // returned before anything is changed, and the second item is the table used for
            // uniqueness tagging.
            var repeatResult = ExecuteRepeatRecordCommand(entity, adapter);
            if (!string.IsNullOrEmpty(repeatResult.Item1))
            {
                return repeatResult.Item1;
            }

            //添加工具列: _xyx_,写入状态 1.new数据  0.匹配数据 -1.混合数据
            var computeColumn = new DataColumn("_xyx_", typeof(int));
            dataTable.Columns.Add(computeColumn);

            // Unique columns that have either a parsed or a text expression form the keys by which
            // rows are compared when tagging.
            var matchAndGroups =
                new List<string>(entity.Columns
                    .Where(e => e.Unique && (e.AstExpression != null || !string.IsNullOrEmpty(e.Expression))).Select(e =>
                        e.FieldId.ToString()));

            var declareTable = repeatResult.Item2;

            TagUniqueDataRow(dataTable, declareTable, computeColumn, matchAndGroups);

            var countRowAdd = 0;
            // Only rows tagged 1 (new) are inserted; Unchanged ones are switched to Added so
            // adapter.Update treats them as inserts, and rows tagged 0 or -1 keep their state.
            foreach (DataRow row in dataTable.Rows)
            {
                if (row[computeColumn].Equals(1)
                    && row.RowState is DataRowState.Unchanged or DataRowState.Added)
                {
                    if (row.RowState == DataRowState.Unchanged)
                    {
                        row.SetAdded();
                    }
                    countRowAdd++;
                }
            }

            Logger.LogInformation("Mark add row count(>0)={0}", countRowAdd);

            //create sub db command for max index query
            DataSheetEntity destsheet =
                entity.Attribute<ExpressionContext>().Model.FirstOrDefault(GetDestSheetPredicateOfEntity(entity)) ??
                throw new ArgumentNullException(nameof(destsheet));
            //- generate max index
            var helper = DbContextProvider.RuntimeSqlGenerationHelper;
            var conn = adapter.SelectCommand.Connection;
            var maxIndexQueryCommand = conn.CreateCommand();
            // The query returns the largest OBYID already stored for one RID; the single parameter
            // is reused with a new value for each record.
            maxIndexQueryCommand.CommandText =
                $"SELECT MAX({helper.DelimitIdentifier("OBYID")}) FROM {helper.DelimitIdentifier(destsheet.TableName)} WHERE {helper.DelimitIdentifier("RID")}={helper.GenerateParameterName("id")}";
            maxIndexQueryCommand.CommandType = CommandType.Text;
            var maxIndexDictionary = new Dictionary<int, int>();
            var pid = maxIndexQueryCommand.CreateParameter();
            pid.DbType = DbType.Int32;
            pid.Value = 0;
            pid.ParameterName = helper.GenerateParameterName("id");
            pid.Direction = ParameterDirection.Input;
            maxIndexQueryCommand.Parameters.Add(pid);

            var insertCount = 0;
            // The first DataTable column is taken as the record id, and an OBYID column is added
            // when the table has none.
            var ridColumn = dataTable.Columns[0];
            var indexColumn = dataTable.Columns["OBYID"] ?? dataTable.Columns.Add("OBYID", typeof(int));
            // A copied list is walked because RejectChanges on an Added row removes it from the
            // table, which would break live enumeration.
            foreach (DataRow row in dataTable.Rows.Cast<DataRow>().ToList())
            {
                if (row.RowState == DataRowState.Added)
                {
                    // Added rows whose record id is not a positive integer are discarded rather
                    // than inserted.
                    if (!int.TryParse(row[ridColumn].ToString(), out var recordId) || recordId <= 0)
                    {
                        row.RejectChanges();
                        continue;
                    }

                    // The dictionary keeps the running maximum per record, so the database is
                    // queried once per RID. For example, if RID 7 already has a maximum of 3, two
                    // new rows for RID 7 get 4 and 5.
                    if (!maxIndexDictionary.TryGetValue(recordId, out var index))
                    {
                        pid.Value = recordId;
                        var indexOfRecord = 0;
                        int.TryParse((await maxIndexQueryCommand.ExecuteScalarAsync())?.ToString(),
                            out indexOfRecord);

                        // A null result (no stored rows) or a non-positive one starts numbering at
                        // 0, so the first new row gets 1.
                        if (indexOfRecord <= 0)
                        {
                            indexOfRecord = 0;
                        }

                        index = indexOfRecord;
                    }

                    row[indexColumn] = ++index;

                    // The incremented value is stored back so the next row of the same record
                    // continues from it.
                    maxIndexDictionary[recordId] = index;
                    insertCount++;
                }
            }
            //get cmd, release resources
            maxIndexQueryCommand.Dispose();
            Logger.LogInformation("Insert row count(>0)={0}", insertCount);
            // Returning null here means success with nothing to insert, the same value as a
            // successful insert.
            if (insertCount <= 0)
            {
                // no need to reotate any insert
                return null;
            }
            //insert
            var pi = 0;
            // Each call yields the next name, p0, p1 and so on, so RID always gets p0 and OBYID
            // gets p1.
            string parameterNameFactory() =>
                helper.GenerateParameterName("p" + pi++);
            //SQL元素序集合
            var names = new List<string>(20);
            var parameters = new List<string>(20);
            var cmdInsert = CurrentContext.GetDbProviderFactory().CreateCommand();
            cmdInsert.Connection = conn;
            adapter.InsertCommand = cmdInsert;
            var paraDestRecordId = cmdInsert.CreateParameter();
            paraDestRecordId.DbType = DbType.Int32;
            paraDestRecordId.ParameterName = parameterNameFactory();
            paraDestRecordId.Direction = ParameterDirection.Input;
            paraDestRecordId.SourceColumn = ridColumn.ColumnName;
            cmdInsert.Parameters.Add(paraDestRecordId);
            names.Add("RID");
            parameters.Add(paraDestRecordId.ParameterName);
            var paraSaveIndex = cmdInsert.CreateParameter();
            paraSaveIndex.DbType = DbType.Int32;
            paraSaveIndex.ParameterName = parameterNameFactory();
            paraSaveIndex.Direction = ParameterDirection.Input;
            paraSaveIndex.SourceColumn = indexColumn.ColumnName;
            cmdInsert.Parameters.Add(paraSaveIndex);
            names.Add("OBYID");
            parameters.Add(paraSaveIndex.ParameterName);
            // Only fields with NormalizedId 0 are inserted. A field that some entity column
            // computes takes its value from the DataTable column named by its id and is skipped if
            // that column is absent. Any other field gets a column from GetFieldDefaultColumn,
            // which is added to the table.
            foreach (var field in destsheet.Children
                .Where(e => e.NormalizedId == 0)) //写入全Normaled表中的数据
            {
                DataColumn column;
                if (entity.Columns
                        .Where(e => e.Expression != null || e.AstExpression != null)
                        .FirstOrDefault(e => e.FieldId == field.Id) != null)
                {
                    column = dataTable.Columns[field.Id.ToString()];
                    if (column == null)
                    {
                        continue;
                    }
                }
                else
                {
                    column = GetFieldDefaultColumn(field);
                    dataTable.Columns.Add(column);
                }

                names.Add(field.Column);

                var para = cmdInsert.CreateParameter();
                para.ParameterName = parameterNameFactory();
                para.SourceColumn = column.ColumnName;
                para.Direction = ParameterDirection.Input;
                cmdInsert.Parameters.Add(para);
                parameters.Add(para.ParameterName);
            }

            // For example, one computed field C gives INSERT INTO T (RID,OBYID,C) VALUES
            // (p0,p1,p2), with identifiers delimited and parameter names formatted by the runtime
            // SQL helper.
            var sb = new StringBuilder("INSERT INTO ", 128);
            sb.Append(helper.DelimitIdentifier(destsheet.TableName)).Append(" (")
                .AppendJoin(',', names.Select(e => helper.DelimitIdentifier(e))).Append(") ");
            sb.Append("VALUES (").AppendJoin(',', parameters).Append(")");

            string ret = null;
            cmdInsert.CommandText = sb.ToString();
            //execute transaction
            using (var tra1 = conn.BeginTransaction())
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    cmdInsert.Transaction = tra1;
                    // Only rows in Added state are passed, so tagged-but-rejected rows and matched
                    // rows are not written.
                    adapter.Update(dataTable.Select(null, null, DataViewRowState.Added));
                    tra1.Commit();
                    sw.Stop();
                    Logger.DbCommandExecuted(LogLevel.Information, cmdInsert, "Execute insert record command",
                        sw.Elapsed, true);
                }
                catch (Exception e)
                {
                    tra1.Rollback();
                    Logger.LogError(e,
                        $"Execute insert record command failed{Environment.NewLine}{cmdInsert.CommandText}");
                    ret = e.Message;
                }
                finally
                {
                    cmdInsert.Dispose();
                    // The adapter is not left pointing at the disposed command.
                    adapter.InsertCommand = null;
                }
            }

            return ret;
        }

        /// <summary>
        ///     执行更新记录命令
        /// </summary>
        /// <param name="entity">要话单更新实体</param>
        /// <param name="adapter"></param>
        /// <param name="dataTable"></param>
        /// <returns></returns>
        private string ExecuteUpdateRecordCommand(WriteFormulaEntity entity, DbDataAdapter adapter, DataTable dataTable)
        {
            Logger.LogInformation(
                "Execute update formula action formula.id={0}, formula.writetype={1} datatable.rows.count={2}",
                entity.Id, (WriteType)entity.WriteType, dataTable?.Rows.Count);
            // A null table, or one with no rows or no columns, is treated as nothing to do and
            // returns null.
            if (dataTable is not {Rows: {Count: > 0}, Columns: {Count: > 0}})
            {
                Logger.LogWarning("Delete parameter table is null or empty, action stoped");
                return null;
            }

            // A missing destination sheet or table name also returns null, which callers cannot
            // tell apart from success.
            var destsheet = entity.Attribute<ExpressionContext>().Model.FirstOrDefault(e => e.Id == entity.TargetId);
            if (string.IsNullOrEmpty(destsheet?.TableName))
            {
                Logger.LogWarning("Update target information missing, action stoped");
                return null;
            }
            else if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Update target information template.id={0}, tables={1}", destsheet.Owner,
                    string.Join(',', destsheet.TableName));
            }

            // Sheet types 1 and 2 match rows by two keys, record index (column 0) and object index
            // (column 1); other types match by column 0 alone.
            var matchKeysWithIndex =
                destsheet.Type == 1
                || destsheet.Type ==
                2; //matched by tow condition, object index and record index, used for innerly nested entities 

            var recordIndex = dataTable.Columns[0];
            var objectIndex = matchKeysWithIndex ? dataTable.Columns[1] : null;

            //直接按照受影响的表更新必然导致冲刺更新相同数据
            //此处增加更新行去重步骤
            var affectCount = 0;
            // Maps each record index to the object indexes already written, so only the first
            // Unchanged row per key is marked Modified. For example, keys (5,1), (5,2), (5,1) mark
            // two rows; with one key, RIDs 5, 5, 6 also mark two. Later duplicates stay Unchanged
            // and are not written.
            var affected = new Dictionary<object, HashSet<object>>();
            foreach (DataRow row in dataTable.Rows)
            {
                if (row.RowState == DataRowState.Unchanged)
                {
                    var recordIndexValue = row[recordIndex];
                    var objectIndexValue = matchKeysWithIndex ? row[objectIndex] : DBNull.Value;
                    // Rows with a null key cannot match a database row and are skipped.
                    if (recordIndexValue == DBNull.Value)
                    {
                        continue;
                    }

                    if (matchKeysWithIndex && objectIndexValue == DBNull.Value)
                    {
                        continue;
                    }

                    if (affected.TryGetValue(recordIndexValue, out var keys))
                    {
                        if (!matchKeysWithIndex || keys.Contains(objectIndexValue))
                        {
                            continue;
                        }
                        else
                        {
                            keys.Add(objectIndexValue);
                        }
                    }
                    else
                    {
                        // When only the record index matters, a null set just records that the key
                        // was seen.
                        affected[recordIndexValue] = matchKeysWithIndex ? new HashSet<object> { objectIndexValue } : null;
                    }

                    row.SetModified();
                    affectCount++;
                }
            }

            Logger.LogInformation("Update row count(>0)={0}", affectCount);
            // no need to rotate any update
            if (affectCount <= 0)
            {
                return null;
            }

            // Names p0 and p1 are kept for the key parameters, so value parameters start at p2
            // even when p1 is never used.
            var pi = 2;
            var helper = DbContextProvider.RuntimeSqlGenerationHelper;
            string parameterNameFactory() => helper.GenerateParameterName("p" + pi++);
            var conn = adapter.SelectCommand.Connection;
            var cmdUpdate = CurrentContext.GetDbProviderFactory().CreateCommand();
            cmdUpdate.Connection = conn;
            adapter.UpdateCommand = cmdUpdate;
            var parameterKey0 = cmdUpdate.CreateParameter();
            parameterKey0.DbType = DbType.Int32;
            parameterKey0.ParameterName = helper.GenerateParameterName("p0");
            parameterKey0.Direction = ParameterDirection.Input;
            parameterKey0.SourceColumn = recordIndex.ColumnName;
            cmdUpdate.Parameters.Add(parameterKey0);
            if (objectIndex != null)
            {
                var parameterKey1 = cmdUpdate.CreateParameter();
                parameterKey1.DbType = DbType.Int32;
                parameterKey1.ParameterName = helper.GenerateParameterName("p1");
                parameterKey1.Direction = ParameterDirection.Input;
                parameterKey1.SourceColumn = objectIndex.ColumnName;
                cmdUpdate.Parameters.Add(parameterKey1);
            }

            var updateCount = 0;
            var hasPrevFields = false;
            var sbCmdText = new StringBuilder(256);
            sbCmdText.Append("UPDATE ").Append(helper.DelimitIdentifier(destsheet.TableName)).Append(" SET ");
            // Value columns start after the key columns, and each one's name must parse to a
            // positive field id present in the sheet; any other column is skipped. Unlike the
            // insert path, no DbType is set on these parameters.
            for (var columnIndex = matchKeysWithIndex ? 2 : 1;
                columnIndex < dataTable.Columns.Count;
                columnIndex++) //写入全Normaled表中的数据
            {
                var column = dataTable.Columns[columnIndex];
                if (!int.TryParse(column.ColumnName, out var fieldId) || fieldId <= 0)
                {
                    continue;
                }

                var field = destsheet.Children.FirstOrDefault(e => e.Id == fieldId);
                if (field == null)
                {
                    continue;
                }

                if (hasPrevFields)
                {
                    sbCmdText.Append(',');
                }

                var para = cmdUpdate.CreateParameter();
                para.ParameterName = parameterNameFactory();
                para.Direction = ParameterDirection.Input;
                para.SourceColumn = column.ColumnName;
                cmdUpdate.Parameters.Add(para);
                sbCmdText.Append(helper.DelimitIdentifier(field.Column)).Append('=').Append(para.ParameterName);
                updateCount++;
                hasPrevFields = true;
            }

            // With no SET item the statement would be invalid, so nothing runs.
            if (updateCount <= 0)
            {
                Logger.LogWarning("Update target column count is 0, action stoped");
                return null;
            }

            // The WHERE clause always compares RID with p0, and for two-key sheets also OBYID with
            // p1.
            sbCmdText.Append(" WHERE " + helper.DelimitIdentifier("RID") + "=" + helper.GenerateParameterName("p0"));
            if (matchKeysWithIndex)
            {
                sbCmdText.Append(" AND " + helper.DelimitIdentifier("OBYID") + "=" + helper.GenerateParameterName("p1"));
            }

            string ret = null;
            cmdUpdate.CommandText = sbCmdText.ToString();
            //execute transaction
            var conn1 = DbContextProvider.GetService<IRelationalConnection>();
            var tra1 = CurrentContext.Database.CurrentTransaction;
            if (tra1 != null)
            {
                cmdUpdate.Transaction = conn1.CurrentTransaction.GetDbTransaction();
                try
                {
                    var sw = Stopwatch.StartNew();
                    // Rows marked Modified by the dedup pass are sent to the adapter, which runs
                    // the update once per row.
                    adapter.Update(dataTable.Select(null, null,
                        DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent));
                    sw.Stop();
                    Logger.DbCommandExecuted(LogLevel.Information, cmdUpdate, "Execute update record command",
                        sw.Elapsed, true);
                }
                catch (Exception e)
                {
                    Logger.LogError(e,
                        $"Execute update record command failed{Environment.NewLine}{cmdUpdate.CommandText}");
                    ret = e.Message;
                }
                finally
                {
                    cmdUpdate.Dispose();
                    adapter.UpdateCommand = null;
                }
            }
            else
            {
                // With no ambient transaction, the update gets its own transaction on the
                // adapter's connection, committed on success and rolled back on failure.
                using var tra = conn.BeginTransaction();
                try
                {
                    var sw = Stopwatch.StartNew();
                    cmdUpdate.Transaction = tra;
                    adapter.Update(dataTable.Select(null, null,
                        DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent));
                    tra.Commit();
                    sw.Stop();
                    Logger.DbCommandExecuted(LogLevel.Information, cmdUpdate, "Execute update record command",
                        sw.Elapsed, true);
                }
                catch (Exception e)
                {
                    // After rollback the error message is returned rather than thrown, matching
                    // the insert path.
                    tra.Rollback();
                    Logger.LogError(e,
                        $"Execute update record command failed{Environment.NewLine}{cmdUpdate.CommandText}");
                    ret = e.Message;
                }
                finally
                {
                    cmdUpdate.Dispose();
                    adapter.UpdateCommand = null;
                }
            }

            return ret;
        }
    }
}
