/*
 * Stores and loads warning records, each with child field, source and relation rows linked by
 * Owner, and turns their text expressions into SQL syntax trees that can be run against the
 * database. ParseEntityAsync parses filter, output and join text against the source sheets, builds
 * the full select tree and keeps the expression context on the entity;
 * InvokeWarningExpressionAsync and CheckWarningEntityAstCommandAsync read that context back, so
 * parsing must come first. CompressEntityAsync packs the trees into binary columns,
 * DecompressEntityAsync restores them by part bits, and ReverseWarningEntityAsync renders them
 * back to text. Ids come from one generator per save, and Seq keeps warnings ordered.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Options;
using Renvevio.Request;
using Z.EntityFramework.Plus;

namespace Renvevio.Repository
{
    /// <summary>
    /// Works on CurrentContext from RepositoryBase and stages its writes through the base class's
    /// add, update and remove helpers.
    /// </summary>
    internal class WarningRepository : RepositoryBase, IWarningRepository
    {
        private readonly IPropertyMappingContainer _mappingContainer;
        private readonly ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;
        private readonly IStringLocalizer _localizer;
        private readonly INotificationHubProxy _hubProxy;
 
        /// <summary>
        /// Shared by CompressEntityAsync and DecompressEntityAsync. It is started and stopped but
        /// never reset, so elapsed time accumulates across calls. Each method therefore measures
        /// cost as the difference from the reading it takes at its own start.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();

        public WarningRepository(ILogger<WarningRepository> logger, IDbContextProvider provider, IPropertyMappingContainer mappingContainer,
            ISqlAbstractSyntaxTree sqlAbstractSyntaxTree, IStringLocalizer localizer, INotificationHubProxy hubProxy) :
            base(logger, provider)
        {
            _mappingContainer = mappingContainer;
            _sqlAbstractSyntaxTree = sqlAbstractSyntaxTree;
            _localizer = localizer;
            _hubProxy = hubProxy;
        }

        /// <summary>
        /// Loads one warning, then loads its columns, sources and relations in three further
        /// queries filtered by Owner. With tracking false every query uses AsNoTracking, so the
        /// returned graph is detached and edits need Update to be persisted.
        /// </summary>
        public async Task<WarningEntity> GetWarning(int id, bool tracking = false)
        {
            var query = CurrentContext.Set<WarningEntity>().AsQueryable();
            if (tracking == false)
            {
                query = query.AsNoTracking();
            }
            var entity = await query.Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity == null)
            {
                return null;
            }

            var columns = CurrentContext.Set<WarningFieldEntity>().AsQueryable();
            if (tracking == false)
            {
                columns = columns.AsNoTracking();
            }

            // When no warning has this id, null has already been returned above.
            entity.Columns = await columns.Where(e => e.Owner == id).ToListAsync();

            var sources = CurrentContext.Set<WarningSourceEntity>().AsQueryable();

            if (tracking == false)
            {
                sources = sources.AsNoTracking();
            }

            entity.Sources = await sources.Where(e => e.Owner == id).ToListAsync();

            var conditions = CurrentContext.Set<WarningSourceRelationEntity>().AsQueryable();
            if (tracking == false)
            {
                conditions = conditions.AsNoTracking();
            }
            entity.Relations = await conditions.Where(e => e.Owner == id).ToListAsync();

            return entity;
        }

        /// <summary>
        /// Assigns ids to the warning and to every child, sets each child's Owner, stages them all,
        /// and places the new warning after all others by Seq.
        /// </summary>
        public async Task AddWarning(WarningEntity entity)
        {
            // Counts the ids this save draws: one for the warning plus one per child. With 2
            // columns, 1 source and no relations the range is 4, which matches one NextAsync call
            // and three Next calls below.
            var range = 1;
            if (entity.Columns != null)
            {
                range += entity.Columns.Count;
            }
            if (entity.Sources != null)
            {
                range += entity.Sources.Count;
            }
            if (entity.Relations != null)
            {
                range += entity.Relations.Count;
            }
            var idGen = CreateGenerator<WarningEntity>(range);

            // The warning's id is drawn first because each child's Owner is set to it below.
            entity.Id = await idGen.NextAsync();
            if (entity.Columns != null && entity.Columns.Any())
            {
                // All with a lambda that always returns true is used only to visit every element,
                // so each child gets the next id and the owner id in list order.
                entity.Columns.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(entity.Columns);
            }
            if (entity.Sources != null && entity.Sources.Any())
            {
                entity.Sources.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(entity.Sources);
            }
            if (entity.Relations != null && entity.Relations.Any())
            {
                entity.Relations.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(entity.Relations);
            }

            // Casting Seq to int? makes MaxAsync return null on an empty table instead of
            // throwing. Null becomes -1, so the first warning gets Seq 0; otherwise a new warning
            // gets the current maximum plus one.
            entity.Seq = await CurrentContext.Set<WarningEntity>().MaxAsync(e => (int?)e.Seq) ?? -1;
            entity.Seq += 1;
            await AddAsync(entity);
        }

        /// <summary>
        /// Stages removal of the warning, its Warning-type messages and the children held in its
        /// collections. Only children present in those collections are removed, so the entity
        /// should be loaded with them, as GetWarning does.
        /// </summary>
        public async Task DeleteWarning(WarningEntity entity)
        {
            var anchors = CurrentContext.Set<MessageEntity>().AsQueryable();
            anchors = anchors.Where(e => e.Type == NotificationConsts.Types.Warning && e.RecordId == entity.Id);
            // Messages are removed through stubs that carry only Id, so their other columns are
            // never read.
            RemoveRange(anchors.Select(e => new MessageEntity { Id = e.Id }));

            RemoveRange(entity.Columns);
            RemoveRange(entity.Sources);
            RemoveRange(entity.Relations);
            
            Remove(entity);

            _logger.LogInformation($"delete 1 entity {typeof(WarningEntity)},identity = {entity.Id}");
            await Task.CompletedTask;
        }

        /// <summary>
        /// Reconciles each child collection with the database. Stored ids missing from the
        /// submitted list are deleted, submitted children whose id is stored are updated, and
        /// children with Id 0 get new ids and are added. For example, stored fields 4, 5, 6 and
        /// submitted 5, 6 plus one new field: 4 is deleted, 5 and 6 are updated, one is added. A
        /// submitted non-zero id that isn't stored falls into none of these groups.
        /// </summary>
        public async Task UpdateWarning(WarningEntity entity)
        {
            // The new-child count must be taken before any ids are assigned, since assignment
            // replaces the zero ids it counts.
            var range = 0;
            range += entity.Columns.Count(e => e.Id == 0);
            range += entity.Sources.Count(e => e.Id == 0);
            range += entity.Relations.Count(e => e.Id == 0);
            var idGen = CreateGenerator<WarningEntity>(range);

            // Only ids are read, so no stored row is tracked before the stubs and submitted
            // children are attached.
            var originFields = await CurrentContext.Set<WarningFieldEntity>().AsQueryable().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            var delFields = originFields.Except(entity.Columns.Where(e => e.Id != 0).Select(e => e.Id));
            // Deletions use stub entities holding only Id.
            RemoveRange(delFields.Select(id => new WarningFieldEntity { Id = id }));

            var updFields = entity.Columns.Where(e => originFields.Contains(e.Id));
            UpdateRange(updFields);

            // ToList fixes the set of new fields before their ids change. A lazy Where on Id == 0
            // would yield nothing on the second pass in AddRangeAsync.
            var addFields = entity.Columns.Where(e => e.Id == 0).ToList();
            if (addFields.Any())
            {
                addFields.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(addFields);
            }

            // Sources follow the same delete, update and add sequence as fields.
            var originSources = await CurrentContext.Set<WarningSourceEntity>().AsQueryable().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            var old = originSources.Except(entity.Sources.Where(e => e.Id != 0).Select(e => e.Id));
            RemoveRange(old.Select(id => new WarningSourceEntity { Id = id }));

            var updSources = entity.Sources.Where(e => originSources.Contains(e.Id));
            UpdateRange(updSources);

            var addSources = entity.Sources.Where(e => e.Id == 0).ToList();
            if (addSources.Any())
            {
                addSources.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(addSources);
            }

            // Relations follow the same delete, update and add sequence.
            var originRelations = await CurrentContext.Set<WarningSourceRelationEntity>().AsQueryable().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            var olds = originRelations.Except(entity.Relations.Where(e => e.Id != 0).Select(e => e.Id));
            RemoveRange(olds.Select(id => new WarningSourceRelationEntity { Id = id }));

            var updRelations = entity.Relations.Where(e => originRelations.Contains(e.Id));
            UpdateRange(updRelations);

            var addRelations = entity.Relations.Where(e => e.Id == 0).ToList();
            if (addRelations.Any())
            {
                addRelations.All(e => { e.Id = idGen.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(addRelations);
            }

            // Creator and CreateDate are marked unmodified, so an update never overwrites who
            // created the warning or when.
            var updateEntityEntry = Update(entity);
            updateEntityEntry.Property(e => e.Creator).IsModified = false;
            updateEntityEntry.Property(e => e.CreateDate).IsModified = false;
        }

        /// <summary>
        /// Moves the warning to position entity.Seq and renumbers all other warnings 0, 1, 2 and so
        /// on in their current order, leaving that slot free. With others A, B, C and target 1: A
        /// gets 0, the counter skips 1, B gets 2, C gets 3, and the warning keeps 1. A negative
        /// target becomes 0. A target past the end is pulled back to the count of others, so 10
        /// with three others becomes 3.
        /// </summary>
        public async Task UpdateWarningSeq(WarningEntity entity)
        {
            // Other warnings are read as Id and Seq only. Each record's Seq is then flagged as
            // modified through Entry, so only that column is marked for writing.
            var records = await CurrentContext.Set<WarningEntity>().AsQueryable().Where(e => e.Id != entity.Id).OrderBy(e => e.Seq).Select(e => new WarningEntity { Id = e.Id, Seq = e.Seq }).ToListAsync();
            var idx = 0;
            entity.Seq = Math.Max(0, entity.Seq);
            foreach (var record in records)
            {
                if(idx == entity.Seq)
                {
                    idx++;
                }
                record.Seq = idx++;

                CurrentContext.Entry(record).Property(e => e.Seq).IsModified = true;
            }

            entity.Seq = Math.Min(idx, entity.Seq);
            CurrentContext.Entry(entity).Property(e => e.Seq).IsModified = true;
        }

        /// <summary>
        /// Saves the whole warning. When State is false, it first stages removal of the warning's
        /// Warning-type messages.
        /// </summary>
        public async Task PatchWarning(WarningEntity entity)
        {
            if (entity.State == false)
            {
                var anchors = CurrentContext.Set<MessageEntity>().AsQueryable();
                anchors = anchors.Where(e => e.Type == NotificationConsts.Types.Warning && e.RecordId == entity.Id);
                RemoveRange(anchors.Select(e => new MessageEntity { Id = e.Id }));
            }
            Update(entity);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns one page of warnings ordered by Seq, together with a count of all matches. The
        /// filter is a case-insensitive substring match on Name, and warnings without a name never
        /// match it.
        /// </summary>
        public async Task<PagingResult<WarningEntity>> GetWarningList(WarningPagingRequest request)
        {
            var query = CurrentContext.Set<WarningEntity>().AsQueryable();

            if (!string.IsNullOrEmpty(request.Filter))
            {
                var name = request.Filter.ToLower();
                query = query.Where(e => e.Name != null && e.Name.ToLower().Contains(name));
            }

            // The total is counted before ordering and paging, so it covers every match rather
            // than just the page.
            var totalCount = await query.CountAsync();

            query = query.OrderBy(e => e.Seq);

            // Page size is capped at NotificationConsts.MaxCountInPage. When the index or size is
            // zero or negative, the first page at that cap is returned instead.
            if (request.PageIndex > 0 && request.PageSize > 0)
            {
                query = query.PagingQuery(request.PageIndex, Math.Min(NotificationConsts.MaxCountInPage, request.PageSize)); 
            }
            else
            {
                query = query.PagingQuery(1, NotificationConsts.MaxCountInPage);
            }

            query = query.AsNoTracking();
            var result = await query.ToListAsync();

            return new PagingResult<WarningEntity>(request, totalCount, result);
        }

        /// <summary>
        /// Parses the warning's filter, output expressions and join conditions against the sheets
        /// of its sources, then builds the FROM clause and the full select tree and stores them in
        /// the entity's AST package. Returns null on success, or a localized message for the first
        /// expression that fails to parse or names an unknown identifier. No later expression is
        /// parsed after such a failure.
        /// </summary>
        public async Task<string> ParseEntityAsync(WarningEntity entity)
        {
            var stopwatch = Stopwatch.StartNew();
            var timestart = stopwatch.ElapsedMilliseconds;

            // Source table ids limit which sheet definitions are loaded and which ones go into the
            // FROM clause.
            var limit = entity.Sources.Select(e => e.TableId).ToList();

            Expression<Func<DataSheetEntity, DataSheetEntity>> selector = e =>
            new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };

            Expression<Func<DataFieldEntity, DataFieldEntity>> inner = e =>
            new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                FieldLength = e.FieldLength,
                Scale = e.Scale,
                NormalizedId = e.NormalizedId
            };

            var templates = await GetTemplateSheetAndFieldsAsync(e => limit.Contains(e.Id), selector, inner, true);

            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(templates);

            // The context is attached to the entity here; InvokeWarningExpressionAsync and
            // CheckWarningEntityAstCommandAsync read it back with Attribute<ExpressionContext>.
            entity.WithAttribute(context);

            var cost = stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation("Prepare datasheets data of context finished, count=[{0}],timecost=[{1}ms]", templates.Count, cost);

            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                string error;
                var filter = string.Empty;
                var having = string.Empty;
                entity.Filter = entity.Filter.Trim(' ', '\t', '\r', '\n');
                // The first case-insensitive occurrence of having splits the filter. For a > 1
                // HAVING count(*) > 2, the where part is a > 1 and the having part keeps its
                // keyword, HAVING count(*) > 2.
                var idx = entity.Filter.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                if (idx != -1)
                {
                    filter = idx > -1 ? entity.Filter.Substring(0, idx).TrimEnd(' ', '\t', '\r', '\n') : entity.Filter;
                    having = idx > -1 ? entity.Filter.Substring(idx) : string.Empty;
                }
                else
                {
                    filter = entity.Filter;
                }

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // Each parsed tree is resolved against the context, and any identifier the
                    // resolver couldn't match is reported as an error before the tree is kept.
                    var astFilter = _sqlAbstractSyntaxTree.Parser.Parse(filter, 2, _logger);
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
                if (!string.IsNullOrWhiteSpace(having))
                {
                    var astHaving = _sqlAbstractSyntaxTree.Parser.Parse(having, 2, _logger);
                    if (astHaving == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "Having表达式");
                    }

                    var result = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(astHaving));
                    if ((error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(result)) != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "Having表达式", error);
                    }

                    entity.AstPackage().Having = astHaving;
                }
            }

            // Outputs are parsed with the select_list_elem grammar rule rather than the rule used
            // for conditions. Error messages number them from 1, and empty expressions are
            // skipped.
            for (var idx = 0; idx < entity.Columns.Count; idx++)
            {
                var output = entity.Columns[idx];
                if (!string.IsNullOrEmpty(output.Expression))
                {
                    var astSelection = _sqlAbstractSyntaxTree.Parser.Parse(output.Expression, p => p.select_list_elem(), _logger);
                    if (astSelection == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{idx + 1}个输出表达式");
                    }

                    var result = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(astSelection));
                    string error;
                    if ((error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(result)) != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{idx + 1}个输出表达式", error);
                    }

                    output.AstPackage().Expression = astSelection;
                }
            }

            // Join conditions are parsed with the same rule as the filter; empty ones are skipped
            // and keep no tree.
            for (var idx = 0; idx < entity.Relations.Count; idx++)
            {
                var condition = entity.Relations[idx];
                if (!string.IsNullOrEmpty(condition.Condition))
                {
                    var join = _sqlAbstractSyntaxTree.Parser.Parse(condition.Condition, 2, _logger);
                    if (join == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{idx + 1}个表联合条件");
                    }

                    var result = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(join));
                    string error;
                    if ((error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(result)) != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{idx + 1}个表联合条件", error);
                    }

                    condition.AstPackage().Condition = join;
                }
            }

            cost = stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse expressions finished, timecost=[{cost}ms]");

            // The FROM clause is built from copies of the relations and sources, the sheets of the
            // source tables, and the warning's id.
            entity.AstPackage().From = _sqlAbstractSyntaxTree.BuildFromExpression(new List<TableRelationEntity>(entity.Relations), new List<TableSourceEntity>(entity.Sources), templates.Where(e => limit.Contains(e.Id)).ToList(), entity.Id);

            var select = _sqlAbstractSyntaxTree.BuildQueryExpression(entity);
            // When the query is a plain specification, a GROUP BY clause is generated from its
            // contents and set on it.
            if (select.QueryExpression is QuerySpecification cs)
            {
                cs.GroupByClause = _sqlAbstractSyntaxTree.GenerateGroupby(cs);
            }
            entity.AstPackage().Query = select;

            cost = stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse entity finished, timecost=[{cost}ms]");

            return null;
        }
       

        /// <summary>
        /// Runs the parsed query as a COUNT(*). When it finds rows, it replaces the warning's
        /// messages with a new one for each listed receiver and notifies them through the hub.
        /// Returns the number of messages staged; any failure while running is logged and yields
        /// the count reached so far. Needs ParseEntityAsync to have set the query and the context.
        /// </summary>
        public async Task<int> InvokeWarningExpressionAsync(WarningEntity entity, UserContext profile)
        {
            // 构造命令
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, "select");
            var query = select.QueryExpression as QuerySpecification;
            Check.NotNull(query, "query");
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, "expContext");

            // 清除排序要求
            expContext.WithOption(new ExpressionContextOption(false, false, false));

            // The select list is replaced in the entity's stored tree itself and the ORDER BY is
            // dropped. Nothing restores them afterwards, so the tree keeps the count form.
            query.SelectElements.Clear();
            var scalar = new SelectScalarExpression();
            var funcationCall = new FunctionCall
            {
                FunctionId = (int)Zennemex.Renvevio.Sql.SqlFunctionType.Count,
                FunctionName = new Identifier { Value = "COUNT" },
                Parameters = new List<ScalarExpression>
                {
                    new StringLiteral{Value="*" }
                }
            };
            scalar.Expression = funcationCall;
            query.SelectElements.Add(scalar);
            query.OrderByClause = null;

            _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);

            var dt = new DataTable();

            var msgNum = 0;
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                // Each command parameter name is mapped to the context's ParameterValueProvider
                // object.
                var parameters = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                var value = await command.ExecuteScalarAsync(parameters);
                // Only a null result or an int below 1 ends the run with 0; any other result goes
                // on to regenerate messages.
                if (value != null)
                {
                    if (value is int v && v < 1)
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }

                // 重新生成消息
                await CurrentContext.Set<MessageEntity>().AsQueryable().Where(e => e.Type == NotificationConsts.Types.Warning && e.RecordId == entity.Id).DeleteAsync();

                // Existing messages were already deleted directly in the database by the batch
                // DeleteAsync above, before receivers are parsed. Receiver is a comma list of user
                // ids: ' 3, 5,,7 ,' trims to '3, 5,,7' and yields 3, 5 and 7. An entry that isn't
                // a number throws, which the catch logs, and the method then returns 0.
                var receiver = entity.Receiver.Trim(' ', ',').Split(',', StringSplitOptions.RemoveEmptyEntries).Where(s => !string.IsNullOrWhiteSpace(s)).Select(int.Parse).ToList();
                // Only ids that match a stored user receive a message.
                var rcvs = await CurrentContext.Set<UserEntity>().AsQueryable().Where(e => receiver.Contains(e.Id)).Select(e => new UserEntity { Id = e.Id }).ToListAsync();

                if (rcvs.Any())
                {
                    var content = entity.Message;
                    var expression = command.CommandText;
                    foreach (var r in rcvs)
                    {
                        // Each message is added to the context's set but not saved here; its
                        // Expression is the SQL text of the count command.
                        var m = new MessageEntity()
                        {
                            Receiver = r.Id,
                            Sender = profile.Id,
                            Content = content,
                            Expression = expression,
                            SendTime = DateTime.Now,
                            TemplateId = 0,
                            RecordId = entity.Id,
                            Type = NotificationConsts.Types.Warning,
                            Status = NotificationConsts.States.New,
                        };
                        CurrentContext.Set<MessageEntity>().Add(m);
                        msgNum++;
                    }


                    // The hub is told about all receivers in one call, keyed by the caller's
                    // Solution.
                    await _hubProxy.SendNewWarningNotify(profile.Solution,rcvs.Select(e=>e.Id));

                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to execute warning command");
            }

            return msgNum;
        }

        /// <summary>
        /// Restores the trees that CompressEntityAsync stored, choosing parts by bit: 1 query, 2
        /// filter, 4 columns, 8 relations. For example, part 5 restores the query and the column
        /// expressions. A part whose stored data is null is left alone.
        /// </summary>
        public async Task DecompressEntityAsync(WarningEntity entity, int part)
        {
            _stopwatch.Start();
            var timestart = _stopwatch.ElapsedMilliseconds;
            if ((part & 0x0001) != 0 && entity.AstQuery != null)
            {
                var query = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<StatementList>(entity.AstQuery);
                // Only the first statement of the stored list is used, matching the single
                // statement written by CompressEntityAsync.
                entity.AstPackage().Query = query?.Statements?.FirstOrDefault();

                var cost = _stopwatch.ElapsedMilliseconds - timestart;
                _logger.LogInformation($"Decompress query object finished, timecost=[{cost}ms]");
            }

            if ((part & 0x0002) != 0 && entity.AstFilter != null)
            {
                var filter = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(entity.AstFilter);
                entity.AstPackage().Where = filter.Where;
                entity.AstPackage().Having = filter.Having;

                var cost = _stopwatch.ElapsedMilliseconds - timestart;
                _logger.LogInformation($"Decompress filter object finished, timecost=[{cost}ms]");
            }

            if ((part & 0x0004) != 0 && entity.Columns != null)
            {
                foreach (var output in entity.Columns.Where(e => e.AstExpression != null))
                {
                    var expression = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(output.AstExpression);
                    output.AstPackage().Expression = expression.Fragment;
                }

                var cost = _stopwatch.ElapsedMilliseconds - timestart;
                _logger.LogInformation($"Decompress columns object finished, timecost=[{cost}ms]");
            }

            if ((part & 0x0008) != 0 && entity.Relations != null)
            {
                foreach (var relation in entity.Relations.Where(e => e.AstCondition != null))
                {
                    var condition = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(relation.AstCondition);
                    relation.AstPackage().Condition = condition.Where;
                }

                var cost = _stopwatch.ElapsedMilliseconds - timestart;
                _logger.LogInformation($"Decompress relation object finished, timecost=[{cost}ms]");
            }

            _stopwatch.Stop();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Turns the warning's trees back into text, using sheet definitions for the names: the
        /// filter into RawFilter, each output into RawExpression and each relation into
        /// RawCondition. Sheets come from the stored ReferenceFields or, when those give none, from
        /// the source tables.
        /// </summary>
        public async Task ReverseWarningEntityAsync(WarningEntity entity, IExpressionTreeReverseTranslator translator)
        {
            Expression<Func<DataSheetEntity, DataSheetEntity>> selector = e =>
            new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };

            Expression<Func<DataFieldEntity, DataFieldEntity>> inner = e =>
            new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId
            };
            var sheets = await GetSheetAndFieldsAsync(new[] { entity.ReferenceFields });
            if (!sheets.Any())
            {
                var limit = entity.Sources.Select(e => e.TableId).ToList();
                sheets = await GetTemplateSheetAndFieldsAsync(e => limit.Contains(e.Id), selector, inner, true);
            }

            translator.DataSheets = sheets;

            if (entity.AstPackage().Where != null || entity.AstPackage().Having != null)
            {
                var where = translator.Translate(entity.AstPackage().Where);
                var having = translator.Translate(entity.AstPackage().Having);
                // When there is a having part, the translator's HavingFragment is placed between
                // the where text and the having text; otherwise RawFilter is the where text alone.
                if (!string.IsNullOrEmpty(having))
                {
                    entity.RawFilter = where + translator.HavingFragment + having;
                }
                else
                {
                    entity.RawFilter = where;
                }
            }

            foreach (var output in entity.Columns)
            {
                // Only scalar select elements are translated; any other output, including one with
                // no tree, gets an empty string.
                if (output.AstPackage().Expression is SelectScalarExpression expression)
                {
                    output.RawExpression = translator.Translate(expression.Expression);
                }
                else
                {
                    output.RawExpression = string.Empty;
                }
            }

            foreach (var relation in entity.Relations)
            {
                if (relation.AstPackage().Condition is BooleanExpression expression)
                {
                    relation.RawCondition = translator.Translate(expression);
                }
                else
                {
                    relation.RawCondition = string.Empty;
                }
            }
        }

        /// <summary>
        /// Packs the warning's trees into binary columns, mirroring DecompressEntityAsync. The
        /// query is wrapped in a one-statement list, where and having are stored together, and each
        /// column fragment and relation condition is stored on its own. ReferenceFields is
        /// extracted from the query first, and ReverseWarningEntityAsync later uses it to find
        /// sheets.
        /// </summary>
        public async Task CompressEntityAsync(WarningEntity entity)
        {
            if (entity.AstPackage().Query is SqlFragment fragment)
            {
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(fragment);
            }

            _stopwatch.Start();
            var timestart = _stopwatch.ElapsedMilliseconds;
            if (entity.AstPackage().Query is SqlStatement statement)
            {
                var summary = new StatementList();
                summary.Statements.Add(statement);

                entity.AstQuery = _sqlAbstractSyntaxTree.CompressToXmlBinary(summary);

                var cost = _stopwatch.ElapsedMilliseconds - timestart;
                _logger.LogInformation($"Compress query object finished, timecost=[{cost}ms]");
            }

            if (entity.AstPackage().Where != null || entity.AstPackage().Having != null)
            {
                // Where and Having are cast to BooleanExpression, so any other node type there
                // throws.
                var filter = new SqlExpressions
                {
                    Where = (BooleanExpression)entity.AstPackage().Where,
                    Having = (BooleanExpression)entity.AstPackage().Having,
                };
                entity.AstFilter = _sqlAbstractSyntaxTree.CompressToXmlBinary(filter);

                var cost = _stopwatch.ElapsedMilliseconds - timestart;
                _logger.LogInformation($"Compress filter object finished, timecost=[{cost}ms]");
            }

            if (entity.Columns != null)
            {
                // Columns and relations without a tree of the expected type keep whatever binary
                // value they already had.
                foreach (var output in entity.Columns.Where(e => e.AstPackage().Expression is SqlFragment))
                {
                    var fragmentWrapper = new SqlExpressions { Fragment = (SqlFragment)output.AstPackage().Expression };
                    output.AstExpression = _sqlAbstractSyntaxTree.CompressToXmlBinary(fragmentWrapper);
                }

                var cost = _stopwatch.ElapsedMilliseconds - timestart;
                _logger.LogInformation($"Compress columns object finished, timecost=[{cost}ms]");
            }

            if (entity.Relations != null)
            {
                foreach (var relation in entity.Relations.Where(e => e.AstPackage().Condition is BooleanExpression))
                {
                    var condition = new SqlExpressions { Where = (BooleanExpression)relation.AstPackage().Condition };
                    relation.AstCondition = _sqlAbstractSyntaxTree.CompressToXmlBinary(condition);
                }

                var cost = _stopwatch.ElapsedMilliseconds - timestart;
                _logger.LogInformation($"Compress relation object finished, timecost=[{cost}ms]");
            }
            _stopwatch.Stop();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Test-runs the parsed query for one row to see whether the database accepts it. Returns
        /// null on success, or a localized message built from the exception text.
        /// </summary>
        public async Task<string> CheckWarningEntityAstCommandAsync(WarningEntity entity, UserContext profile)
        {
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, "select");
            var query = select.QueryExpression as QuerySpecification;
            Check.NotNull(query, "query");
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, "expContext");

            var oldPagination = query.OffsetClause;
            var oldOrderBy = query.OrderByClause;

            // ORDER BY 1 sorts by the first output column, and OFFSET 0 FETCH 1 limits the trial
            // to a single row. The original clauses are put back in finally, so the stored tree is
            // left as it was even when the command fails.
            query.OrderByClause = new OrderByClause
            {
                OrderByElements = new List<ExpressionWithSortOrder>
                {
                    new ExpressionWithSortOrder{Expression = new IntegerLiteral{Value="1"} }
                }
            };
            query.OffsetClause = new OffsetClause
            {
                OffsetExpression = new IntegerLiteral { Value = "0" },
                FetchExpression = new IntegerLiteral { Value = "1" }
            };

            _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);
            string error = null;
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                var parameters = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                using var dataReader = await command.ExecuteReaderAsync(parameters);
                // Reading one row is enough to surface errors raised while the query runs.
                await dataReader.ReadAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check warning command");
                error = _localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }
            finally
            {
                query.OffsetClause = oldPagination;
                query.OrderByClause = oldOrderBy;
            }
            return error;
        }

        /// <summary>
        /// Passes the raw filter and every relation's and column's raw text through
        /// RemoveHtmlLabel; null or empty collections are skipped.
        /// </summary>
        public void FormatEntityOutput(WarningEntity entity)
        {
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
            if (entity.Relations?.Any() == true)
            {
                entity.Relations.All(e =>
                {
                    e.RawCondition = RemoveHtmlLabel(e.RawCondition);
                    return true;
                });
            }
            if (entity.Columns?.Any() == true)
            {
                entity.Columns.All(e =>
                {
                    e.RawExpression = RemoveHtmlLabel(e.RawExpression);
                    return true;
                });
            }

        }

        /// <summary>
        /// Runs the stored query unchanged and returns its rows as a DataTable. It uses a fresh
        /// expression context built from the source sheets rather than the one kept on the entity.
        /// When the command fails, the error is logged and an empty table is returned.
        /// </summary>
        public async Task<DataTable> GetWarningEntityAstOutputAsync(WarningEntity entity, WarningPagingRequest request, UserContext profile)
        {
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, "select");
            var query = select.QueryExpression as QuerySpecification;
            Check.NotNull(query, "query");

            Expression<Func<DataSheetEntity, DataSheetEntity>> selector = e =>
            new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };

            Expression<Func<DataFieldEntity, DataFieldEntity>> inner = e =>
            new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId
            };

            var limit = entity.Sources.Select(e => e.TableId).ToList();
            var templates = await GetTemplateSheetAndFields(e => limit.Contains(e.Id), selector, inner, true);

            var expContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(templates).WithOption(new ExpressionContextOption(false, false, false));

            _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);
            var dataTable = new DataTable();

            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                var parameters = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                using var dataReader = await command.ExecuteReaderAsync(parameters);
                // Load reads the column schema and every remaining row from the reader.
                dataTable.Load(dataReader.DbDataReader);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to execute warning command");
            }


            return dataTable;
        }
    }
}
