/*
 * Stores, loads and prepares write formulas together with their child columns, sources and
 * relations. Loading fills the children and target sheet. ParseUpdateFormulaEntityAsync turns the
 * formula's text parts into syntax trees against the sheets it loads and builds the final query.
 * CompressUpdateFormulaEntityAsync records referenced fields and compresses the trees.
 * ReverseUpdateFormulaEntityAsync reloads sheets from those recorded fields and turns the trees
 * back into text. Add, update, delete, reorder and patch all work on the shared CurrentContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;

namespace Renvevio.Repository
{
    internal partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        /// <summary>
        /// Turns parse and check failures into the message strings that the parse and check methods
        /// return.
        /// </summary>
        private readonly IStringLocalizer _localizer;

        public WriteFormulaRepository(ILogger<WriteFormulaRepository> logger, IDbContextProvider provider, IStringLocalizer localizer)
            : base(logger, provider)
        {
            _localizer = localizer;
        }

        private IExpressionTreeTranslator Translator => SqlAbstractSyntaxTree.Translator;

        private ExpressionContext CreateContext() => SqlAbstractSyntaxTree.CreateContext();

        public async Task<PagingResult<WriteFormulaEntity>> GetWriteFormulaListAsync(Expression<Func<WriteFormulaEntity, bool>> predicate, FormulaPagingRequest request)
        {
            // The false argument matches the tracking flag that GetWriteFormulaEntityAsync passes,
            // so list rows come back untracked.
            var query = EntityQuery<WriteFormulaEntity>(false).Where(predicate);
            // The count is taken before paging, so totalCount covers every match and not just one
            // page.
            var totalCount = await query.CountAsync();
            // The requested page size is capped, e.g. with a cap of 100 a request for 500 is
            // served and reported as 100; values below the cap pass through unchanged.
            var pageSize = Math.Min(NotificationConsts.MaxCountInPage, request.PageSize);
            // Ordering by Seq before paging keeps page boundaries consistent between requests.
            var result = await query.OrderBy(e => e.Seq).PagingQuery(request.PageIndex, pageSize).ToListAsync();
            return new PagingResult<WriteFormulaEntity>(request.PageIndex, pageSize, totalCount, result);
        }

        public async Task<WriteFormulaEntity> GetWriteFormulaEntityAsync(int id, bool tracking = false)
        {
            // Null comes back when no formula has this id, and then no children are queried.
            var entity = await EntityQuery<WriteFormulaEntity>(tracking).Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity != null)
            {
                // Only columns are ordered, by Seq; sources and relations come back in query
                // order.
                entity.Columns = await EntityQuery<WriteFormulaFieldEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync();
                entity.Sources = await EntityQuery<WriteFormulaSourceEntity>(tracking).Where(e => e.Owner == id).ToListAsync();
                entity.Relations = await EntityQuery<WriteFormulaRelationEntity>(tracking).Where(e => e.Owner == id).ToListAsync();
                if (entity.TargetId.HasValue)
                {
                    var targetId = entity.TargetId.Value;
                    // The target sheet is always loaded untracked, whatever tracking says, and
                    // Target stays null if that sheet no longer exists.
                    entity.Target = await EntityQuery<DataSheetEntity>(false).Where(e => e.Id == targetId).FirstOrDefaultAsync();
                }
            }
            return entity;
        }

        /// <summary>
        /// Copies the current sheet and field names onto the sources, relations, columns and the
        /// target.
        /// </summary>
        public async Task SynchronizeUpdateEntityAsync(WriteFormulaEntity entity)
        {
            // Table ids of the sources, or an empty list when Sources is null.
            var limit = entity.Sources?.Select(e => e.TableId).ToList() ?? new List<int>();
            // A missing target becomes 0 for the predicate below.
            var targetId = entity.TargetId ?? 0;
            // Loads sheets of the formula's owner, the source tables, the target itself and sheets
            // owned by the target, so every name copied below can be found.
            var sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner || limit.Contains(e.Id) || e.Id == targetId || e.Owner == targetId, null, null, true);
            if (entity.Sources != null)
            {
                SyncUpdateTableName(sheets, entity.Sources, entity.Relations);
            }
            // Fields of all loaded sheets are flattened; a sheet with null Children contributes
            // none.
            var fields = sheets.SelectMany(e => e.Children ?? new List<DataFieldEntity>()).ToList();
            foreach (var column in entity.Columns ?? new List<WriteFormulaFieldEntity>())
            {
                // A column whose field is not found keeps its current names.
                var field = fields.FirstOrDefault(e => e.Id == column.FieldId);
                if (field != null)
                {
                    column.FieldName = field.Column;
                    column.FieldNativeName = field.Name;
                }
            }
            // TargetNativeName changes only when the target is among the loaded sheets.
            var target = sheets.FirstOrDefault(e => e.Id == targetId);
            if (target != null)
            {
                entity.TargetNativeName = target.Name;
            }
        }

        public async Task AddWriteFormula(WriteFormulaEntity entity)
        {
            // One id for the formula plus one per child, e.g. 3 columns, 2 sources and 1 relation
            // reserve 7 ids.
            var idGen = CreateGenerator<WriteFormulaEntity>(1 + (entity.Columns?.Count ?? 0) + (entity.Sources?.Count ?? 0) + (entity.Relations?.Count ?? 0));
            // The parent id is taken first so every child below can point its Owner at it.
            entity.Id = await idGen.NextAsync();
            // All is used only for its side effect; the lambda returns true so every element is
            // visited.
            entity.Columns?.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
            entity.Sources?.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
            entity.Relations?.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
            // Each non-empty child list is added as its own range.
            foreach (var children in new IEnumerable<object>[] { entity.Columns, entity.Sources, entity.Relations })
            {
                if (children != null && children.Any())
                {
                    await AddRangeAsync(children);
                }
            }
            // The new formula goes last among its owner's formulas: max Seq plus one, e.g.
            // existing 0 to 4 gives 5, and with none the null becomes -1 so the first gets 0. It
            // runs before AddAsync, so the new entity is not counted.
            entity.Seq = (await CurrentContext.Set<WriteFormulaEntity>().Where(e => e.Owner == entity.Owner).MaxAsync(e => (int?)e.Seq) ?? -1) + 1;
            await AddAsync(entity);
        }

        public async Task DeleteWriteFormula(WriteFormulaEntity entity)
        {
            // Children are removed through stubs that carry only their Id, so full rows are never
            // loaded; children go before the formula itself.
            RemoveRange(CurrentContext.Set<WriteFormulaFieldEntity>().Where(e => e.Owner == entity.Id).Select(e => new WriteFormulaFieldEntity { Id = e.Id }));
            RemoveRange(CurrentContext.Set<WriteFormulaSourceEntity>().Where(e => e.Owner == entity.Id).Select(e => new WriteFormulaSourceEntity { Id = e.Id }));
            RemoveRange(CurrentContext.Set<WriteFormulaRelationEntity>().Where(e => e.Owner == entity.Id).Select(e => new WriteFormulaRelationEntity { Id = e.Id }));
            Remove(entity);
            _logger.LogInformation($"delete 1 entity {typeof(WriteFormulaEntity)},identity = {entity.Id}");
            // Nothing here is awaited; the completed task keeps the async signature.
            await Task.CompletedTask;
        }

        public async Task UpdateWriteFormula(WriteFormulaEntity entity)
        {
            // Null lists become empty so the reconciliation below treats them as every stored
            // child being removed.
            entity.Columns ??= new List<WriteFormulaFieldEntity>();
            entity.Sources ??= new List<WriteFormulaSourceEntity>();
            entity.Relations ??= new List<WriteFormulaRelationEntity>();
            // Ids are reserved only for new children (Id 0), e.g. 2 new columns and 1 new relation
            // reserve 3.
            var idGen = CreateGenerator<WriteFormulaEntity>(entity.Columns.Count(e => e.Id == 0) + entity.Sources.Count(e => e.Id == 0) + entity.Relations.Count(e => e.Id == 0));

            // Each child kind is reconciled on its own; the assign callback gives a new child its
            // id and points it at this formula.
            await UpdateChildrenAsync(entity.Id, entity.Columns, e => e.Id, (e, id) => { e.Id = id; e.Owner = entity.Id; }, id => new WriteFormulaFieldEntity { Id = id }, idGen);
            await UpdateChildrenAsync(entity.Id, entity.Sources, e => e.Id, (e, id) => { e.Id = id; e.Owner = entity.Id; }, id => new WriteFormulaSourceEntity { Id = id }, idGen);
            await UpdateChildrenAsync(entity.Id, entity.Relations, e => e.Id, (e, id) => { e.Id = id; e.Owner = entity.Id; }, id => new WriteFormulaRelationEntity { Id = id }, idGen);

            var entry = Update(entity);
            // Excluding the creation fields keeps the stored creator and creation date when the
            // rest of the row is overwritten.
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;
        }

        /// <summary>
        /// Stored children missing from the list are deleted, known ones updated and new ones (id 0)
        /// added with fresh ids.
        /// </summary>
        private async Task UpdateChildrenAsync<T>(int owner, IList<T> children, Func<T, int> key, Action<T, int> assign, Func<int, T> stub, IValueGenerator<int> idGen) where T : class
        {
            // Property names are given as strings, so T must map int Owner and Id properties; only
            // the stored ids are fetched.
            var origin = await CurrentContext.Set<T>().Where(e => EF.Property<int>(e, "Owner") == owner).Select(e => EF.Property<int>(e, "Id")).ToListAsync();
            // Stored ids absent from the list are deleted via stubs, e.g. stored {1,2,3} and list
            // ids {2,0} delete 1 and 3.
            RemoveRange(origin.Except(children.Select(key).Where(id => id != 0)).Select(stub));
            // Only children whose id is already stored are updated; a nonzero id that is not
            // stored is neither updated nor added.
            UpdateRange(children.Where(e => origin.Contains(key(e))));
            var adds = children.Where(e => key(e) == 0).ToList();
            if (adds.Any())
            {
                // Fresh ids are handed out only to children that had none.
                adds.ForEach(e => assign(e, idGen.Next()));
                await AddRangeAsync(adds);
            }
        }

        public async Task UpdateWriteFormulaSeq(WriteFormulaEntity entity)
        {
            // Siblings under the same owner, without the formula being moved, are loaded in Seq
            // order as Id and Seq stubs.
            var records = await CurrentContext.Set<WriteFormulaEntity>().Where(e => e.Owner == entity.Owner && e.Id != entity.Id).OrderBy(e => e.Seq).Select(e => new WriteFormulaEntity { Id = e.Id, Seq = e.Seq }).ToListAsync();
            var idx = 0;
            // A negative requested position is treated as 0.
            entity.Seq = Math.Max(0, entity.Seq);
            foreach (var record in records)
            {
                // Numbering skips the requested slot, e.g. siblings A, B, C with target 1 become
                // A=0, B=2, C=3, leaving 1 for the moved formula.
                if (idx == entity.Seq)
                {
                    idx++;
                }
                record.Seq = idx++;
                // Only the Seq column of each sibling is marked for writing.
                CurrentContext.Entry(record).Property(e => e.Seq).IsModified = true;
            }
            // A position past the end is pulled back to the end, e.g. a request for 10 with 3
            // siblings gives 3.
            entity.Seq = Math.Min(idx, entity.Seq);
            CurrentContext.Entry(entity).Property(e => e.Seq).IsModified = true;
        }

        public async Task PatchWriteFormulaAsync(int id, int state)
        {
            // Any nonzero state means enabled, e.g. 2 sets State to true.
            var entity = new WriteFormulaEntity { Id = id, State = state != 0 };
            // A stub is attached and only State is flagged, so no other column is written.
            Attach(entity);
            CurrentContext.Entry(entity).Property(e => e.State).IsModified = true;
            await Task.CompletedTask;
        }

        public async Task<string> ParseUpdateFormulaEntityAsync(WriteFormulaEntity entity)
        {
            // Empty lists let the loops and Any checks below run without null checks.
            entity.Columns ??= new List<WriteFormulaFieldEntity>();
            entity.Sources ??= new List<WriteFormulaSourceEntity>();
            entity.Relations ??= new List<WriteFormulaRelationEntity>();
            var templates = await LoadSheetsAsync(entity);
            if (entity.TargetId.HasValue)
            {
                // The target is taken from the loaded sheets when present, otherwise queried
                // untracked.
                entity.Target = templates.FirstOrDefault(e => e.Id == entity.TargetId.Value)
                    ?? await EntityQuery<DataSheetEntity>(false).Where(e => e.Id == entity.TargetId.Value).FirstOrDefaultAsync();
            }
            // Identifiers in every expression below are resolved against the loaded sheets.
            var context = CreateContext().WithModel(templates);
            entity.WithAttribute(context);
            string error;

            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                // The first failing part returns its message and nothing after it is parsed.
                if ((error = Parse(context, entity.Filter, "筛选条件表达式", out var ast)) != null) return error;
                entity.AstPackage().Where = ast;
            }

            for (var idx = 0; idx < entity.Columns.Count; idx++)
            {
                var column = entity.Columns[idx];
                // A column with no expression is skipped and gets no new syntax tree.
                if (string.IsNullOrEmpty(column.Expression))
                {
                    continue;
                }
                // Column expressions are parsed as a select-list element rather than through
                // Parse.
                var ast = SqlAbstractSyntaxTree.Parser.Parse(column.Expression, p => p.select_list_elem(), _logger);
                if (ast == null)
                {
                    // The part label uses idx + 1, so the third column (idx 2) is reported as
                    // number 3.
                    return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{idx + 1}个输出表达式");
                }
                if ((error = SqlAbstractSyntaxTree.ReportUnknownIdentifier(SqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(ast)))) != null)
                {
                    return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{idx + 1}个输出表达式", error);
                }
                column.AstPackage().Expression = ast;
            }

            for (var idx = 0; idx < entity.Relations.Count; idx++)
            {
                var relation = entity.Relations[idx];
                if (!string.IsNullOrEmpty(relation.Condition))
                {
                    if ((error = Parse(context, relation.Condition, $"第{idx + 1}个表联合条件", out var ast)) != null) return error;
                    relation.AstPackage().Condition = ast;
                }
            }

            // FROM is built only when there are sources, and only the sheets named by a source are
            // passed to it.
            if (entity.Sources.Any())
            {
                var limit = entity.Sources.Select(e => e.TableId).ToList();
                entity.AstPackage().From = SqlAbstractSyntaxTree.BuildFromExpression(new List<TableRelationEntity>(entity.Relations), new List<TableSourceEntity>(entity.Sources), templates.Where(e => limit.Contains(e.Id)).ToList(), entity.Id);
            }
            // Scheduled formulas have builders of their own.
            entity.AstPackage().Query = entity.Type == (int)WriteFormulaType.CronJob
                ? BuildCronJobUpdateFormulaExpression(entity)
                : BuildUpdateFormulaExpression(entity);
            // A null query means the chosen builder could not produce one, and the formula's name
            // goes into the message.
            if (entity.AstPackage().Query == null)
            {
                return _localizer.GetString(LoggingEvents.ParseExpressionFailed, entity.Name);
            }
            // Null signals that every part parsed.
            return null;
        }

        /// <summary>
        /// Returns null on success with ast set; on a parse failure ast is null and the message
        /// names the given part.
        /// </summary>
        private string Parse(ExpressionContext context, string text, string part, out SqlFragment ast)
        {
            ast = SqlAbstractSyntaxTree.Parser.Parse(text, 2, _logger);
            if (ast == null)
            {
                return _localizer.GetString(LoggingEvents.ParseExpressionFailed, part);
            }
            string error;
            if ((error = SqlAbstractSyntaxTree.ReportUnknownIdentifier(SqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(ast)))) != null)
            {
                return _localizer.GetString(LoggingEvents.UnknownIdentifier, part, error);
            }
            return null;
        }

        public async Task ReverseUpdateFormulaEntityAsync(WriteFormulaEntity entity, IExpressionTreeReverseTranslator translator)
        {
            // Sheets are first taken from the fields recorded at compression time and fall back to
            // the formula's own sheets when none come back.
            var sheets = await GetSheetAndFieldsAsync(new[] { entity.ReferenceFields });
            if (!sheets.Any())
            {
                sheets = await LoadSheetsAsync(entity);
            }
            translator.DataSheets = sheets;

            if (entity.AstPackage().Where != null)
            {
                entity.RawFilter = translator.Translate(entity.AstPackage().Where);
            }
            foreach (var column in entity.Columns ?? new List<WriteFormulaFieldEntity>())
            {
                // A missing or non-scalar column tree yields empty raw text.
                column.RawExpression = column.AstPackage().Expression is SelectScalarExpression expression ? translator.Translate(expression.Expression) : string.Empty;
            }
            foreach (var relation in entity.Relations ?? new List<WriteFormulaRelationEntity>())
            {
                // A missing or non-boolean condition yields empty raw text.
                relation.RawCondition = relation.AstPackage().Condition is BooleanExpression expression ? translator.Translate(expression) : string.Empty;
            }
            if (entity.Sources != null)
            {
                // Table names are refreshed from the same sheets used for translation.
                SyncUpdateTableName(sheets, entity.Sources, entity.Relations);
            }
        }

        public void FormatEntityOutput(WriteFormulaEntity entity)
        {
            // Raw texts are passed through RemoveHtmlLabel before they are returned.
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
            if (entity.Relations?.Any() == true)
            {
                entity.Relations.All(e => { e.RawCondition = RemoveHtmlLabel(e.RawCondition); return true; });
            }
            if (entity.Columns?.Any() == true)
            {
                entity.Columns.All(e => { e.RawExpression = RemoveHtmlLabel(e.RawExpression); return true; });
            }
        }

        public async Task CompressUpdateFormulaEntityAsync(WriteFormulaEntity entity)
        {
            // Referenced fields are recorded from the full query before compression, which is what
            // ReverseUpdateFormulaEntityAsync later reloads sheets from.
            if (entity.AstPackage().Query is SqlFragment fragment)
            {
                entity.ReferenceFields = SqlAbstractSyntaxTree.ExtractReferenceFields(fragment);
            }
            SqlAbstractSyntaxTree.CompressExpression(entity.ExpressionInfo(), ExpressionPart.All);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Without a part the stored query is expanded, which is what running the formula needs.
        /// </summary>
        public async Task DecompressUpdateFormulaEntityAsync(WriteFormulaEntity entity, int part = (int)ExpressionPart.Master)
        {
            // The int part is cast straight to ExpressionPart.
            SqlAbstractSyntaxTree.DecompressExpression(entity.ExpressionInfo(), (ExpressionPart)part);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Runs the parsed formula once as a one-row query and checks its output against the target
        /// fields; null when it runs and fits.
        /// </summary>
        public async Task<string> CheckUpdateFormulaEntityAstCommandAsync(WriteFormulaEntity entity)
        {
            // A formula with no built query passes the check.
            if (entity.AstPackage().Query == null)
            {
                return null;
            }
            try
            {
                // WriteType selects the checker; any other type uses the generic command check and
                // keeps only its message.
                switch ((WriteType)entity.WriteType)
                {
                    case WriteType.UpdateRecord:
                        return await CheckUpdateRecordExpressionAsync(entity);
                    case WriteType.AddRecord:
                        return await CheckAddRecordExpressionAsync(entity);
                    case WriteType.DeleteRecord:
                        return await CheckDeleteRecordExpressionAsync(entity);
                    case WriteType.DeleteReport:
                        return await CheckDeleteReportExpressionAsync(entity);
                    case WriteType.NewReport:
                        return await CheckAddReportExpressionAsync(entity);
                    default:
                        return (await CheckExpressionCommandAsync(entity)).Item1;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and returned as a localized message instead of being thrown.
                _logger.LogWarning(ex, "Failed to check write formula command");
                return _localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }
        }

        private Task<IList<DataSheetEntity>> LoadSheetsAsync(WriteFormulaEntity entity)
        {
            // Only the listed sheet and field columns are filled on the loaded entities.
            return GetTemplateSheetAndFieldsAsync(GetSheetPredicateOfEntity(entity), e => new DataSheetEntity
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
                NormalizedId = e.NormalizedId,
                SpecId = e.SpecId,
                SpecType = e.SpecType
            }, true);
        }
    }
}
