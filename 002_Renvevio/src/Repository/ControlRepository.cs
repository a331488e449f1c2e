/*
 * Stores controls together with their source tables and join relations, and evaluates each control
 * as a row-count query. ParseControlEntityAsync parses the filter and the join conditions into an
 * SQL syntax tree and stores a SELECT COUNT(*) query in the entity's AST package.
 * CompressControlEntityAsync packs that package for storage and DecompressControlEntityAsync
 * unpacks it. At run time LoadControlsAsync reloads the active controls with the master part
 * decompressed, CreateContextAsync attaches a context built from the relevant sheets, and
 * CountAsync translates and runs the query for a record id or a JSON data set; a control is
 * triggered when the count is above zero. Write methods only mark entities in the current context
 * and do not save it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.Repository
{
    internal class ControlRepository : RepositoryBase, IControlRepository
    {
        private readonly ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;
        private readonly IStringLocalizer _localizer;

        public ControlRepository(ILogger<ControlRepository> logger, IDbContextProvider provider,
            ISqlAbstractSyntaxTree sqlAbstractSyntaxTree, IStringLocalizer localizer) : base(logger, provider)
        {
            _sqlAbstractSyntaxTree = sqlAbstractSyntaxTree;
            _localizer = localizer;
        }

        /// <summary>
        /// Children are loaded by Owner with the same tracking choice, and a missing control
        /// returns null before any child query runs.
        /// </summary>
        public async Task<ControlEntity> GetControlEntityAsync(int id, bool tracking = false)
        {
            var entity = await EntityQuery<ControlEntity>(tracking).Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity == null)
            {
                return null;
            }
            entity.Sources = await EntityQuery<ControlSourceEntity>(tracking).Where(e => e.Owner == id).ToListAsync();
            entity.Relations = await EntityQuery<ControlSourceRelationEntity>(tracking).Where(e => e.Owner == id).ToListAsync();
            // ActivityIdList is a comma-separated id list: "3,,7" gives [3, 7], null gives null
            // Activities, and a non-numeric entry makes int.Parse throw.
            entity.Activities = entity.ActivityIdList?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            return entity;
        }

        public async Task AddControl(ControlEntity entity)
        {
            // One generator covers the control and all its children. For example, two sources and
            // one relation reserve four ids, and the first id goes to the control.
            var idGen = CreateGenerator<ControlEntity>(1 + (entity.Sources?.Count ?? 0) + (entity.Relations?.Count ?? 0));
            entity.Id = await idGen.NextAsync();
            if (entity.Sources != null && entity.Sources.Any())
            {
                // All is used only to run the assignment on each element; the lambda returns true
                // so that no element stops the loop.
                entity.Sources.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(entity.Sources);
            }
            if (entity.Relations != null && entity.Relations.Any())
            {
                entity.Relations.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(entity.Relations);
            }
            // The new control goes after its siblings with the same Owner. With Seq values 0, 1
            // and 4 present it gets 5, and with no siblings it gets 0 through the -1 default.
            entity.Seq = (await CurrentContext.Set<ControlEntity>().Where(e => e.Owner == entity.Owner).MaxAsync(e => (int?)e.Seq) ?? -1) + 1;
            await AddAsync(entity);
        }

        public async Task DeleteControl(ControlEntity entity)
        {
            // Children are removed through stubs that carry only the Id, so their full rows are
            // not loaded. Nothing is deleted until the context is saved.
            RemoveRange(CurrentContext.Set<ControlSourceEntity>().Where(e => e.Owner == entity.Id).Select(e => new ControlSourceEntity { Id = e.Id }));
            RemoveRange(CurrentContext.Set<ControlSourceRelationEntity>().Where(e => e.Owner == entity.Id).Select(e => new ControlSourceRelationEntity { Id = e.Id }));
            Remove(entity);
            _logger.LogInformation($"delete 1 entity {typeof(ControlEntity)},identity = {entity.Id}");
            await Task.CompletedTask;
        }

        public async Task UpdateControl(ControlEntity entity)
        {
            // A null child list is treated as empty, which removes every stored child of that
            // kind.
            entity.Sources ??= new List<ControlSourceEntity>();
            entity.Relations ??= new List<ControlSourceRelationEntity>();
            // Ids are reserved only for children whose Id is 0, the marker of a new row.
            var idGen = CreateGenerator<ControlEntity>(entity.Sources.Count(e => e.Id == 0) + entity.Relations.Count(e => e.Id == 0));

            var originSources = await CurrentContext.Set<ControlSourceEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            // Stored children missing from the incoming list are removed, those present are
            // updated and those with Id 0 are added. For example, stored ids 5, 6 and 7 with
            // incoming 6 and one new row remove 5 and 7, update 6 and add the new row. An incoming
            // nonzero Id that is not stored under this control is neither updated nor added.
            RemoveRange(originSources.Except(entity.Sources.Where(e => e.Id != 0).Select(e => e.Id)).Select(id => new ControlSourceEntity { Id = id }));
            UpdateRange(entity.Sources.Where(e => originSources.Contains(e.Id)));
            var addSources = entity.Sources.Where(e => e.Id == 0).ToList();
            if (addSources.Any())
            {
                addSources.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(addSources);
            }

            // Relations go through the same remove, update and add steps as sources.
            var originRelations = await CurrentContext.Set<ControlSourceRelationEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            RemoveRange(originRelations.Except(entity.Relations.Where(e => e.Id != 0).Select(e => e.Id)).Select(id => new ControlSourceRelationEntity { Id = id }));
            UpdateRange(entity.Relations.Where(e => originRelations.Contains(e.Id)));
            var addRelations = entity.Relations.Where(e => e.Id == 0).ToList();
            if (addRelations.Any())
            {
                addRelations.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(addRelations);
            }

            Update(entity);
        }

        /// <summary>
        /// Renumbers the matching controls from 0 in Seq order and skips the slot at entity.Seq so
        /// the entity can take it, then clamps the entity into range. Controls at 0, 1 and 2 with
        /// entity.Seq 1 become 0, 2 and 3, and the entity gets 1; with entity.Seq 9 they stay 0, 1
        /// and 2, and the entity gets 3. Only the Seq property is marked modified, both on the stub
        /// records and on the entity.
        /// </summary>
        public async Task UpdateControlSeq(ControlEntity entity, Expression<Func<ControlEntity, bool>> predicate)
        {
            var records = await CurrentContext.Set<ControlEntity>().Where(predicate).OrderBy(e => e.Seq).Select(e => new ControlEntity { Id = e.Id, Seq = e.Seq }).ToListAsync();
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
            entity.Seq = Math.Min(idx, entity.Seq);
            CurrentContext.Entry(entity).Property(e => e.Seq).IsModified = true;
        }

        public async Task PatchControl(ControlEntity entity)
        {
            Update(entity);
            await Task.CompletedTask;
        }

        /// <summary>
        /// A stub with just Id and State is attached and only State is flagged, so the update
        /// touches that one column. Any nonzero state means true.
        /// </summary>
        public async Task PatchControlAsync(int id, int state)
        {
            var entity = new ControlEntity { Id = id, State = state != 0 };
            Attach(entity);
            CurrentContext.Entry(entity).Property(e => e.State).IsModified = true;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns null on success, or a localized error for the first expression that fails to
        /// parse or resolve. The parsed query counts the rows the filter selects.
        /// </summary>
        public async Task<string> ParseControlEntityAsync(ControlEntity entity)
        {
            // Null child lists become empty so that the loops and the FROM builder below always
            // receive lists.
            entity.Sources ??= new List<ControlSourceEntity>();
            entity.Relations ??= new List<ControlSourceRelationEntity>();
            var limit = entity.Sources.Select(e => e.TableId).ToList();
            // The model holds the sheets of the source tables plus every sheet with the control's
            // Owner, so identifiers from either group can resolve.
            var templates = await LoadSheetsAsync(e => limit.Contains(e.Id) || e.Owner == entity.Owner);
            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(templates);
            // The context is attached to the entity, and CheckControlEntityAstCommandAsync reads
            // it back from there.
            entity.WithAttribute(context);

            string error;
            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                // The filter is checked first, then the relations in list order. The first failure
                // is returned and later expressions are not parsed. A parser failure gives null,
                // and unknown identifiers are reported after resolving.
                var astFilter = _sqlAbstractSyntaxTree.Parser.Parse(entity.Filter.Trim(' ', '\t', '\r', '\n'), 2, _logger);
                if (astFilter == null)
                {
                    return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                }
                var result = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(astFilter));
                if ((error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(result)) != null)
                {
                    return _localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", error);
                }
                entity.AstPackage().Where = astFilter;
            }

            for (var idx = 0; idx < entity.Relations.Count; idx++)
            {
                var relation = entity.Relations[idx];
                if (!string.IsNullOrEmpty(relation.Condition))
                {
                    var join = _sqlAbstractSyntaxTree.Parser.Parse(relation.Condition, 2, _logger);
                    if (join == null)
                    {
                        // The message counts relations from 1, so the relation at index 0 is
                        // reported as the first.
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{idx + 1}个表联合条件");
                    }
                    var result = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(join));
                    if ((error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(result)) != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{idx + 1}个表联合条件", error);
                    }
                    relation.AstPackage().Condition = join;
                }
            }

            // The FROM clause uses only the sheets listed in limit. The WHERE clause is set only
            // when the filter parsed to a boolean expression, so without a filter the query counts
            // every joined row.
            var query = new QuerySpecification
            {
                FromClause = _sqlAbstractSyntaxTree.BuildFromExpression(new List<TableRelationEntity>(entity.Relations), new List<TableSourceEntity>(entity.Sources), templates.Where(e => limit.Contains(e.Id)).ToList(), entity.Id),
                WhereClause = entity.AstPackage().Where is BooleanExpression where ? new WhereClause { SearchCondition = where } : null,
            };
            // COUNT(*) is the single select element, so running the query yields one number.
            query.SelectElements.Add(new SelectScalarExpression
            {
                Expression = new FunctionCall
                {
                    FunctionId = (int)Zennemex.Renvevio.Sql.SqlFunctionType.Count,
                    FunctionName = new Identifier { Value = "COUNT" },
                    Parameters = new List<ScalarExpression> { new StringLiteral { Value = "*" } }
                }
            });
            entity.AstPackage().Query = new SelectStatement { QueryExpression = query };
            return null;
        }

        public async Task<string> CheckControlEntityAstCommandAsync(ControlEntity entity, UserContext profile)
        {
            var expContext = entity.Attribute<ExpressionContext>();
            // This method needs the context that ParseControlEntityAsync attached. The query runs
            // once with no record id and no data set, and any exception is returned as the
            // localized message instead of propagating.
            Check.NotNull(expContext, "expContext");
            string error = null;
            try
            {
                await CountAsync(entity, expContext, 0, null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check control command");
                error = _localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }
            return error;
        }

        public async Task CompressControlEntityAsync(ControlEntity entity)
        {
            // Referenced fields are extracted from the query before compression, and
            // ReverseUpdateEntityAsync later loads sheets from them.
            if (entity.AstPackage().Query is SqlFragment fragment)
            {
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(fragment);
            }
            _sqlAbstractSyntaxTree.CompressExpression(entity.ExpressionInfo(), ExpressionPart.All);
            await Task.CompletedTask;
        }

        public async Task DecompressControlEntityAsync(ControlEntity entity, int part)
        {
            // part is an ExpressionPart value passed as an int; LoadControlsAsync decompresses
            // only the Master part.
            _sqlAbstractSyntaxTree.DecompressExpression(entity.ExpressionInfo(), (ExpressionPart)part);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Runs the matching controls against the stored record; the messages of the controls whose
        /// filter selects rows are returned, one a line, or null when none does.
        /// </summary>
        public async Task<string> InvokeControlEntityAstAsync(Expression<Func<ControlEntity, bool>> controlExpression, int id, UserContext profile)
        {
            // The profile is not passed on, and the controls run against the stored record with no
            // data set.
            return await InvokeAsync(controlExpression, id, null);
        }

        public async Task<string> InvokeControlEntityAstAsync(Expression<Func<ControlEntity, bool>> predicate, int id, JObject dataSet)
        {
            // The data set goes to CountAsync, which sets the context options from it and prepares
            // it with the command dependencies.
            return await InvokeAsync(predicate, id, dataSet);
        }

        /// <summary>
        /// Adds to the collection the ids of the matching controls whose filter selects rows of the
        /// records in the collection.
        /// </summary>
        public async Task<ICollection<int>> UnionControlEntityAstAsync(Expression<Func<ControlEntity, bool>> predicate, ICollection<int> collection, UserContext profile)
        {
            // The result starts as a copy of the input ids, and a control id is added only once
            // even when several records trigger it. A null collection gives an empty set. Each
            // record gets a fresh context, so sheets are reloaded for every control and record
            // pair.
            var result = new HashSet<int>(collection ?? Array.Empty<int>());
            foreach (var entity in await LoadControlsAsync(predicate))
            {
                foreach (var rid in collection ?? Array.Empty<int>())
                {
                    if (await CountAsync(entity, await CreateContextAsync(entity), rid, null) > 0)
                    {
                        result.Add(entity.Id);
                    }
                }
            }
            return result;
        }

        public async Task ReverseUpdateEntityAsync(ControlEntity entity, IExpressionTreeReverseTranslator translator)
        {
            // Sheets are first looked up from the stored reference fields. When none come back,
            // the sheets of the source tables and of the control's Owner are loaded, as in
            // parsing.
            var sheets = await GetSheetAndFieldsAsync(new[] { entity.ReferenceFields });
            if (!sheets.Any())
            {
                var limit = entity.Sources?.Select(e => e.TableId).ToList() ?? new List<int>();
                sheets = await LoadSheetsAsync(e => limit.Contains(e.Id) || e.Owner == entity.Owner);
            }
            translator.DataSheets = sheets;

            if (entity.AstPackage().Where != null)
            {
                entity.RawFilter = translator.Translate(entity.AstPackage().Where);
            }
            foreach (var relation in entity.Relations ?? new List<ControlSourceRelationEntity>())
            {
                // A relation without a boolean condition gets an empty RawCondition rather than
                // null.
                relation.RawCondition = relation.AstPackage().Condition is BooleanExpression expression ? translator.Translate(expression) : string.Empty;
            }
            if (entity.Sources != null)
            {
                // Table names are synchronized with the current sheets only when sources exist.
                SyncUpdateTableName(sheets, entity.Sources, entity.Relations);
            }
        }

        public void FormatEntityOutput(ControlEntity entity)
        {
            // Raw expressions pass through RemoveHtmlLabel before output, and relations are
            // handled only when there are any.
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
            if (entity.Relations?.Any() == true)
            {
                entity.Relations.All(e => { e.RawCondition = RemoveHtmlLabel(e.RawCondition); return true; });
            }
        }

        private async Task<string> InvokeAsync(Expression<Func<ControlEntity, bool>> predicate, int id, JObject dataSet)
        {
            // Controls run in Seq order and each triggered control adds its message. Two hits give
            // "A", a newline and "B"; no hit gives null.
            var messages = new List<string>();
            foreach (var entity in await LoadControlsAsync(predicate))
            {
                var count = await CountAsync(entity, await CreateContextAsync(entity), id, dataSet);
                if (count > 0)
                {
                    messages.Add(entity.Message);
                }
            }
            return messages.Any() ? string.Join(Environment.NewLine, messages) : null;
        }

        private async Task<IList<ControlEntity>> LoadControlsAsync(Expression<Func<ControlEntity, bool>> predicate)
        {
            // Only controls with State true qualify, and the predicate is applied on top of that.
            var list = await EntityQuery<ControlEntity>(false).Where(e => e.State).Where(predicate).OrderBy(e => e.Seq).ToListAsync();
            foreach (var entity in list)
            {
                entity.Sources = await EntityQuery<ControlSourceEntity>(false).Where(e => e.Owner == entity.Id).ToListAsync();
                // Relations are left empty and only the master part is decompressed.
                entity.Relations = new List<ControlSourceRelationEntity>();
                _sqlAbstractSyntaxTree.DecompressExpression(entity.ExpressionInfo(), ExpressionPart.Master);
            }
            // Controls whose decompressed query is not a SelectStatement are dropped here, so they
            // never reach the null check in CountAsync.
            return list.Where(e => e.AstPackage().Query is SelectStatement).ToList();
        }

        private async Task<ExpressionContext> CreateContextAsync(ControlEntity entity)
        {
            // The sheet selection matches ParseControlEntityAsync, so identifiers resolve the same
            // way they did when the control was parsed.
            var limit = entity.Sources.Select(e => e.TableId).ToList();
            var templates = await LoadSheetsAsync(e => limit.Contains(e.Id) || e.Owner == entity.Owner);
            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(templates);
            entity.WithAttribute(context);
            return context;
        }

        /// <summary>
        /// Translates the control's count query for the record (or the JSON data set when given)
        /// and returns the number of rows it selects.
        /// </summary>
        private async Task<int> CountAsync(ControlEntity entity, ExpressionContext expContext, int recordId, JObject dataSet)
        {
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, "select");
            // The option flags follow the inputs: a positive record id sets the first flag and a
            // data set sets the other two. The variable translator receives the id as given.
            expContext.WithOption(new ExpressionContextOption(recordId > 0, dataSet != null, dataSet != null));
            expContext.WithTranslatorPlugin(new ExpressionVariableTranslator(recordId));
            // Translation writes the SQL into the context's command builder, which is built below.
            _sqlAbstractSyntaxTree.Translator.Translate(select.QueryExpression, expContext);
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                // Every parameter of the command is given the context's value provider as its
                // value.
                var parameters = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                // Dependencies are prepared after the command is built and cleaned up in finally,
                // even when execution throws.
                await expContext.PrepareCommandDependencies(recordId, dataSet);
                var value = await command.ExecuteScalarAsync(parameters);
                // A null or DBNull result counts as 0; any other value is converted to int.
                return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
            }
            finally
            {
                await expContext.CleanupCommandDependencies();
            }
        }

        private Task<IList<DataSheetEntity>> LoadSheetsAsync(Expression<Func<DataSheetEntity, bool>> predicate)
        {
            // Only the columns needed to resolve and translate expressions are projected for
            // sheets and fields.
            return GetTemplateSheetAndFieldsAsync(predicate, e => new DataSheetEntity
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
                Name = e.Name,
                FieldLength = e.FieldLength,
                Scale = e.Scale,
                NormalizedId = e.NormalizedId
            }, true);
        }
    }
}
