/*
 * Stores procedure definitions that belong to a template (their Owner) along with their ordered
 * parameters, and runs them against the database. The add, update and delete methods only queue
 * changes on the shared context and never save. Each of them gives new parameters fresh ids and a
 * Seq from 0 upward, and the add and update paths then rebuild InputParam from the parameter
 * expressions. The two InvokeStoredProcedureAsync overloads resolve parameter values in different
 * ways, one from posted form data and one from the saved record. Both then hand off to
 * ExecuteAsync, which chooses between a text CALL and a native stored-procedure command depending
 * on the provider.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    internal class StoredProcedureRepository : RepositoryBase, IStoredProcedureRepository
    {
        /// <summary>
        /// Rewrites sheet and field references in parameter expressions, both when invoking from
        /// form data and when building InputParam.
        /// </summary>
        private readonly ISqlCommandTranslator _translator;
        /// <summary>
        /// Reads the database's own catalog of procedures and their parameters, as opposed to the
        /// configured definitions.
        /// </summary>
        private readonly IInnerService<IInformationSchema> _metaDatabase;

        public StoredProcedureRepository(ILogger<StoredProcedureRepository> logger, IDbContextProvider provider,
            ISqlCommandTranslator translator, IInnerService<IInformationSchema> metaDatabase) : base(logger, provider)
        {
            _translator = translator;
            _metaDatabase = metaDatabase;
        }

        public async Task<StoredProcedureEntity> GetStoredProcedure(int id, bool tracking = false)
        {
            var entity = await EntityQuery<StoredProcedureEntity>(tracking).Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity != null)
            {
                // Parameters come back ordered by Seq, because the record-based invoke maps result
                // columns to parameters by position.
                entity.StoredProcedureParams = await EntityQuery<StoredProcedureParamEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync();
                // ActivityId is a comma-separated id list, and empty pieces are skipped; for
                // example ",3,,7" gives [3, 7].
                entity.Activities = entity.ActivityId?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            }
            return entity;
        }

        public async Task AddStoredProcedure(StoredProcedureEntity entity)
        {
            // One generator block covers the procedure and every parameter, so for example 3
            // parameters reserve 4 ids, and the procedure takes the first one.
            var idGen = CreateGenerator<StoredProcedureEntity>(1 + (entity.StoredProcedureParams?.Count ?? 0));
            entity.Id = await idGen.NextAsync();
            if (entity.StoredProcedureParams != null && entity.StoredProcedureParams.Any())
            {
                var seq = 0;
                entity.StoredProcedureParams.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; e.Seq = seq++; return true; });
                await AddRangeAsync(entity.StoredProcedureParams);
            }
            await BuildInputParamAsync(entity);
            // The procedure is placed after its siblings under the same Owner. With no siblings
            // MaxAsync yields null, which becomes -1 and so gives Seq 0.
            entity.Seq = (await CurrentContext.Set<StoredProcedureEntity>().Where(e => e.Owner == entity.Owner).MaxAsync(e => (int?)e.Seq) ?? -1) + 1;
            await AddAsync(entity);
        }

        public async Task DeleteStoredProcedure(StoredProcedureEntity entity)
        {
            // Stub entities carrying only the id are enough to delete the parameter rows without
            // loading them.
            RemoveRange(CurrentContext.Set<StoredProcedureParamEntity>().Where(e => e.Owner == entity.Id).Select(e => new StoredProcedureParamEntity { Id = e.Id }));
            Remove(entity);
            _logger.LogInformation($"delete 1 entity {typeof(StoredProcedureEntity)},identity = {entity.Id}");
            await Task.CompletedTask;
        }

        /// <summary>
        /// The parameter list is replaced by the given one.
        /// </summary>
        public async Task UpdateStoredProcedure(StoredProcedureEntity entity)
        {
            var parameters = entity.StoredProcedureParams ?? new List<StoredProcedureParamEntity>();
            // ToList materializes the old rows before the new parameters are added, so the removal
            // cannot pick up the replacements. A null parameter list removes every parameter.
            RemoveRange(CurrentContext.Set<StoredProcedureParamEntity>().Where(e => e.Owner == entity.Id).Select(e => new StoredProcedureParamEntity { Id = e.Id }).ToList());
            if (parameters.Any())
            {
                // The ids are drawn from the procedure's generator, the same one
                // AddStoredProcedure uses for parameters.
                var idGen = CreateGenerator<StoredProcedureEntity>(parameters.Count);
                var seq = 0;
                parameters.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; e.Seq = seq++; return true; });
                await AddRangeAsync(parameters);
            }
            await BuildInputParamAsync(entity);
            Update(entity);
        }

        public async Task UpdateStoredProcedureSeq(StoredProcedureEntity entity)
        {
            // Siblings are loaded without the moved entity and renumbered from 0, leaving a gap at
            // the target slot. For example, with siblings at 0, 1, 2 and a target of 1, they
            // become 0, 2, 3 and the entity takes 1.
            var records = await CurrentContext.Set<StoredProcedureEntity>().Where(e => e.Owner == entity.Owner && e.Id != entity.Id).OrderBy(e => e.Seq).Select(e => new StoredProcedureEntity { Id = e.Id, Seq = e.Seq }).ToListAsync();
            var idx = 0;
            entity.Seq = Math.Max(0, entity.Seq);
            foreach (var record in records)
            {
                if (idx == entity.Seq)
                {
                    idx++;
                }
                record.Seq = idx++;
                CurrentContext.Entry(record).Property(e => e.Seq).IsModified = true;
            }
            // A target beyond the end is clamped to the first free slot: with 3 siblings and a
            // target of 10, the entity gets 3.
            entity.Seq = Math.Min(idx, entity.Seq);
            CurrentContext.Entry(entity).Property(e => e.Seq).IsModified = true;
        }

        public async Task PatchStoredProcedure(StoredProcedureEntity entity)
        {
            Update(entity);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Parameters of the database procedure named in the request.
        /// </summary>
        public async Task<PagingResult<StoredProcedureParamEntity>> GetStoredProcedureParam(StoredProcedurePagingRequest request)
        {
            var list = string.IsNullOrWhiteSpace(request.Name)
                ? new List<StoredProcedureParamEntity>()
                : await _metaDatabase.Service.GetProcedureParamAsync(DbContextProvider, request.Name);
            // Everything is returned as a single page, with the page size at least 1 so that an
            // empty list still reports a valid size.
            return new PagingResult<StoredProcedureParamEntity>(1, Math.Max(1, list.Count), list.Count, list);
        }

        /// <summary>
        /// With a template, the procedures configured on it; otherwise the procedures of the
        /// database.
        /// </summary>
        public async Task<PagingResult<StoredProcedureEntity>> GetStoredProcedureList(StoredProcedurePagingRequest request)
        {
            // A TemplateId of 0 or below switches to listing the procedures that exist in the
            // database.
            if (request.TemplateId <= 0)
            {
                return await _metaDatabase.Service.GetProcedureAsync(DbContextProvider, request);
            }
            var query = EntityQuery<StoredProcedureEntity>(false).Where(e => e.Owner == request.TemplateId);
            if (!string.IsNullOrWhiteSpace(request.Name))
            {
                var name = request.Name.ToLower();
                // Both sides are lower-cased, so the match on name or alias ignores case, and a
                // null alias never matches.
                query = query.Where(e => e.Name.ToLower().Contains(name) || (e.Alias != null && e.Alias.ToLower().Contains(name)));
            }
            // The total is counted before paging and covers every match.
            var total = await query.CountAsync();
            var items = await query.OrderBy(e => e.Seq).PagingQuery(request.PageIndex, request.PageSize).ToListAsync();
            return new PagingResult<StoredProcedureEntity>(request.PageIndex, request.PageSize, total, items);
        }

        public async Task PatchStoredProcedureAsync(int id, int state)
        {
            // Any nonzero state means enabled. Because only State is marked modified, the other
            // columns of this stub are left untouched.
            var entity = new StoredProcedureEntity { Id = id, State = state != 0 };
            Attach(entity);
            CurrentContext.Entry(entity).Property(e => e.State).IsModified = true;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Parameters are taken from the first row of the template's master sheet in the data,
        /// keyed by sheet id and field id as the form sends them.
        /// </summary>
        public async Task InvokeStoredProcedureAsync(StoredProcedureEntity entity, int templateId, JObject data, UserContext profile)
        {
            var sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == templateId, null, null, true);
            // The master sheet is the one with Type 0; without one, each expression is passed on
            // unchanged apart from the prefix removal.
            var master = sheets.FirstOrDefault(e => e.Type == 0);
            var param = new ExpandoObject();
            IDictionary<string, object> dict = param;
            // The sheet's entry may be an array of rows, in which case the first row is used, or a
            // single object.
            var row = master == null ? null : (data[$"{master.Id}"] as JArray)?.FirstOrDefault() ?? data[$"{master.Id}"] as JObject;
            foreach (var parameter in entity.StoredProcedureParams ?? new List<StoredProcedureParamEntity>())
            {
                // A fixed prefix is stripped from the expression, so that only the bracketed table
                // and field references remain to be replaced.
                var sb = new StringBuilder(parameter.Expression ?? string.Empty).Replace("本报表.", "");
                if (master != null)
                {
                    void callback(DataSheetEntity table, DataFieldEntity field)
                    {
                        // A field with a positive NormalizedId is read from the key "r" plus that
                        // id, and otherwise from its plain id.
                        var token = row?[field.NormalizedId > 0 ? $"r{field.NormalizedId}" : $"{field.Id}"];
                        // A JSON null or a missing value becomes an empty string, so every
                        // parameter value passed on is text.
                        sb.Replace("[" + table.Name + "].[" + field.Name + "]", token?.Type == JTokenType.Null ? string.Empty : token?.ToString() ?? string.Empty);
                    }
                    _translator.TranslateTableFieldName(new[] { master }, callback, null);
                }
                // Parameter names are stored without the leading @, matching how ExecuteAsync
                // names them.
                dict[parameter.Name.TrimStart('@')] = sb.ToString();
            }
            await ExecuteAsync(CurrentContext, entity.Name, param, entity.StoredProcedureParams);
            _logger.LogInformation($"Invoke stored procedure {entity.Name} by {profile?.Id}, param {string.Join(",", dict)}");
        }

        /// <summary>
        /// Parameters are read from the work scope's saved record; returns the error message, or
        /// null when the procedure ran.
        /// </summary>
        public async Task<string> InvokeStoredProcedureAsync(StoredProcedureEntity entity, IWorkScope workScope)
        {
            try
            {
                // Parameters passed on the entity are used as given; otherwise they are loaded in
                // Seq order through the work scope's context.
                var parameters = entity.StoredProcedureParams
                    ?? await workScope.DbContextService.Set<StoredProcedureParamEntity>().AsNoTracking().Where(e => e.Owner == entity.Id).OrderBy(e => e.Seq).ToListAsync();
                var param = new ExpandoObject();
                IDictionary<string, object> dict = param;
                var sheets = workScope.WorkContextProvider.DataSheets
                    ?? await GetTemplateSheetAndFieldsAsync(e => e.Owner == workScope.WorkContextProvider.TemplateId, null, null, true);
                var master = sheets.FirstOrDefault(e => e.Type == 0);
                if (parameters.Any() && master != null)
                {
                    var prvd = workScope.ServiceProvider.GetService(typeof(IDbContextProvider)) as IDbContextProvider ?? DbContextProvider;
                    var expressionBuilder = prvd.GetService<ISqlExpressionBuilder>();
                    // This builds a select over the master table for the scope's RecordId, to
                    // which each parameter expression is added as a projected column.
                    var selectCtx = expressionBuilder.SelectRows(master, Array.Empty<DataFieldEntity>(), workScope.WorkContextProvider.RecordId, 0);
                    var tableAlias = selectCtx.SelectExpression.Tables.First().Alias;
                    var fields = master.Children.ToDictionary(e => e.Name, e => e, StringComparer.OrdinalIgnoreCase);
                    // Inside the expressions, the master sheet's name resolves to the table alias
                    // and field names resolve to their columns, ignoring case.
                    var translated = expressionBuilder.BuildExpressions(selectCtx, parameters.Select(e => e.Expression),
                        e => e.Equals(master.Name, StringComparison.OrdinalIgnoreCase) ? tableAlias : e,
                        e => fields.TryGetValue(e, out var f) ? f.Column : e,
                        workScope.UserContextAccessor, prvd, false);
                    foreach (var expression in translated)
                    {
                        selectCtx.SelectExpression.AddToProjection(expression);
                    }
                    selectCtx.InjectDetachParameters();
                    var command = prvd.Context.GetService<ISqlGeneratorFactory>().CreateExtQueryGenerator().GetCommand(selectCtx.SelectExpression);
                    using (var reader = await command.ExecuteReaderAsync(prvd.CreateParameterObject(selectCtx.ParameterValues)))
                    {
                        if (await reader.ReadAsync())
                        {
                            // Column i fills parameter i, and the loop stops at whichever count is
                            // shorter. If no row is read, no values are set at all.
                            for (var i = 0; i < parameters.Count && i < reader.DbDataReader.FieldCount; i++)
                            {
                                dict[parameters[i].Name.TrimStart('@')] = reader.DbDataReader.GetValue(i);
                            }
                        }
                    }
                }
                await ExecuteAsync(workScope.DbContextService, entity.Name, param, parameters);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Failed to invoke stored procedure {entity.Name}");
                return ex.Message;
            }
        }

        /// <summary>
        /// On PostgreSQL a procedure is run by CALL (Npgsql sends CommandType.StoredProcedure as
        /// SELECT * FROM name(...), which PostgreSQL refuses for a procedure), each parameter cast
        /// to its declared type, as the values come as text.
        /// </summary>
        private static async Task ExecuteAsync(DbContext context, string name, object param, IEnumerable<StoredProcedureParamEntity> parameters)
        {
            var connection = context.GetService<IRelationalConnection>();
            var postgre = context.Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL";
            // For example, procedure p with parameters @a of type int and b with no type becomes
            // "CALL p(@a::int, @b)".
            var sql = postgre
                ? $"CALL {name}({string.Join(", ", (parameters ?? Enumerable.Empty<StoredProcedureParamEntity>()).Select(e => "@" + e.Name.TrimStart('@') + (string.IsNullOrEmpty(e.Type) ? "" : "::" + e.Type)))})"
                : name;
            // The connection is opened and closed explicitly, and the command joins the context's
            // current transaction when there is one.
            await connection.OpenAsync(default);
            try
            {
                // Dapper binds the expando's members as named parameters.
                await connection.DbConnection.ExecuteAsync(sql, param, connection.CurrentTransaction?.GetDbTransaction(), null, postgre ? CommandType.Text : CommandType.StoredProcedure);
            }
            finally
            {
                await connection.CloseAsync();
            }
        }

        /// <summary>
        /// Records, as JSON, which fields of which sheets the parameter expressions read.
        /// </summary>
        private async Task BuildInputParamAsync(StoredProcedureEntity entity)
        {
            // When no parameter has an expression, InputParam is cleared rather than left stale.
            var expressions = entity.StoredProcedureParams?.Select(e => e.Expression).Where(e => !string.IsNullOrEmpty(e)).ToList();
            if (expressions == null || !expressions.Any())
            {
                entity.InputParam = null;
                return;
            }
            // Only the columns the parser needs are projected, and the sheets are loaded without
            // tracking.
            var sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner, e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            }, e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name
            }, false);
            // The JSON maps each sheet id to the ids of its fields that the expressions reference.
            var dict = _translator.ParseSqlCommandParameter(expressions, sheets).ToDictionary(t => t.Id, t => t.Children.Select(f => f.Id));
            entity.InputParam = JsonConvert.SerializeObject(dict, Formatting.None);
        }
    }
}
