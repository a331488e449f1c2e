/*
 * Stores information formulas (an InformationEntity with its field columns), turns their filter,
 * content and column text into ASTs, and runs them to create message rows for receivers.
 * ParseEntityAsync parses the text into the entity's AST package, builds the query, and attaches
 * an expression context to the entity. CheckInformationEntityAstCommandAsync needs that attached
 * context to run a trial query. CompressEntityAsync collects the referenced fields and compresses
 * the ASTs, and ReverseInformationEntityAsync turns them back into text.
 * ExecuteInformationEntityAstAsync decompresses the master part, runs the query for the current
 * record and passes each row to SendAsync, the only method here that calls SaveChangesAsync
 * itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;

namespace Renvevio.Repository
{
    internal class InformationRepository : RepositoryBase, IInformationRepository
    {
        /// <summary>
        /// Message type of the notifications an information formula sends.
        /// </summary>
        private const int InformationMessageType = 2;

        /// <summary>
        /// Parser, resolver, translator and AST compression service shared by the parse, check,
        /// execute and reverse methods.
        /// </summary>
        private readonly ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;
        private readonly IStringLocalizer _localizer;

        public InformationRepository(ILogger<InformationRepository> logger, IDbContextProvider provider,
            ISqlAbstractSyntaxTree sqlAbstractSyntaxTree, IStringLocalizer localizer) : base(logger, provider)
        {
            _sqlAbstractSyntaxTree = sqlAbstractSyntaxTree;
            _localizer = localizer;
        }

        /// <summary>
        /// The page size is capped at NotificationConsts.MaxCountInPage; for example, a request for
        /// 500 with a cap of 100 pages by 100. The total is counted before paging, and rows are
        /// ordered by Seq.
        /// </summary>
        public async Task<PagingResult<InformationEntity>> GetInformationListAsync(Expression<Func<InformationEntity, bool>> expression, InformationPagingRequest request)
        {
            var query = EntityQuery<InformationEntity>(false).Where(expression);
            var totalCount = await query.CountAsync();
            var pageSize = Math.Min(NotificationConsts.MaxCountInPage, request.PageSize);
            var result = await query.OrderBy(e => e.Seq)
                .PagingQuery(request.PageIndex, pageSize)
                .ToListAsync();
            return new PagingResult<InformationEntity>(request.PageIndex, pageSize, totalCount, result);
        }

        public async Task<InformationEntity> GetInformationEntityAsync(int id, bool tracking = false)
        {
            var entity = await EntityQuery<InformationEntity>(tracking).Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity != null)
            {
                // Columns are ordered by Seq and then by Id, so columns with the same Seq keep a
                // stable order.
                entity.Columns = await EntityQuery<InformationFieldEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Seq).ThenBy(e => e.Id).ToListAsync();
                // Receiver holds comma-separated user ids; the map reads their names from ReceiverName.
                var receivers = ParseReceivers(entity.Receiver);
                // Ids that match no user simply drop out, so ReceiverName lists only existing
                // users.
                entity.ReceiverName = await CurrentContext.Set<UserEntity>().AsNoTracking().Where(e => receivers.Contains(e.Id))
                    .Select(e => new IdNameUnitEntity { Id = e.Id, Name = e.Name }).ToListAsync();
            }
            return entity;
        }

        /// <summary>
        /// Copies the current names of the target sheet and of the fields onto the entity.
        /// </summary>
        public async Task SynchronizeUpdateEntityAsync(InformationEntity entity)
        {
            // Loads every sheet of the same owner plus the target sheet, even when the target
            // belongs to another owner.
            var sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner || e.Id == entity.TargetId, null, null, true);
            var target = sheets.FirstOrDefault(e => e.Id == entity.TargetId);
            if (target != null)
            {
                entity.TargetName = target.TableName;
                entity.TargetNativeName = target.Name;
            }
            var fields = sheets.SelectMany(e => e.Children).ToList();
            // Columns whose FieldId matches none of the loaded fields keep their old names.
            foreach (var column in entity.Columns ?? new List<InformationFieldEntity>())
            {
                var field = fields.FirstOrDefault(e => e.Id == column.FieldId);
                if (field != null)
                {
                    column.FieldName = field.Column;
                    column.FieldNativeName = field.Name;
                }
            }
        }

        public async Task AddInformationAsync(InformationEntity entity)
        {
            // One id is reserved for the entity and one for each column; with 3 columns, 4 ids are
            // taken, the first through NextAsync and the rest through Next.
            var idGen = CreateGenerator<InformationEntity>(1 + (entity.Columns?.Count ?? 0));
            entity.Id = await idGen.NextAsync();
            if (entity.Columns != null && entity.Columns.Any())
            {
                // All with a lambda that always returns true is used only to run the assignment on
                // every column, so each column gets a new Id and points at the new entity.
                entity.Columns.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(entity.Columns);
            }
            // Seq is one past the highest Seq under the same owner. With no rows, the null max
            // becomes -1 and Seq becomes 0.
            entity.Seq = (await CurrentContext.Set<InformationEntity>().Where(e => e.Owner == entity.Owner).MaxAsync(e => (int?)e.Seq) ?? -1) + 1;
            await AddAsync(entity);
        }

        public async Task DeleteInformationAsync(InformationEntity entity)
        {
            // Columns are removed through stub entities that carry only their Id, projected from
            // the query rather than loaded in full.
            RemoveRange(CurrentContext.Set<InformationFieldEntity>().Where(e => e.Owner == entity.Id).Select(e => new InformationFieldEntity { Id = e.Id }));
            Remove(entity);
            _logger.LogInformation($"delete 1 entity {typeof(InformationEntity)},identity = {entity.Id}");
            await Task.CompletedTask;
        }

        public async Task UpdateInformationAsync(InformationEntity entity)
        {
            entity.Columns ??= new List<InformationFieldEntity>();
            // Ids are reserved only for incoming columns whose Id is 0, which count as new.
            var idGen = CreateGenerator<InformationEntity>(entity.Columns.Count(e => e.Id == 0));
            var origin = await CurrentContext.Set<InformationFieldEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            // Stored columns whose ids are missing from the incoming non-zero ids are removed; for
            // example, stored {5,6,7} and incoming {5,7,0} removes 6, updates 5 and 7, and adds
            // one new column.
            RemoveRange(origin.Except(entity.Columns.Where(e => e.Id != 0).Select(e => e.Id)).Select(id => new InformationFieldEntity { Id = id }));
            // An incoming column with a non-zero Id that is not stored under this entity is
            // neither updated nor added.
            UpdateRange(entity.Columns.Where(e => origin.Contains(e.Id)));
            var adds = entity.Columns.Where(e => e.Id == 0).ToList();
            if (adds.Any())
            {
                adds.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(adds);
            }
            var entry = Update(entity);
            // CreateUser and CreateDate keep their stored values whatever the incoming entity
            // holds.
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;
        }

        public async Task UpdateInformationSeqAsync(InformationEntity entity)
        {
            // The entity's siblings are loaded as Id/Seq stubs in Seq order and renumbered from 0,
            // skipping the slot the entity asks for.
            var records = await CurrentContext.Set<InformationEntity>().Where(e => e.Owner == entity.Owner && e.Id != entity.Id).OrderBy(e => e.Seq).Select(e => new InformationEntity { Id = e.Id, Seq = e.Seq }).ToListAsync();
            var idx = 0;
            // A negative Seq is moved to 0 before the renumbering.
            entity.Seq = Math.Max(0, entity.Seq);
            foreach (var record in records)
            {
                // For example, with 3 siblings and entity.Seq = 1, the siblings get 0, 2 and 3 and
                // the entity keeps 1. With entity.Seq = 10 they get 0, 1 and 2, idx ends at 3, and
                // the entity is moved to 3.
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

        public async Task PatchInformationAsync(int id, int state)
        {
            // Any non-zero state means true. Only State is marked as changed on this Id-only stub.
            var entity = new InformationEntity { Id = id, State = state != 0 };
            Attach(entity);
            CurrentContext.Entry(entity).Property(e => e.State).IsModified = true;
            await Task.CompletedTask;
        }

        public async Task DecompressEntityAsync(InformationEntity entity, int part = (int)ExpressionPart.All)
        {
            // part defaults to all parts and is cast to ExpressionPart.
            _sqlAbstractSyntaxTree.DecompressExpression(entity.ExpressionInfo(), (ExpressionPart)part);
            await Task.CompletedTask;
        }

        public async Task ReverseInformationEntityAsync(InformationEntity entity, IExpressionTreeReverseTranslator translator)
        {
            // Sheets come from the stored reference fields. If none are found, the owner's sheets
            // are used instead.
            var sheets = await GetSheetAndFieldsAsync(new[] { entity.ReferenceFields });
            if (!sheets.Any())
            {
                sheets = await LoadSheetsAsync(entity);
            }
            translator.DataSheets = sheets;

            if (entity.AstPackage().Where != null || entity.AstPackage().Having != null)
            {
                var where = translator.Translate(entity.AstPackage().Where);
                var having = translator.Translate(entity.AstPackage().Having);
                // Where and having text are joined by the translator's HavingFragment only when
                // the having text is not empty.
                entity.RawFilter = string.IsNullOrEmpty(having) ? where : where + translator.HavingFragment + having;
            }
            if (entity.AstPackage().Expression is SelectScalarExpression content)
            {
                entity.RawContent = translator.Translate(content.Expression);
            }
            foreach (var column in entity.Columns ?? new List<InformationFieldEntity>())
            {
                // A column without a scalar select expression gets empty raw text.
                column.RawExpression = column.AstPackage().Expression is SelectScalarExpression expression ? translator.Translate(expression.Expression) : string.Empty;
            }
        }

        /// <summary>
        /// Returns null on success, or a localized error for the first expression that fails to
        /// parse or resolve. Content that does not parse as an expression is sent as plain text.
        /// </summary>
        public async Task<string> ParseEntityAsync(InformationEntity entity)
        {
            var templates = await LoadSheetsAsync(entity);
            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(templates);
            entity.WithAttribute(context);
            string error;

            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                var text = entity.Filter.Trim(' ', '\t', '\r', '\n');
                // The split is made at the first "having" anywhere in the text, matched
                // case-insensitively. For example, "a > 1 having count(*) > 2" gives the filter "a
                // > 1" and the having part "having count(*) > 2", which keeps the keyword.
                var idx = text.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                var filter = idx != -1 ? text.Substring(0, idx).TrimEnd(' ', '\t', '\r', '\n') : text;
                var having = idx != -1 ? text.Substring(idx) : string.Empty;
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    var ast = _sqlAbstractSyntaxTree.Parser.Parse(filter, 2, _logger);
                    if (ast == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                    }
                    // A non-null report from the resolver's result means an unknown identifier. It
                    // stops parsing with a localized error naming the expression.
                    if ((error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(_sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(ast)))) != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", error);
                    }
                    entity.AstPackage().Where = ast;
                }
                if (!string.IsNullOrWhiteSpace(having))
                {
                    var ast = _sqlAbstractSyntaxTree.Parser.Parse(having, 2, _logger);
                    if (ast == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "Having表达式");
                    }
                    if ((error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(_sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(ast)))) != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "Having表达式", error);
                    }
                    entity.AstPackage().Having = ast;
                }
            }

            if (!string.IsNullOrWhiteSpace(entity.Content))
            {
                var ast = _sqlAbstractSyntaxTree.Parser.Parse(entity.Content, p => p.select_list_elem(), _logger);
                // Unlike the filter and column expressions, content that fails to parse or resolve
                // returns no error; Expression is simply not set.
                if (ast != null && _sqlAbstractSyntaxTree.ReportUnknownIdentifier(_sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(ast))) == null)
                {
                    entity.AstPackage().Expression = ast;
                }
            }

            var columns = entity.Columns ?? new List<InformationFieldEntity>();
            for (var idx = 0; idx < columns.Count; idx++)
            {
                var column = columns[idx];
                // Columns with empty text are skipped and keep whatever AST their package already
                // held.
                if (string.IsNullOrEmpty(column.Expression))
                {
                    continue;
                }
                var ast = _sqlAbstractSyntaxTree.Parser.Parse(column.Expression, p => p.select_list_elem(), _logger);
                if (ast == null)
                {
                    // idx + 1 gives a 1-based column position in the message.
                    return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{idx + 1}个输出表达式");
                }
                if ((error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(_sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(ast)))) != null)
                {
                    return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{idx + 1}个输出表达式", error);
                }
                column.AstPackage().Expression = ast;
            }

            // The query is built only after every part succeeded. An early return leaves Query
            // unchanged, although parts parsed before the failure are already stored in the
            // package.
            entity.AstPackage().Query = _sqlAbstractSyntaxTree.BuildQueryExpression(entity);
            return null;
        }

        public async Task CompressEntityAsync(InformationEntity entity)
        {
            // ReferenceFields is recomputed only when Query is an SqlFragment; otherwise it keeps
            // its earlier value.
            if (entity.AstPackage().Query is SqlFragment fragment)
            {
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(fragment);
            }
            _sqlAbstractSyntaxTree.CompressExpression(entity.ExpressionInfo(), ExpressionPart.All);
            await Task.CompletedTask;
        }

        public async Task<string> CheckInformationEntityAstCommandAsync(InformationEntity entity, UserContext profile)
        {
            // The context is the one attached by ParseEntityAsync or
            // ExecuteInformationEntityAstAsync through WithAttribute.
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, "expContext");
            string error = null;
            try
            {
                // Runs the query once with record id 0. Any exception becomes a localized error
                // string instead of being thrown.
                await QueryAsync(entity, expContext, 0);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check information command");
                error = _localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }
            return error;
        }

        /// <summary>
        /// Runs the stored query for the work scope's record and sends one message per receiver
        /// and result row.
        /// </summary>
        public async Task ExecuteInformationEntityAstAsync(InformationEntity entity, IWorkScope workScope)
        {
            // Only the master part is decompressed before the query runs.
            _sqlAbstractSyntaxTree.DecompressExpression(entity.ExpressionInfo(), ExpressionPart.Master);
            var templates = await LoadSheetsAsync(entity);
            var expContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(templates);
            entity.WithAttribute(expContext);
            var recordId = workScope.WorkContextProvider.RecordId;
            var table = await QueryAsync(entity, expContext, recordId);
            foreach (DataRow row in table.Rows)
            {
                // The first column of each row is the message text.
                var content = Convert.ToString(row[0]);
                // With ReceiverType 2 and at least two columns, the second column holds one
                // receiver id per row; for example, the row ("Hi", 12) sends only to user 12.
                // Otherwise every row goes to the fixed receiver list.
                var receivers = entity.ReceiverType == 2 && table.Columns.Count > 1
                    ? new List<int> { Convert.ToInt32(row[1]) }
                    : ParseReceivers(entity.Receiver);
                await SendAsync(entity, workScope, content, receivers);
            }
        }

        /// <summary>
        /// Without a stored query the content is sent as it stands to the listed receivers.
        /// </summary>
        public async Task ExecuteInformationEntityAsync(InformationEntity entity, IWorkScope workScope)
        {
            await SendAsync(entity, workScope, entity.Content, ParseReceivers(entity.Receiver));
        }

        private async Task SendAsync(InformationEntity entity, IWorkScope workScope, string content, IList<int> receivers)
        {
            var context = workScope.DbContextService;
            // Receivers are narrowed to existing user ids. Because the query returns each user
            // once, a duplicate id in the list still yields one message.
            var users = await context.Set<UserEntity>().Where(e => receivers.Contains(e.Id)).Select(e => e.Id).ToListAsync();
            // The sender is 0 when there is no current user context.
            var sender = workScope.UserContextAccessor.UserContext?.Id ?? 0;
            foreach (var receiver in users)
            {
                context.Set<MessageEntity>().Add(new MessageEntity
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Receiver = receiver,
                    Sender = sender,
                    Content = content,
                    SendTime = DateTime.Now,
                    TemplateId = entity.Owner,
                    RecordId = workScope.WorkContextProvider.RecordId,
                    InformationId = entity.Id,
                    TargetMode = entity.TargetMode,
                    Type = InformationMessageType,
                    Status = NotificationConsts.States.New,
                });
            }
            // Saves on the work scope's context, not on this repository's CurrentContext.
            await context.SaveChangesAsync();
        }

        private static IList<int> ParseReceivers(string receiver)
        {
            // Non-numeric parts become 0 and are dropped with any non-positive id; null gives an
            // empty list, and duplicates are kept. For example, " 3, x,,7,-1" gives [3, 7].
            return (receiver ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(e => int.TryParse(e.Trim(), out var id) ? id : 0).Where(e => e > 0).ToList();
        }

        private async Task<DataTable> QueryAsync(InformationEntity entity, ExpressionContext expContext, int recordId)
        {
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, "select");
            expContext.WithOption(new ExpressionContextOption(false, false, false));
            // The record id reaches the translation through this plugin, which must be added
            // before Translate runs.
            expContext.WithTranslatorPlugin(new ExpressionVariableTranslator(recordId));
            _sqlAbstractSyntaxTree.Translator.Translate(select.QueryExpression, expContext);
            var dataTable = new DataTable();
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                // Each command parameter name is mapped to the same ParameterValueProvider object.
                var parameters = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                // Dependencies are prepared after the command is built and before it runs. Cleanup
                // runs in finally even when execution fails, and the exception still reaches the
                // caller.
                await expContext.PrepareCommandDependencies(recordId, null);
                using var dataReader = await command.ExecuteReaderAsync(parameters);
                dataTable.Load(dataReader.DbDataReader);
            }
            finally
            {
                await expContext.CleanupCommandDependencies();
            }
            return dataTable;
        }

        /// <summary>
        /// Loads the owner's sheets and fields, including FieldLength and Scale for each field.
        /// </summary>
        private Task<IList<DataSheetEntity>> LoadSheetsAsync(InformationEntity entity)
        {
            return GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner, e => new DataSheetEntity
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
