/*
 * Applies data-sheet definition changes to the database tables, carries sheet and field renames
 * into whatever references them, and reads or updates template attributes.
 * UpdateDataTableDefinition sorts the migration operations from AlterMultiTable into four groups.
 * It first checks every column type change against existing rows, then runs drops, the other
 * operations, the checked operations, and finally the type changes with their values cleared and
 * refilled. UpdateTableFieldName compares current entities with their originals and passes the
 * renames to the reference lookup and replacement methods. The template methods read through
 * no-tracking queries or mark selected properties as modified for a later save on the same
 * context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        /// <summary>
        /// Returns null when every step succeeds and the caught exception otherwise. Type changes
        /// are tested against stored data before any schema command runs. Exceptions from the batch
        /// of plain column operations are not caught here, so they fault the returned task instead
        /// of being returned.
        /// </summary>
        public async Task<Exception> UpdateDataTableDefinition(IList<DataSheetEntity> dataSheets, IList<DataSheetEntity> oldSheetEntities)
        {
            //1.创建修表结构SQL
            var list = _operationBuilder.AlterMultiTable(dataSheets, null);
            // An empty list means there is nothing to alter, and null is returned at once.
            if (list.Count > 0)
            {
                var dbContext = DbContextProvider.Context;
                var executor = dbContext.GetService<IMigrationCommandExecutor>();
                var sqlGenerator = DbContextProvider.MigrationsSqlGenerator;
                // Operations are split by kind so each group runs in its own phase: drop, other,
                // checked, alter. This holds whatever order AlterMultiTable produced them in.
                var columnOperation = new List<MigrationOperation>();
                var dropOperation = new List<MigrationOperation>();
                var checkdOperation = new List<AddCheckedOperation>();
                var alterOperation = new List<AlterColumnOperation>();
                //1.1 排序修改结构类型
                for (var i = 0; i < list.Count; i++)
                {
                    var op = list[i];
                    switch (op)
                    {
                        // Primary key and unique constraint drops share one group, which runs
                        // before any other schema change.
                        case DropPrimaryKeyOperation _:
                        case DropUniqueConstraintOperation _:
                            dropOperation.Add(op);
                            break;
                        // The wrapper is kept rather than its inner Operation so that its failed
                        // event can be raised if that operation throws.
                        case AddCheckedOperation addCheckedOp:
                            checkdOperation.Add(addCheckedOp);
                            break;
                        case AlterColumnOperation alterColumnOperation:
                            alterOperation.Add(alterColumnOperation);
                            break;
                        // Every other operation type goes into the single batch run by the
                        // migration executor.
                        default:
                            columnOperation.Add(op);
                            break;
                    }
                }

                // These query-pipeline services build the per-column probe SELECT in the loop that
                // follows.
                var connection = dbContext.GetService<IRelationalConnection>();
                var sqlExpBuilder = DbContextProvider.GetService<ISqlExpressionBuilder>();
                var expressionFactory = sqlExpBuilder.ExpressionFactory;
                var generator = DbContextProvider.Context.GetService<IInnerService<ISqlGeneratorFactory>>().Service.CreateExtQueryGenerator();
                var paramGenerator = dbContext.GetService<INameGeneratorFactory>().CreateParameterNameGenerator();
                var builderFactory = DbContextProvider.Context.GetService<IRelationalCommandBuilderFactory>();
                //1.2处理修改字段类型情况
                foreach (var operation in alterOperation)
                {
                    // For each type change, a SELECT of the column converted to the new CLR type
                    // runs against the table. It is limited to rows whose value differs from the
                    // old default. Its rows are never read, so it only tests whether the database
                    // can evaluate the conversion on the stored data.
                    try
                    {
                        // The old definitions, matched by table name and then column name,
                        // describe the column as it exists before the change.
                        var sheet = oldSheetEntities.FirstOrDefault(e => e.TableName == operation.Table);
                        var field = sheet.Children.FirstOrDefault((e) => e.Column == operation.Name);
                        // Item2 of the returned tuple is the old field's default value, which
                        // becomes the comparison value in the WHERE clause.
                        var defaultParam = GetDefaultValueOfField(field);
                        var objectValue = defaultParam.Item2;
                        var dict = new Dictionary<string, object>();
                        // The SELECT starts with no projection. The table expression with alias t
                        // is added through the Tables collection, and the converted column becomes
                        // the only projected value.
                        var selectExp = expressionFactory.Select((SqlExpression)null);
                        var expr = new ExtSqlTableExpression(sheet.Id, sheet.TableName, "t");
                        (selectExp.Tables as ICollection<TableExpressionBase>)?.Add(expr);
                        // The mapping for the new CLR type serves both the parameter expression
                        // and the conversion of the column.
                        var mapping = expressionFactory.FindMapping(operation.ClrType);

                        var paramValue = paramGenerator.GenerateNext();
                        var expParm = new ExtSqlParameterExpression(paramValue, mapping, false);

                        var columnExpr = new ExtSqlColumnExpression(field.Id, field.Column, expr, 0, null);
                        var comp = expressionFactory.Convert(columnExpr, operation.ClrType, mapping);
                        selectExp.AddToProjection(comp);

                        // where stays null when BaseType matches none of the cases, and that null
                        // is what ApplyPredicate receives.
                        SqlExpression where = null;
                        var commandBuilder = builderFactory.Create();
                        // BaseType chooses how the default is bound: as text, as decimal or as
                        // DateTime. Each case fills both the command builder's raw parameter and
                        // dict, which later supplies the values at execution.
                        switch (field.BaseType)
                        {
                            case 1:
                            case 5:
                            case 6:
                                commandBuilder.AddRawParameter(paramValue, DbType.String, objectValue.ToString());
                                dict[paramValue] = objectValue.ToString();
                                where = expressionFactory.MakeBinary(ExpressionType.NotEqual, columnExpr, expParm, expressionFactory.FindMapping(typeof(string)));
                                break;
                            // The TryParse result is discarded, so an unparsable default compares
                            // as zero. For example, "12.5" gives 12.5m, while "abc" gives 0m.
                            case 2:
                            case 3:
                                _ = decimal.TryParse(objectValue.ToString(), out decimal convertValue);
                                dict[paramValue] = convertValue;
                                commandBuilder.AddRawParameter(paramValue, DbType.Decimal, convertValue);
                                where = expressionFactory.MakeBinary(ExpressionType.NotEqual, columnExpr, expParm, expressionFactory.FindMapping(typeof(decimal)));
                                break;
                            // In the same way, a default that does not parse as a date compares as
                            // DateTime.MinValue.
                            case 4:
                                _ = DateTime.TryParse(objectValue.ToString(), out DateTime datetimeVal);
                                dict[paramValue] = datetimeVal;
                                commandBuilder.AddRawParameter(paramValue, DbType.DateTime, datetimeVal);
                                where = expressionFactory.MakeBinary(ExpressionType.NotEqual, columnExpr, expParm, expressionFactory.FindMapping(typeof(DateTime)));
                                break;
                            default:
                                break;
                        }
                        selectExp.ApplyPredicate(where);
                        // The command text comes from the generator over the select expression.
                        // dict becomes the parameter values object through CreateParameterObject.
                        var selectCtx = new SelectContext(selectExp, dict, paramGenerator);
                        commandBuilder.Append(generator.GetCommand(selectCtx.SelectExpression).CommandText);
                        var cmd = commandBuilder.Build();
                        var parameterObject = DbContextProvider.CreateParameterObject(dict);
                        await cmd.ExecuteNonQueryAsync(parameterObject);
                    }
                    catch (Exception ex)
                    {
                        // Returning here leaves the schema untouched, because no schema command
                        // has run yet in this method.
                        return ex;
                    }
                }
                //3.执行修改表结构
                //1.1.1 先删除
                if (dropOperation.Any())
                {
                    // Each drop command runs on its own, and a failure is only logged. One failing
                    // drop therefore stops neither the remaining drops nor the later phases.
                    var dropCommand = sqlGenerator.Generate(dropOperation);
                    foreach (var command in dropCommand)
                    {
                        try
                        {
                            await command.ExecuteNonQueryAsync(connection);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, command.CommandText);
                        }
                    }
                }
                //1.1.2 新加字段
                if (columnOperation.Any())
                {
                    // The plain operations run as one batch through the migration executor. No
                    // catch surrounds it, so an error here propagates out of the method.
                    System.Collections.Generic.IReadOnlyList<MigrationCommand> commands = sqlGenerator.Generate(columnOperation);
                    await executor.ExecuteNonQueryAsync(commands, connection);
                }
                //1.1.3 其他改动
                if (checkdOperation.Any())
                {
                    // Each checked operation generates and runs its inner Operation separately. On
                    // failure, the first command's text is logged, the wrapper's failed event is
                    // raised, and the loop continues.
                    foreach (var checkdOp in checkdOperation)
                    {
                        var commands = sqlGenerator.Generate(new MigrationOperation[] { checkdOp.Operation });
                        try
                        {
                            await executor.ExecuteNonQueryAsync(commands, connection);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, commands.FirstOrDefault()?.CommandText);
                            checkdOp.RaiseFailedEvent();
                        }
                    }
                }
                //1.2.1先修改字段为nullable 并且为null 
                if (alterOperation.Any())
                {
                    // Each type change runs in three steps. Values equal to the old default are
                    // set to NULL, the column is altered, and then NULL values receive the new
                    // default.
                    var helper = dbContext.GetService<ISqlGenerationHelper>();
                    // The dictionary is shared across iterations and cleared before each command,
                    // so it holds only the one parameter of the command being built.
                    Dictionary<string, object> paramValues = new Dictionary<string, object>();
                    foreach (var operation in alterOperation)
                    {
                        var conn = dbContext.GetService<IRelationalConnection>();
                        var logger = dbContext.GetService<IDiagnosticsLogger<DbLoggerCategory.Database.Command>>();
                        //   字段更改：需要先移除原来字段中的数据
                        var field = oldSheetEntities.FirstOrDefault(e => e.TableName == operation.Table).Children.FirstOrDefault(e => e.Column == operation.Name);
                        (DbType oldDbType, object oldDefaultValue) = GetDefaultValueOfField(field);
                        (DbType newDbType, object newDefaultValue) = GetDefaultValueOfField(operation);
                        var altered = false;
                        try
                        {
                            //1.2.1.1先把该字段在tag表的值更新为null
                            var cmdBuilder = builderFactory.Create();
                            var paramValue = paramGenerator.GenerateNext();
                            cmdBuilder.AddParameter(new RawExpressionParameter(paramValue, oldDbType, oldDefaultValue));
                            paramValues.Clear();
                            paramValues.Add(paramValue, oldDefaultValue);

                            cmdBuilder.Append("UPDATE ")
                                    .Append(helper.DelimitIdentifier(operation.Table))
                                    .Append(" SET ")
                                    .Append(helper.DelimitIdentifier(operation.Name) + " = NULL")
                                    .Append(" WHERE ")
                                    .Append(helper.DelimitIdentifier(operation.Name) + " = " + helper.GenerateParameterName(paramValue));

                            // Parameter values reach the command through a parameter object built
                            // from the context's connection and command logger.
                            var parameterObject = new RelationalCommandParameterObject(conn, paramValues, null, dbContext, logger);
                            await cmdBuilder.Build().ExecuteNonQueryAsync(parameterObject);
                            //1.2.1.2执行修改字段类型
                            var up = sqlGenerator.Generate(new AlterColumnOperation[] { operation });
                            await executor.ExecuteNonQueryAsync(up, connection);
                            // altered becomes true only after both statements succeed, so the
                            // finally block refills values only for a completed alter.
                            altered = true;
                        }
                        catch (Exception ex)
                        {
                            // Returning here stops the remaining type changes. The drops, the
                            // column batch and the checked operations have already been applied.
                            // The finally block still runs, but altered is false.
                            return ex;
                        }
                        finally
                        {
                            // Every row that is NULL in the altered column receives the new
                            // default. This includes rows that were already NULL before the first
                            // UPDATE.
                            if (altered)
                            {
                                var cmdBuilder = builderFactory.Create();
                                var paramValue = paramGenerator.GenerateNext();
                                cmdBuilder.AddParameter(new RawExpressionParameter(paramValue, newDbType, newDefaultValue));
                                paramValues.Clear();
                                paramValues.Add(paramValue, newDefaultValue);

                                cmdBuilder.Append("UPDATE ")
                                            .Append(helper.DelimitIdentifier(operation.Table))
                                            .Append(" SET ")
                                            .Append(helper.DelimitIdentifier(operation.Name) + " = " + helper.GenerateParameterName(paramValue))
                                            .Append(" WHERE ")
                                            .Append(helper.DelimitIdentifier(operation.Name) + " IS NULL");

                                var parameterObject = new RelationalCommandParameterObject(conn, paramValues, null, dbContext, logger);
                                await cmdBuilder.Build().ExecuteNonQueryAsync(parameterObject);
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only sheets with RowState Modified that have an original with the same Id are compared.
        /// Sheets without an original produce no entries.
        /// </summary>
        public async Task UpdateTableFieldName(IList<DataSheetEntity> originEntities, IList<DataSheetEntity> dataSheets)
        {
            var tableChangeList = new List<NameChangeInfo>();
            var fieldChangeList = new List<NameChangeInfo>();
            foreach (var sheet in dataSheets)
            {
                if (sheet.RowState == RowState.Modified)
                {
                    var originalSheet = originEntities.FirstOrDefault(e => e.Id == sheet.Id);
                    if (originalSheet != null)
                    {
                        //if name changed 
                        if (originalSheet.Name != sheet.Name)
                        {
                            // Table rename entries carry field id 0 and an empty sheet name, with
                            // the new name placed before the original name.
                            tableChangeList.Add(new NameChangeInfo(sheet.Owner, sheet.Id, 0, sheet.Name, originalSheet.Name, string.Empty, sheet.Type));
                        }
                        // A field counts as renamed only when it is Modified, has an original with
                        // the same Id in the original sheet, and its Name differs. Fields without
                        // an original are skipped. Each entry carries the current sheet name.
                        fieldChangeList.AddRange(
                            from sheetfield in sheet.Children.Select(field => new { field, originalfields = originalSheet.Children.FirstOrDefault(e => e.Id == field.Id) })
                            where sheetfield.originalfields != null && sheetfield.field.RowState == RowState.Modified && sheetfield.originalfields.Name != sheetfield.field.Name
                            select new NameChangeInfo(sheet.Owner, sheet.Id, sheetfield.field.Id, sheetfield.field.Name, sheetfield.originalfields.Name, sheet.Name, sheet.Type)
                        );
                    }
                }
            }

            // Both kinds of change go to a single reference lookup, so one dictionary serves both
            // replacement steps. Table renames are applied before field renames.
            var changeList = new List<NameChangeInfo>(tableChangeList);
            changeList.AddRange(fieldChangeList);

            var changeDictionary = await GetChangeRefernceInfo(changeList);
            //If DataSheet Name Changed
            if (tableChangeList.Any())
            {
                await ReplaceDataSheetNameReference(tableChangeList, changeDictionary);
            }
            //If DataField Name Changed
            if (fieldChangeList.Any())
            {
                await ReplaceDataFieldNameReference(fieldChangeList, changeDictionary);
            }
        }

        /// <summary>
        /// Loads one template without tracking, copies the projected values into a new
        /// TemplateEntity, and returns whatever func maps it to. The id must exist: with no match,
        /// result is null and reading result.Id throws.
        /// </summary>
        public async Task<TemplateAttributeResource> GetTemplateAttribute(int id, Func<TemplateEntity, TemplateAttributeResource> func)
        {
            // The projection includes the Children navigation, so the template's sheets are
            // returned together with its scalar attributes.
            var result = await CurrentContext.Set<TemplateEntity>().AsNoTracking()
                .Where(t => t.Id == id)
                .Select(t => new
                {
                    t.Id,
                    t.Name,
                    t.Type,
                    t.State,
                    t.MobileState,
                    t.Compressable,
                    t.Owner,
                    t.Seq,
                    t.LastModDate,
                    t.CreateDate,
                    t.Children
                })
                .AsNoTracking()
                .FirstOrDefaultAsync().ConfigureAwait(false);

            return func(new TemplateEntity()
            {
                Id = result.Id,
                Name = result.Name,
                Type = result.Type,
                State = result.State,
                MobileState = result.MobileState,
                Compressable = result.Compressable,
                Seq = result.Seq,
                Owner = result.Owner,
                Children = result.Children,
                LastModDate = result.LastModDate,
                CreateDate = result.CreateDate
            });
        }
        /// <summary>
        /// Projects straight into TemplateEntity, adding MobileIconId and leaving out Children.
        /// Returns null when no template has the id.
        /// </summary>
        public async Task<TemplateEntity> GetTemplateMobileAttribute(int id)
        {
            var result = await CurrentContext.Set<TemplateEntity>().AsNoTracking()
                .Where(t => t.Id == id)
                .Select(t => new TemplateEntity
                {
                    Id = t.Id,
                    Owner = t.Owner, 
                    Seq = t.Seq,
                    Name = t.Name,
                    Type = t.Type,
                    State = t.State,
                    MobileState = t.MobileState,
                    MobileIconId = t.MobileIconId,
                    Compressable = t.Compressable,
                    LastModDate = t.LastModDate,
                    CreateDate = t.CreateDate
                })
                .FirstOrDefaultAsync();

            return result;
        }
        /// <summary>
        /// Marks only MobileState, MobileIconId and Compressable of the template as modified. It
        /// also marks four display and formula properties on each field whose RowState is Modified.
        /// Nothing is written until the context saves. Null or empty sheet and field lists are
        /// skipped.
        /// </summary>
        public Task UpdateTemplateMobileAttribute(TemplateEntity entity)
        {
            var entry = CurrentContext.Entry(entity);
            entry.Property(e => e.MobileState).IsModified = true;
            entry.Property(e => e.MobileIconId).IsModified = true;
            entry.Property(e => e.Compressable).IsModified = true;

            if (entity.Children != null && entity.Children.Count > 0)
            {
                foreach (var sheet in entity.Children)
                {
                    if (sheet.Children != null && sheet.Children.Count > 0)
                    {
                        foreach (var field in sheet.Children.Where(e => e.RowState == RowState.Modified))
                        {
                            var fieldEntry = CurrentContext.Entry(field);
                            fieldEntry.Property(e => e.PhonePageHide).IsModified = true;
                            fieldEntry.Property(e => e.PhonePreviewHide).IsModified = true;
                            fieldEntry.Property(e => e.ExcelFormula).IsModified = true;
                            fieldEntry.Property(e => e.RawExcelFormula).IsModified = true;
                        }
                    }
                }
            }
            // All work here is synchronous, so a completed task is returned to fit the Task
            // signature.
            return Task.CompletedTask;
        }
    }
}
