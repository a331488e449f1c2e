/*
 * Builds deferred database tasks for one work scope. Each public Build method returns an async
 * delegate that reads the template, record, activity and timing from the scope's work context when
 * it runs, not when it is built. The write-formula and information tasks load the template's
 * active rules whose timing bit mask matches, ordered by Seq, and pass each rule to a repository.
 * When that fails, they store an error log on the context, set a tag column on the record's
 * master-table row through UpdateRecordTag, and rethrow. The stored-procedure task builds named
 * parameters for each procedure, either from a supplied DataSet or from a generated query over the
 * master row, and calls it through Dapper. The remaining tasks update serial-number state, reset
 * the tag, or run a lock command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Z.EntityFramework.Plus;

namespace Renvevio.Services
{
    /// <summary>
    /// Holds no per-request state beyond the injected logger and translator. Every value a task
    /// needs comes from the IWorkScope passed to each Build method.
    /// </summary>
    public class DatabaseService : IDatabaseService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Used only by BuildStoreProcedureParam, to find sheet and field references inside
        /// parameter expression text.
        /// </summary>
        private readonly ISqlCommandTranslator _translator;

        public DatabaseService(ILogger<DatabaseService> logger, ISqlCommandTranslator translator)
        {
            _logger = logger;
            _translator = translator;
        }

        /// <summary>
        /// The delegate acts only on state 2 or state 0; any other value does nothing. Both updates
        /// run as one batch UPDATE through Z.EntityFramework.Plus, so no rows are loaded or
        /// tracked.
        /// </summary>
        public Func<Task> BuildSerialNumberUpdateTask(IWorkScope workScope, int state)
        {
            return async() =>
            {
                var taskContext = workScope.WorkContextProvider;
                // The check runs inside the delegate, so ids filled in on the context after the
                // task is built are still seen.
                if (taskContext.RecordId > 0 && taskContext.TemplateId > 0)
                {
                    var uid = workScope.UserContextAccessor.UserContext.Id;
                    var specset = workScope.DbContextService.Set<DataSpecSerialSetEntity>().AsNoTracking();

                    switch (state)
                    {
                        case 2:
                            // Re-keys the current user's pending rows. Rows stored under FakeId
                            // with State 1 get the real RecordId, State 2 and a new UTC timestamp.
                            // For example, a row with FakeId and State 1 becomes RecordId with
                            // State 2, while rows of other users or other states are left alone.
                            await specset.Where(e => e.UserId == uid && e.RecordId == taskContext.FakeId && e.TemplateId == taskContext.TemplateId && e.State == 1)
                                .UpdateAsync(x => new DataSpecSerialSetEntity
                                {
                                    RecordId = taskContext.RecordId,
                                    State = state,
                                    UpateDate = DateTime.UtcNow
                                });
                            break;
                        case 0:
                            // Resets every row of this template and record to State 0, whatever
                            // the user or the previous state.
                            await specset.Where(e => e.TemplateId == taskContext.TemplateId && e.RecordId == taskContext.RecordId)
                                .UpdateAsync(x => new DataSpecSerialSetEntity
                                {
                                    State = state,
                                    UpateDate = DateTime.UtcNow
                                });
                            break;
                    }
                }
            };
        }

        /// <summary>
        /// Runs the write formulas that apply at the current timing. Formulas run in Seq order and
        /// stop at the first failure, which is logged, recorded on the context, marked with tag 1
        /// and rethrown.
        /// </summary>
        public Func<Task> BuildUpdateTask(IWorkScope workScope)
        {
            return async () =>
            {
                var taskContext = workScope.WorkContextProvider;
                var timing = taskContext.Timing;

                // A timing of 0 has no bits set, so the mask test below could never match. The
                // task logs and returns early instead.
                if (taskContext.Timing == 0)
                {
                    _logger?.LogInformation($"Async-update-task skipped due to not support execution timing of {(ApplyTiming)taskContext.Timing}");
                    return;
                }

                Expression<Func<WriteFormulaEntity, bool>> predicate;

                // Picks one of three filters. With an activity and an explicit Formulas list, only
                // those ids are used. With an activity and no list, the formulas whose activity
                // list contains the activity are used. With no activity, only non-workflow
                // formulas are used.
                if (taskContext.ActivityId > 0)
                {
                    if (taskContext.Formulas != null)
                    {
                        var list = taskContext.Formulas;
                        // An explicit but empty list means no formula is meant to run, so the task
                        // returns without querying or logging.
                        if (!list.Any())
                        {
                            return;
                        }
                        predicate = e => e.State && (e.ApplyTime & timing) != 0 && list.Contains(e.Id);
                    }
                    else
                    {
                        // Wrapping both the id and the stored list in commas makes the substring
                        // test match whole ids only. ActivityId 3 gives ",3,", which matches
                        // ",12,3," for the list "12,3" but does not match ",13," for the list
                        // "13".
                        var aid = $",{taskContext.ActivityId},";
                        predicate = e => e.State && (e.ApplyTime & timing) != 0 && e.ApplyWorkFlow && (","+e.ActivityIdList+",").Contains(aid);
                    }
                }
                else
                {
                    predicate = e => e.State && (e.ApplyTime & timing) != 0 && !e.ApplyWorkFlow;
                }

                // Projects only the columns the repository needs. The identity projection passed
                // as the column selector below loads each formula's field rows with all their
                // columns.
                Expression<Func<WriteFormulaEntity, WriteFormulaEntity>> selector = e => new WriteFormulaEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    Name = e.Name,
                    TargetId = e.TargetId,
                    WriteType = e.WriteType,
                    ApplyTime = e.ApplyTime,
                    AstQuery = e.AstQuery
                };

                var formulas = await QueryWriteFormulasAsync(workScope, predicate, selector, e => e);

                if (!formulas.Any())
                {
                    _logger?.LogInformation("Async-update-task finished due to empty formula execution set!");
                    return;
                }

                // count is raised before a formula runs. After a failure, Take(count) therefore
                // ends with the failing formula, and names.LastOrDefault() names it.
                var count = 0;
                var watch = new Stopwatch();
                var user = workScope.UserContextAccessor.UserContext;
                watch.Start();
                try
                {
                    var repository = (IWriteFormulaRepository)workScope.ServiceProvider.GetService(typeof(IWriteFormulaRepository));
                    foreach (var formula in formulas)
                    {
                        ++count;

                        var writeType = (WriteType)formula.WriteType;

                        // Formulas with the Proc write type are logged and skipped but still
                        // counted. Formulas without an AstQuery pass without any action.
                        if (writeType == WriteType.Proc)
                        {
                            _logger?.LogInformation($"Async-update-task formula[{ formula.Id}]-{ formula.Name} has unsupported write type {writeType}, execution skiped!");
                        }
                        else
                        {
                            if (formula.AstQuery!=null)
                            {
                                // The repository reports failure by returning an error string
                                // rather than throwing. Turning it into an exception sends it to
                                // the same catch, which stops the remaining formulas.
                                var error = await repository.ExecuteFormulaEntityAstAsync(formula, workScope);
                                _logger.LogInformation($"Async-update-task formula[{formula.Id}]-{formula.Name} Execute with ast ended, error={error}");
                                if (error!=null)
                                {
                                    throw new Exception(error);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    watch.Stop();
                    var names = formulas.Take(count).Select(e => e.Name).ToList();
                    _logger?.LogError(ex, $"Async-update-task stop at {count}th due to exception, subChain {string.Join(',', names)}, time cost {watch.ElapsedMilliseconds}ms");
                    // The error record is only stored on the shared work context here, not saved.
                    // TaskName is a fixed prefix followed by the failing formula's name.
                    taskContext.Error = new ErrorLogEntity()
                    {
                        LogTime = DateTime.UtcNow,
                        TaskName = "回写公式 " + names.LastOrDefault(),
                        UserName = user.Name,
                        Timing = taskContext.Timing,
                        ActivityId = taskContext.ActivityId,
                        TemplateId = taskContext.TemplateId,
                        RecordId = taskContext.RecordId,
                        CostTime = (int)watch.ElapsedMilliseconds,
                        Exception = ex.Message
                    };
                    // Tag value 1 marks a write-formula failure on the record's master row before
                    // the original exception is rethrown with its stack intact.
                    await UpdateRecordTag(workScope, 1);
                    throw;
                }
                watch.Stop();
                // On success count equals formulas.Count, so the chain lists every formula that
                // was visited.
                var items = formulas.Take(count).Select(e => e.Name);
                _logger?.LogInformation($"Async-update-task finished, total num {formulas.Count}, chain {string.Join(',', items)},, time cost {watch.ElapsedMilliseconds}ms");
            };
        }
        /// <summary>
        /// Sets the tag column of the current record's row in the template's master table to value.
        /// The master table name comes from the context's DataSheets and falls back to a database
        /// lookup.
        /// </summary>
        private async Task UpdateRecordTag(IWorkScope workScope, int value)
        {
            var taskContext = workScope.WorkContextProvider;
            var recordid = taskContext.RecordId;
            var templateid = taskContext.TemplateId;

            var name = taskContext.DataSheets?.FirstOrDefault(e => e.Owner == templateid && e.Type == (int)DataSheetType.Master)?.TableName;
            if (string.IsNullOrEmpty(name))
            {
                name = await workScope.DbContextService.Set<DataSheetEntity>().AsNoTracking()
                    .Where(e => e.Owner == templateid && e.Type == (int)DataSheetType.Master).Select(e => e.TableName).FirstOrDefaultAsync();
            }
            // With no master sheet the method logs and returns without throwing. A calling catch
            // block then still rethrows its original exception.
            if (string.IsNullOrEmpty(name))
            {
                _logger?.LogError($"Can not found master sheet info of template {templateid}, tag update task skiped!");
                return;
            }

            // Builds raw SQL using the provider's identifier quoting and parameter-name syntax.
            // Table and column names are therefore delimited for the connected database rather
            // than hard-coded.
            var builderFactory = workScope.DbContextService.GetService<IRelationalCommandBuilderFactory>();
            var nameGeneratorFactory = workScope.ServiceProvider.GetService<INameGeneratorFactory>();
            var sqlGenerationHelper = workScope.DbContextService.GetService<ISqlGenerationHelper>();

            var objectNameGenerator = nameGeneratorFactory.CreateObjectNameGenerator();
            var parameterNameGenerator = nameGeneratorFactory.CreateParameterNameGenerator();

            // param_0 carries the record id and param_1 the tag value. param_1 appears twice in
            // the statement but is declared once.
            var param_0 = parameterNameGenerator.GenerateNext();
            var param_1 = parameterNameGenerator.GenerateNext();
            var builder = builderFactory.Create();
            // The statement reads UPDATE table SET tag = p1 WHERE id = p0 AND tag <> p1. The
            // inequality makes the update affect no row when the tag already holds the value.
            builder.Append("UPDATE ")
                   .Append(sqlGenerationHelper.DelimitIdentifier(name))
                   .Append(" SET ")
                   .Append(sqlGenerationHelper.DelimitIdentifier(objectNameGenerator.GenerateNormalizedColumnName(DefinedColumn.Tag)))
                   .Append(" = ")
                   .Append(sqlGenerationHelper.GenerateParameterName(param_1))
                   .Append(" WHERE ")
                   .Append(sqlGenerationHelper.DelimitIdentifier(objectNameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id)))
                   .Append(" = ")
                   .Append(sqlGenerationHelper.GenerateParameterName(param_0))
                   .Append(" AND ")
                   .Append(sqlGenerationHelper.DelimitIdentifier(objectNameGenerator.GenerateNormalizedColumnName(DefinedColumn.Tag)))
                   .Append(" <> ")
                   .Append(sqlGenerationHelper.GenerateParameterName(param_1));

            // Raw parameters are declared with their names and types here. The dictionary below
            // supplies their values under the same names when the command executes.
            builder.AddRawParameter(param_0, DbType.Int32, recordid);
            builder.AddRawParameter(param_1, DbType.Int32, value);

            var dict = new Dictionary<string, object>() 
            { 
                [param_0] = recordid, 
                [param_1]  = value
            };

            var relationalCommand = builder.Build();
            var relationalConnection = workScope.DbContextService.GetService<IRelationalConnection>();
            // Only the connection and the parameter values are passed. No DbContext or logger is
            // attached to this execution.
            var parameterObject = new RelationalCommandParameterObject(relationalConnection, dict, null, null, null);

            await relationalCommand.ExecuteNonQueryAsync(parameterObject);
        }

        /// <summary>
        /// Runs every active information rule of the template that matches the timing, in Seq
        /// order. Unlike the write-formula task, there is no activity or workflow filter.
        /// </summary>
        public Func<Task> BuildInformationTask(IWorkScope workScope)
        {
            return async () =>
            {
                var taskContext = workScope.WorkContextProvider;
                var timing = taskContext.Timing;
                if (taskContext.Timing == 0)
                {
                    _logger?.LogInformation($"Async-insert-task skipped due to not support execution timing of {(ApplyTiming)taskContext.Timing}");
                    return;
                }
                // The field projection brings back both Expression and AstExpression, so either
                // repository path below has what it needs.
                var informations = await QueryInformationAsync(workScope, 
                    (e) => e.State && (e.ApplyTime & timing) != 0,
                    e => new InformationEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Name = e.Name,
                        TargetId = e.TargetId,
                        ApplyTime = e.ApplyTime,
                        Receiver = e.Receiver,
                        Content = e.Content,
                        ReceiverType = e.ReceiverType,
                        OrgType = e.OrgType,
                        Filter = e.Filter,
                        TargetMode = e.TargetMode,
                        AstQuery = e.AstQuery
                    },
                    e => new InformationFieldEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        FieldId = e.FieldId,
                        FieldName = e.FieldName,
                        Unique = e.Unique,
                        Expression = e.Expression,
                        AstExpression = e.AstExpression
                    });

                if (!informations.Any())
                {
                    _logger?.LogInformation("Async-insert-task finished due to empty formula execution set!");
                    return;
                }

                var count = 0;
                var watch = new Stopwatch();
                watch.Start();
                try
                {
                    var repository = (IInformationRepository)workScope.ServiceProvider.GetService(typeof(IInformationRepository));
                    foreach(var information in informations)
                    {
                        ++count;
                        // Each rule's failure is logged and the loop moves on, so one bad rule
                        // does not stop the rest and does not reach the outer catch.
                        try
                        {
                            // Rules with a parsed AstQuery go through the AST path; all others go
                            // through the expression-based method.
                            if (information.AstQuery != null)
                            {
                                await repository.ExecuteInformationEntityAstAsync(information, workScope);
                            }
                            else
                            {
                                await repository.ExecuteInformationEntityAsync(information, workScope);
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, $"Exception occurs during message formula process");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached only by exceptions outside the per-rule try. It records the error
                    // the same way as the write-formula task but sets tag 2 before rethrowing.
                    watch.Stop();
                    var names = informations.Take(count).Select(e => e.Name).ToList();
                    _logger?.LogError(ex, $"Async-insert-task stop at {count}th due to exception, subChain {string.Join(',', names)}, time cost {watch.ElapsedMilliseconds}ms");
                    var user = workScope.UserContextAccessor.UserContext;
                    taskContext.Error = new ErrorLogEntity()
                    {
                        LogTime = DateTime.UtcNow,
                        TaskName = "消息公式" + names.LastOrDefault(),
                        UserName = user.Name,
                        Timing = taskContext.Timing,
                        ActivityId = taskContext.ActivityId,
                        TemplateId = taskContext.TemplateId,
                        RecordId = taskContext.RecordId,
                        CostTime = (int)watch.ElapsedMilliseconds,
                        Exception = ex.Message
                    };
                    await UpdateRecordTag(workScope, 2);
                    throw;
                }
                watch.Stop();
                var items = informations.Take(count).Select(e => e.Name);
                _logger?.LogInformation($"Async-insert-task finished, total num {informations.Count},chain {string.Join(',', items)}, time cost {watch.ElapsedMilliseconds}ms");
            };
        }

        /// <summary>
        /// Resets the record's tag to 0. Because of the tag inequality, nothing is written when the
        /// tag is already 0.
        /// </summary>
        public Func<Task> BuildUpdateReportNormalTask(IWorkScope workScope)
        {
            return async () =>
            {
                await UpdateRecordTag(workScope, 0);
            };
        }

        /// <summary>
        /// Loads the template's command of type 1, its lock command, and runs its AST against the
        /// current record. Nothing happens when there is no such command or it has no AstCommand.
        /// </summary>
        public Func<Task> BuildLockTask(IWorkScope workScope)
        {
            return async () =>
            {
                var dbContext = workScope.DbContextService;
                var taskContext = workScope.WorkContextProvider;
                var templateId = taskContext.TemplateId;
                var lockType = 1;
                var entity = await dbContext.Set<CommandEntity>()
                    .Where(e => e.Type == lockType && e.Owner == templateId)
                    .FirstOrDefaultAsync();
                if (entity != null && entity.AstCommand != null)
                {
                    var repository = workScope.ServiceProvider.GetService<ICommandRepository>();
                    // The command part of the entity is decompressed first, so the AST is usable
                    // before ExecuteCommandEntityAstAsync runs it.
                    await repository.DecompressEntityAsync(entity, (int)ExpressionPart.Command);
                    await repository.ExecuteCommandEntityAstAsync(entity, taskContext.RecordId);
                }
            };
        }

        /// <summary>
        /// Loads the template's stored procedures that pass predicate, ordered by Seq and projected
        /// by selector. When columnSelector is given, it then attaches each procedure's parameters
        /// whose RawExpression is not blank.
        /// </summary>
        private static async Task<IList<StoredProcedureEntity>> QueryStoredProceduresAsync(IWorkScope workScope, 
            Expression<Func<StoredProcedureEntity, bool>> predicate, 
            Expression<Func<StoredProcedureEntity, StoredProcedureEntity>> selector,
            Expression<Func<StoredProcedureParamEntity, StoredProcedureParamEntity>> columnSelector)
        {
            // columnSelector is not checked because null is allowed and only skips loading the
            // parameters.
            if (workScope == null)
                throw new ArgumentNullException("workScope");
            if (predicate == null)
                throw new ArgumentNullException("predicate");
            if (selector == null)
                throw new ArgumentNullException("selector");
            

            var dbContext = workScope.DbContextService;
            var dataset = dbContext.Set<StoredProcedureEntity>().AsNoTracking();
            var templateId = workScope.WorkContextProvider.TemplateId;
            var list = await dataset
                .Where(e => e.Owner == templateId)
                .Where(predicate)
                .OrderBy(e => e.Seq)
                .Select(selector)
                .ToListAsync();
            // The second query runs only when there are parents, so its id list is never empty.
            // Two queries run in total however many parents there are.
            if (list.Any() && columnSelector != null)
            {
                var owners = list.Select(e => e.Id).ToList();
                var parameters = await dbContext.Set<StoredProcedureParamEntity>().AsNoTracking()
                    .Where(e => owners.Contains(e.Owner) && !string.IsNullOrWhiteSpace(e.RawExpression))
                    .Select(columnSelector).ToListAsync();
                foreach (var entity in list)
                {
                    // Parameters are grouped in memory by Owner. A procedure with no matching rows
                    // gets an empty list rather than null.
                    entity.StoredProcedureParams = parameters.Where(e => e.Owner == entity.Id).ToList();
                }
            }
            return list;
        }

        /// <summary>
        /// Same two-query shape as QueryStoredProceduresAsync, for write formulas and their field
        /// rows. The caller's predicate is added on top of the template filter.
        /// </summary>
        private static async Task<IList<WriteFormulaEntity>> QueryWriteFormulasAsync(IWorkScope workScope, 
            Expression<Func<WriteFormulaEntity, bool>> predicate,
            Expression<Func<WriteFormulaEntity, WriteFormulaEntity>> selector,
            Expression<Func<WriteFormulaFieldEntity, WriteFormulaFieldEntity>> columnSelector)
        {
            if (workScope == null)
                throw new ArgumentNullException("workScope");
            if (predicate == null)
                throw new ArgumentNullException("predicate");
            if (selector == null)
                throw new ArgumentNullException("selector");


            var dbContext = workScope.DbContextService;
            var dataset = dbContext.Set<WriteFormulaEntity>().AsNoTracking();
            var templateId = workScope.WorkContextProvider.TemplateId;
            var list = await dataset
                .Where(e => e.Owner == templateId)
                .Where(predicate)
                .OrderBy(e => e.Seq)
                .Select(selector)
                .ToListAsync();

            if (list.Any() && columnSelector!=null)
            {
                var owners = list.Select(e => e.Id).ToList();
                var columns = await dbContext.Set<WriteFormulaFieldEntity>().AsNoTracking()
                    .Where(e => owners.Contains(e.Owner) && !string.IsNullOrWhiteSpace(e.RawExpression))
                    .Select(columnSelector).ToListAsync();

                foreach (var entity in list)
                {
                    entity.Columns = columns.Where(e => e.Owner == entity.Id).ToList();
                }
            }

            return list;
        }

        /// <summary>
        /// Same two-query shape, for information rules and their field rows, attached through
        /// Columns.
        /// </summary>
        private static async Task<IList<InformationEntity>> QueryInformationAsync(IWorkScope workScope, 
            Expression<Func<InformationEntity, bool>> predicate,
            Expression<Func<InformationEntity, InformationEntity>> selector,
            Expression<Func<InformationFieldEntity, InformationFieldEntity>> columnSelector)
        {
            if (workScope == null)
                throw new ArgumentNullException("workScope");
            if (predicate == null)
                throw new ArgumentNullException("predicate");
            if (selector == null)
                throw new ArgumentNullException("selector");


            var dbContext = workScope.DbContextService;
            var dataset = dbContext.Set<InformationEntity>().AsNoTracking();
            var templateId = workScope.WorkContextProvider.TemplateId;
            var list = await dataset
                .Where(e => e.Owner == templateId)
                .Where(predicate)
                .OrderBy(e => e.Seq)
                .Select(selector)
                .ToListAsync();

            if (list.Any() && columnSelector != null)
            {
                var owners = list.Select(e => e.Id).ToList();
                var columns = await dbContext.Set<InformationFieldEntity>().AsNoTracking()
                    .Where(e => owners.Contains(e.Owner) && !string.IsNullOrWhiteSpace(e.RawExpression))
                    .Select(columnSelector).ToListAsync();

                foreach (var entity in list)
                {
                    entity.Columns = columns.Where(e => e.Owner == entity.Id).ToList();
                }
            }

            return list;
        }

        /// <summary>
        /// Calls the matching stored procedures one after another on one connection. There is no
        /// timing-0 guard here, but a timing of 0 makes the mask test fail for every row, so the
        /// empty-set return is taken instead.
        /// </summary>
        public Func<Task> BuildStoreProcedureTask(IWorkScope workScope, DataSet dataSet)
        {
            return async () =>
            {
                var taskContext = workScope.WorkContextProvider;
                var timing = taskContext.Timing;

                Expression<Func<StoredProcedureEntity, bool>> predicate;

                if (taskContext.ActivityId > 0)
                {
                    var aid = $",{taskContext.ActivityId},";
                    // Uses the same comma wrapping as the write-formula filter, applied to the
                    // Activities column.
                    predicate = e => e.State && (e.Timing & timing) != 0 && e.ApplyWorkFlow && ("," + e.Activities + ",").Contains(aid);
                }
                else
                {
                    predicate = e => e.State && (e.Timing & timing) != 0 && !e.ApplyWorkFlow;
                }

                var list = await QueryStoredProceduresAsync(workScope, 
                    predicate,
                    e => new StoredProcedureEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Name = e.Name,
                        Timing = e.Timing,
                        Async = e.Async,
                        Seq = e.Seq
                    },
                    e => new StoredProcedureParamEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Name = e.Name,
                        Length = e.Length,
                        Type = e.Type,
                        Seq = e.Seq,
                        Expression = e.Expression
                    });

                if (!list.Any())
                {
                    _logger?.LogInformation("Async-store-procedure-task finished due to empty stored procedure execution set!");
                    return;
                }

                var dbconnection = workScope.DbContextService.GetService<IRelationalConnection>();
                var watch = new Stopwatch();
                watch.Start();
                try
                {
                    // The connection is opened once so every procedure shares it. The finally
                    // block closes it even after a failure.
                    await dbconnection.OpenAsync(default);

                    foreach (var procedure in list.OrderBy(e => e.Seq))
                    {
                        var param = BuildStoreProcedureParam(workScope, procedure, dataSet);
                        // procedure.Name is used as the command text, and each member of the
                        // ExpandoObject becomes a named parameter. No transaction is passed, so
                        // each call commits on its own terms.
                        await dbconnection.DbConnection.ExecuteAsync(procedure.Name, param, null, null, CommandType.StoredProcedure);
                        _logger?.LogInformation($"Async-store-procedure-task finished,sql command {procedure.Name},param {string.Join(",", param.ToList())}");
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown. Later procedures are skipped, the
                    // task completes normally, and no error log or tag is set.
                    _logger?.LogError(ex, $"Async-store-procedure-task stop due to exception, time cost {watch.ElapsedMilliseconds}ms");
                }
                finally
                {
                    await dbconnection.CloseAsync();
                }
                watch.Stop();
            };
        }

        /// <summary>
        /// Returns an ExpandoObject filled through its dictionary view, mapping each parameter name
        /// without '@' to a value. It needs a master sheet in the context's DataSheets. With no
        /// parameters, the object stays empty.
        /// </summary>
        ExpandoObject BuildStoreProcedureParam(IWorkScope workScope, StoredProcedureEntity entity, DataSet dataSet)
        {
            var res = new ExpandoObject();
            IDictionary<string, object> dict = res;
            var parameters = entity.StoredProcedureParams;
            var rowid = workScope.WorkContextProvider.RecordId;
            var sheets = workScope.WorkContextProvider.DataSheets;
            var masterSheet = sheets.Where(e => e.Type == (int)DataSheetType.Master).FirstOrDefault();

            if (parameters.Any())
            {
                if (dataSet != null)
                {
                    // DataSet path. It reads only the first row of the table named after the
                    // master sheet's TableName, and adds nothing when that table is absent.
                    var dataTable = dataSet.Tables[masterSheet.TableName];
                    if (dataTable != null)
                    {
                        foreach (var e in parameters)
                        {
                            // Each expression has a fixed prefix removed. Then every
                            // [sheet].[field] reference the translator reports is replaced by that
                            // field's column value from the row, as text. For example,
                            // [Orders].[Amount] with a row value of 12.5 becomes 12.5. The result
                            // stays an unevaluated string.
                            var sb = new StringBuilder(e.Expression).Replace("本报表.","");
                            void callback(DataSheetEntity table, DataFieldEntity field) => sb.Replace("[" + table.Name + "].[" + field.Name + "]", dataTable.Rows[0][field.Column].ToString());
                            // Replacements happen only for the sheet and field pairs the
                            // translator passes back to the callback for the master sheet.
                            _translator.TranslateTableFieldName(new[] { masterSheet }, callback, null);
                            // Every '@' in the name is removed here, while the query path below
                            // trims only leading '@' characters.
                            dict[e.Name.Replace("@", "")] = sb.ToString();
                        }
                    }
                }
                else
                {
                    // Query path. It selects the master row with id rowid, adds each parameter
                    // expression as a projected column and reads the single result row.
                    var prvd = workScope.DbContextService.GetService<IDbContextProvider>();
                    var expressionBuilder = prvd.GetService<ISqlExpressionBuilder>();
                    var contextAccessor = prvd.GetService<IUserContextAccessor>();
                    var selectCtx = expressionBuilder.SelectRows(masterSheet, Array.Empty<DataFieldEntity>(), rowid, 0);
                    var expressions = parameters.Select(e => e.Expression);
                    var tableAlias = selectCtx.SelectExpression.Tables.First().Alias;
                    // Field names are matched case-insensitively. Two master fields whose names
                    // differ only in case would make ToDictionary throw.
                    var fielddict = masterSheet.Children.ToDictionary(e => e.Name, e => e, StringComparer.OrdinalIgnoreCase);
                    // Sheet references naming the master sheet are redirected to the query's table
                    // alias, and field names to their physical columns. Unknown names pass through
                    // unchanged.
                    var tablealiasConvertor = new Func<string, string>(e => e.Equals(masterSheet.Name, StringComparison.OrdinalIgnoreCase) ? tableAlias : e);
                    var fieldaliasConverter = new Func<string, string>(e => fielddict.TryGetValue(e, out var f) ? f.Column : e);
                    var translateResult = expressionBuilder.BuildExpressions(selectCtx, expressions, tablealiasConvertor, fieldaliasConverter, contextAccessor, prvd, false);
                    foreach (var sqlexpression in translateResult)
                    {
                        selectCtx.SelectExpression.AddToProjection(sqlexpression);
                    }
                    selectCtx.InjectDetachParameters();

                    var querygenerator = prvd.Context.GetService<ISqlGeneratorFactory>().CreateExtQueryGenerator();

                    var relationalCommand = querygenerator.GetCommand(selectCtx.SelectExpression);
                    var parameterObject = prvd.CreateParameterObject(selectCtx.ParameterValues);
                    using (var dataReader = relationalCommand.ExecuteReader(parameterObject))
                    {
                        if (dataReader.Read())
                        {
                            var fieldCount = dataReader.DbDataReader.FieldCount;

                            // Values are matched to parameters by position: column i fills
                            // parameter i, capped at both counts. With parameters @a and @b,
                            // column 0 goes to a and column 1 to b. If no row comes back, nothing
                            // is added.
                            for (int i = 0; i < parameters.Count && i < fieldCount; i++)
                            {
                                var name = parameters[i].Name.TrimStart('@');
                                var val = dataReader.DbDataReader.GetValue(i);
                                dict[name] = val;
                            }
                        }
                    }
                }
            }
            return res;
        }
    }
}
