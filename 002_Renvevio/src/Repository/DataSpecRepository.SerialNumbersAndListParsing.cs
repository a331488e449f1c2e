/*
 * Hands out serial codes for a numbering definition, and converts a list definition's text
 * expressions into syntax trees and back. GetSerialNumber finds or creates the active numbering
 * cycle for the current period signature. When reuse is allowed it first claims recyclable codes,
 * then advances the cycle counter in the database for whatever is still missing and builds new
 * code records. ParseEntityAsync loads the sheets and fields in scope, parses and resolves the
 * filter, having, column and join texts, stores the trees on the entity, and then builds the FROM
 * and query trees. ReverseUpdateEntityAsync turns stored trees back into raw text,
 * FormatEntityOutput strips HTML labels from that text, and CompressEntityAsync reads
 * ReferenceFields from the built query before compressing, which ReverseUpdateEntityAsync later
 * uses to load sheets.
 */
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Z.EntityFramework.Plus;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {

        /// <summary>
        /// Collects codes in two stages: recyclable codes claimed through GetSerialListAsync, then
        /// new sequence numbers drawn from the cycle counter for the shortfall against request.Num.
        /// If request.Num is zero or negative, no new codes are generated.
        /// </summary>
        public async Task<IList<DataSpecSerialSetEntity>> GetSerialNumber(DataSpecSerialEntity entity, DataSpecSerialRequest request)
        {
            var immutableNum = request.Num;
            var now = DateTime.Now;
            var utc = DateTime.UtcNow;
            var uid = request.Uid;
            // May write a generated negative id into request.RecordId, and GetSerialListAsync
            // later reads that value from the request.
            var recordId = await TryUseFakeId(request);
            // Codes and cycles are grouped by owner plus this signature, computed from local time,
            // so a new signature finds no cycle and a new one is started.
            var signature = GetSerialSignature(entity, now);
            // The predicate passed to FirstOrDefaultAsync keeps only active log rows, so this is
            // the newest active cycle for the signature.
            var numberingCycle = await EntityQuery<DataSpecSerialLogEntity>(false)
                .Where(e => e.Owner == entity.Id && e.PeriodicCode == signature)
                .OrderByDescending(e => e.CreateDate)
                .FirstOrDefaultAsync(e => e.State);
            var result = new List<DataSpecSerialSetEntity>();
            // Reuse needs the Reuse flag, and an advanced definition only qualifies when none of
            // its rules is a TimeStamp rule. Example: Reuse=true, Advanced=true with a TimeStamp
            // rule gives false.
            var canReuse = entity.Reuse && (!entity.Advanced || !entity.Rules.Any(e => e.Type == (int)SerialRuleType.TimeStamp));

            // Recycling runs only for an existing cycle. A freshly created cycle has no earlier
            // codes to recycle.
            if (numberingCycle != null && canReuse)
            {

                //pull expired serial number of current business data
                //and mark them as recyclable camps for reuse
                var reuseCondition = 0;
                // Runs the UpdateSerialSetRecycle raw command for this owner at the current UTC
                // time; the affected row count is only logged.
                var command = CurrentContext.GetService<IRawSqlCommandHelper>().CreateCommand(
                    CurrentContext.Model,
                    RawCommand.UpdateSerialSetRecycle,
                    entity.Id,
                    utc,
                    reuseCondition);
                var parameterObject = DbContextProvider.CreateParameterObject(command.ParameterValues);
                var updates = await command.RelationalCommand.ExecuteNonQueryAsync(parameterObject);
                Logger.LogInformation("AutoNumbering entity [{0}], {1} code changed from expired-occupy to recyclable", entity.Id, updates);

                //Determine the sequence numbers that can be reused,MinValue canceling condition
                DataSpecSerialSetEntity reuseSeed = null;

                // For Continuity reuse the highest occupied Seq becomes the floor, so only
                // recyclable codes above it are claimed. Otherwise int.MinValue lets any
                // recyclable Seq qualify.
                if (entity.ReuseType == (int)SerialReuseType.Continuity)
                {
                    reuseSeed = await EntityQuery<DataSpecSerialSetEntity>(false)
                    .Where(e => e.Owner == entity.Id && e.PeriodicCode == signature && e.State == (int)SerialCodeState.Occupy)
                    .OrderByDescending(e => e.Seq)
                    .FirstOrDefaultAsync();
                }

                var recyclable = await GetSerialListAsync(entity, uid, signature, reuseSeed?.Seq ?? int.MinValue, request);
                if (recyclable != null && recyclable.Any())
                {
                    result.AddRange(recyclable);
                }
                Logger.LogInformation("AutoNumbering entity [{0}], {1} code changed from recyclable to using(occupy)", entity.Id, result.Count);
            }
            else if (numberingCycle == null)
            {
                // A new cycle starts at SeqStart and is saved at once so that numberingCycle.Id
                // exists for the step command below. An existing cycle with reuse disabled skips
                // both branches and is used as it is.
                numberingCycle = new DataSpecSerialLogEntity
                {
                    Owner = entity.Id,
                    CurrentNo = entity.SeqStart,
                    PeriodicCode = signature,
                    CreateDate = now,
                    UpdateTime = utc,
                    Version = int.MinValue,
                    State = true,
                };
                await CurrentContext.Set<DataSpecSerialLogEntity>().AddAsync(numberingCycle);
                await CurrentContext.SaveChangesAsync();
            }
            if (result.Count < immutableNum)
            {
                // Only the shortfall is generated. Example: Num 5 with 2 recycled gives remaining
                // 3.
                var remaining = immutableNum - result.Count;
                var helper = CurrentContext.GetService<IRawSqlCommandHelper>();
                var command = helper.CreateCommand(
                     CurrentContext.Model,
                     RawCommand.UpdateSerialLogStep,
                     utc,
                     remaining,
                     numberingCycle.Id);
                var parameterObject = DbContextProvider.CreateParameterObject(command.ParameterValues);
                // The step command receives the cycle id and the amount to advance, and returns
                // one scalar value.
                var updatedSeq = await command.RelationalCommand.ExecuteScalarAsync(parameterObject);
                // Treats the returned value as the counter after the step, so the new block ends
                // there. Example: output 15, remaining 3 gives seq 13, and the codes use 13, 14
                // and 15.
                var seq = command.ReadOutput<int>(updatedSeq) - remaining + 1;
                var serialCode = string.Empty;
                for (var i = 0; i < remaining; i++)
                {
                    // Each code is formatted from its own sequence number and the same local
                    // timestamp used for the signature.
                    serialCode = GetSerialCode(entity, seq + i, now);
                    // New records expire 12 hours after creation and start their Version at
                    // int.MinValue.
                    var serialSet = new DataSpecSerialSetEntity
                    {
                        Owner = entity.Id,
                        SerialCode = serialCode,
                        PeriodicCode = signature,
                        Seq = seq + i,
                        State = request.State,
                        CreateDate = utc,
                        ExpiredDate = utc.AddHours(12),
                        UpateDate = utc,
                        RecordId = recordId,
                        TemplateId = request.TemplateId,
                        FieldId = request.FieldId,
                        ReuseType = entity.ReuseType,
                        UserId = uid,
                        Version = int.MinValue,
                    };
                    // Records are tracked for saving only when reuse is possible. Otherwise they
                    // are just returned, and their sequence numbers are still consumed from the
                    // counter.
                    if (canReuse) CurrentContext.Add(serialSet);
                    result.Add(serialSet);
                }
            }

            // Persists the tracked new records, together with any other pending changes in the
            // context.
            await CurrentContext.SaveChangesAsync();


            return result;
        }

        /// <summary>
        /// The codes of the overload above, handed to the profile's user; null when they can't be made.
        /// </summary>
        public async Task<List<string>> GetSerialNumber(DataSpecSerialEntity entity, DataSpecSerialRequest request, object profile)
        {
            // The user id is replaced only when the profile is a UserContext; otherwise the Uid
            // already on the request is used.
            if (profile is UserContext user)
            {
                request.Uid = user.Id;
            }
            try
            {
                // The request object is passed on and may be changed by the call (Uid above,
                // RecordId in TryUseFakeId).
                var sets = await GetSerialNumber(entity, request);
                return sets.Select(e => e.SerialCode).ToList();
            }
            catch (Exception err)
            {
                _logger.LogError(err, "failed to create new serial number of {0}-{1}", entity.Id, entity.Name);
                // Any exception, including database failures, ends here after logging.
                return default;
            }
        }

        /// <summary>
        /// Returns request.RecordId, or generates one when it is missing or int.MinValue. Generated
        /// values are forced to be non-positive: a generator value of 42 becomes -42, while 0 or a
        /// negative value stays unchanged.
        /// </summary>
        private async Task<int> TryUseFakeId(DataSpecSerialRequest request)
        {
            var recordId = request.RecordId ?? 0;
            if (!request.RecordId.HasValue || recordId == int.MinValue)
            {
                var foolGen = CreateGenerator(GeneratorIdentity.FakeReport, 1);
                var temp = await foolGen.NextAsync();
                recordId = temp > 0 ? -temp : temp;
                // Writing the value back makes later reads of request.RecordId in this request use
                // the same id.
                request.RecordId = recordId;
            }

            return recordId;
        }

        /// <summary>
        /// Claims up to request.Num recyclable codes of this owner and signature with Seq above
        /// minSeq. It uses the raw UpdateSerialSetReuse command when the helper supplies one, and
        /// an entity-by-entity fallback otherwise.
        /// </summary>
        private async Task<IList<DataSpecSerialSetEntity>> GetSerialListAsync(DataSpecSerialEntity entity, int uid, string signature,
            int minSeq, DataSpecSerialRequest request)
        {
            var utc = DateTime.UtcNow;
            // Claimed codes get a fresh 12-hour expiry from the current UTC time.
            var expiredDate = DateTime.UtcNow.AddHours(12);
            var helper = CurrentContext.GetService<IRawSqlCommandHelper>();
            var command = helper.CreateCommand(
                 CurrentContext.Model,
                 RawCommand.UpdateSerialSetReuse,
                 entity.Id,
                 signature,
                 minSeq,
                 (int)SerialCodeState.Recyclable,
                 request.Num,
                 uid,
                 request.TemplateId,
                 request.FieldId,
                 request.RecordId,
                 request.State,
                 expiredDate,
                 utc);
            if (command == null)
            {
                // The fallback takes candidates in ascending Seq order, so the lowest recyclable
                // numbers are handed out first.
                var list = await CurrentContext.Set<DataSpecSerialSetEntity>().Where(e => e.Owner == entity.Id && e.PeriodicCode == signature && e.Seq > minSeq && e.State == (int)SerialCodeState.Recyclable).OrderBy(e => e.Seq).Take(request.Num).ToListAsync();
                for (int i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    // The update matches on Id plus the UpateDate and Version read above. If
                    // another writer has changed the row in the meantime, no row is affected, and
                    // incrementing Version makes concurrent claims of the same row mutually
                    // exclusive.
                    var rlt = await CurrentContext.Set<DataSpecSerialSetEntity>().Where(e => e.Id == s.Id && e.UpateDate == s.UpateDate && e.Version == s.Version)
                        .UpdateAsync(e => new DataSpecSerialSetEntity
                        {
                            UserId = uid,
                            RecordId = request.RecordId,
                            TemplateId = request.TemplateId,
                            FieldId = request.FieldId,
                            State = request.State,
                            ExpiredDate = expiredDate,
                            UpateDate = utc,
                            Version = s.Version + 1
                        });
                    if (rlt != 1)
                    {
                        // A code that could not be claimed is dropped, and the index steps back so
                        // the element that moves into this slot is not skipped.
                        list.RemoveAt(i);
                        i--;
                    }
                }
                return list;
            }
            else
            {
                // The positional parameters follow the same order as the arguments given to
                // CreateCommand above, and the rows returned by the command are mapped back as set
                // entities.
                return await CurrentContext.Set<DataSpecSerialSetEntity>()
                .FromSqlRaw(command.RelationalCommand.CommandText, entity.Id, signature, minSeq, (int)SerialCodeState.Recyclable, request.Num, uid, request.TemplateId, request.FieldId, request.RecordId, request.State, expiredDate, utc)
                .ToListAsync();
            }
        }

        /// <summary>
        /// Returns null on success, or a localized message for the first expression that fails to
        /// parse or names an unknown identifier. Trees stored before that failure stay on the
        /// entity, and From and Query are built only when every part succeeds.
        /// </summary>
        public async Task<string> ParseEntityAsync(DataSpecListEntity entity)
        {
            string error = null;
            IList<SqlFragment> references = null;
            // _stopwatch is a shared field, so each timing is measured as a difference from
            // timestart rather than from zero.
            _stopwatch.Start();
            var timestart = _stopwatch.ElapsedMilliseconds;
            var timein = timestart;
            var scope = entity.Sources.Select(e => e.TableId).ToList();
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };
            Expression<Func<DataFieldEntity, DataFieldEntity>> columnSelector = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId
            };
            // Loads only the sheets used by the list's sources, with the projected columns above,
            // including NormalizedId for identifier resolution.
            var sheets = await GetTemplateSheetAndFields(e => scope.Contains(e.Id), sheetSelector, columnSelector, true);
            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(sheets);
            // The context holding the loaded sheets is attached to the entity before any
            // expression is resolved against it.
            entity.WithAttribute(context);
            timein = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Prepare datasheets data of context finished, count=[{sheets.Count}],timecost=[{timein}ms]");

            //Parse combine-filter or combine-having expression
            if (!String.IsNullOrWhiteSpace(entity.Filter))
            {
                string filter = string.Empty;
                string having = string.Empty;
                // The trimmed filter is written back to the entity itself.
                entity.Filter = entity.Filter.Trim(new[] { ' ', '\t', '\r', '\n' });
                // Splits at the first case-insensitive "having". Example: "a > 1 having count(*) >
                // 2" gives filter "a > 1" and having " count(*) > 2"; the +6 skips the keyword
                // itself.
                var havingIndex = entity.Filter.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                if (havingIndex != -1)
                {
                    filter = havingIndex > -1 ? entity.Filter.Substring(0, havingIndex).TrimEnd(new[] { ' ', '\t', '\r', '\n' }) : entity.Filter;
                    having = havingIndex > -1 ? entity.Filter.Substring(havingIndex + 6) : string.Empty;
                }
                else
                {
                    filter = entity.Filter;
                }
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // Filter and having are both parsed with the search-condition rule, and a null
                    // tree counts as a syntax failure.
                    var filterTree = _sqlAbstractSyntaxTree.Parser.Parse(filter, (int)ParserRuleType.SearchCondition, _logger);
                    if (filterTree == null) return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                    // Resolves identifiers against the sheet context. ReportUnknownIdentifier
                    // returns non-null text naming identifiers that could not be matched.
                    references = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(filterTree));
                    error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(references);
                    if (error != null) return _localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", error);

                    entity.AstPackage().Where = filterTree;
                }
                if (!string.IsNullOrWhiteSpace(having))
                {
                    var havingTree = _sqlAbstractSyntaxTree.Parser.Parse(having, (int)ParserRuleType.SearchCondition, _logger);
                    if (havingTree == null) return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "Having表达式");
                    references = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(havingTree));
                    error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(references);
                    if (error != null) return _localizer.GetString(LoggingEvents.UnknownIdentifier, "Having表达式", error);

                    entity.AstPackage().Having = havingTree;
                }
            }

            //Parse the output-expression of columns
            for (int i = 0; i < entity.Columns.Count; i++)
            {
                var column = entity.Columns[i];
                if (!string.IsNullOrEmpty(column.Expression))
                {
                    // Column texts are parsed as a single select-list element, so an alias may be
                    // part of the expression.
                    var cTree = _sqlAbstractSyntaxTree.Parser.Parse(column.Expression, p => p.select_list_elem(), _logger);
                    // Positions in the messages are 1-based, so the first column is reported as
                    // number 1.
                    if (cTree == null) return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{(i + 1)}个输出表达式");
                    references = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(cTree));
                    error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(references);
                    if (error != null) return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{(i + 1)}个输出表达式", error);

                    column.AstPackage().Expression = cTree;
                }
            }

            //Parse the join-condition of relations
            for (int i = 0; i < entity.Relations.Count; i++)
            {
                var relation = entity.Relations[i];
                if (!string.IsNullOrEmpty(relation.Condition))
                {
                    // Join conditions use the same search-condition rule as the filter.
                    var rTree = _sqlAbstractSyntaxTree.Parser.Parse(relation.Condition, (int)ParserRuleType.SearchCondition, _logger);
                    if (rTree == null) return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{(i + 1)}个表联合条件");
                    references = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(rTree));
                    error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(references);
                    if (error != null) return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{(i + 1)}个表联合条件", error);

                    relation.AstPackage().Condition = rTree;
                }
            }

            timein = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse expressions finished, timecost=[{timein}ms]");

            // Passes copies of the relation and source collections, together with the loaded
            // sheets, to build the FROM tree.
            entity.AstPackage().From = _sqlAbstractSyntaxTree.BuildFromExpression(new List<TableRelationEntity>(entity.Relations), new List<TableSourceEntity>(entity.Sources), sheets, entity.Id);
            // Built last because it reads the Where, Having, column and From trees already stored
            // on the entity.
            entity.AstPackage().Query = _sqlAbstractSyntaxTree.BuildQueryExpression(entity);
            timein = _stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse list entity finished, timecost=[{timein}ms]");
            return null;
        }

        /// <summary>
        /// Turns stored trees back into RawFilter, RawExpression and RawCondition text. Sheets come
        /// from the entity's ReferenceFields, and the method falls back to the source tables when
        /// those give none.
        /// </summary>
        public async Task ReverseUpdateEntityAsync(DataSpecListEntity entity, IExpressionTreeReverseTranslator translator)
        {
            var context = entity.AstPackage();
            var sheets = await GetSheetAndFieldsAsync(new[] { entity.ReferenceFields });
            if (!sheets.Any())
            {
                var scope = entity.Sources.Select(e => e.TableId).ToList();
                Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = e => new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name
                };
                Expression<Func<DataFieldEntity, DataFieldEntity>> columnSelector = e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name
                };
                sheets = await GetTemplateSheetAndFieldsAsync(e => scope.Contains(e.Id), sheetSelector, columnSelector, true);
            }

            // The translator needs the sheets to render field references as text.
            translator.DataSheets = sheets;

            if (context.Where != null || context.Having != null)
            {
                var filter = translator.Translate(context.Where);
                var having = translator.Translate(context.Having);
                if (!string.IsNullOrEmpty(having))
                {
                    // Filter and having are joined with the translator's own HavingFragment only
                    // when the having text is non-empty.
                    entity.RawFilter = filter + translator.HavingFragment + having;
                }
                else
                {
                    entity.RawFilter = filter;
                }
                _logger.LogDebug("ListEntity id = {1}, reverse filter expression {2}", entity.Id, entity.RawFilter);
            }
            foreach (var column in entity.Columns)
            {
                // Only SelectScalarExpression trees are translated; any other node type, or none
                // at all, leaves the column text empty.
                var node = column.AstPackage().Expression as SelectScalarExpression;
                if (node != null)
                {
                    column.RawExpression = translator.Translate(node.Expression);
                }
                else
                {
                    column.RawExpression = String.Empty;
                }
                _logger.LogDebug("ListEntity id = {1}, column id = {2}, reverse output expression {2}", entity.Id, column.Id, column.RawExpression);
            }
            foreach (var relation in entity.Relations)
            {
                // Only BooleanExpression conditions are translated; anything else clears the raw
                // condition.
                var node = relation.AstPackage().Condition as BooleanExpression;
                if (node != null)
                {
                    relation.RawCondition = translator.Translate(node);
                }
                else
                {
                    relation.RawCondition = string.Empty;
                }
                _logger.LogDebug("ListEntity id = {1}, relation id = {2}, reverse join expression {2}", entity.Id, relation.Id, relation.RawCondition);
            }

            // Called after translation, with the sheets that were loaded for it, the sources and
            // the relations.
            SyncUpdateTableName(sheets, entity.Sources, entity.Relations);
        }

        /// <summary>
        /// Strips HTML labels from the filter, join and column texts. Relation and column
        /// collections that are null or empty are skipped.
        /// </summary>
        public void FormatEntityOutput(DataSpecListEntity entity)
        {
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
            if (entity.Relations?.Any() ?? false)
            {
                // All is used as a loop: the lambda always returns true, so every element is
                // visited and updated.
                entity.Relations.All(e => { e.RawCondition = RemoveHtmlLabel(e.RawCondition); return true; });
            }
            if (entity.Columns?.Any() ?? false)
            {
                entity.Columns.All(e => { e.RawExpression = RemoveHtmlLabel(e.RawExpression); return true; });
            }
        }

        /// <summary>
        /// ReferenceFields is extracted from the built query before compression;
        /// ReverseUpdateEntityAsync later loads its sheets from these fields.
        /// </summary>
        public async Task CompressEntityAsync(DataSpecListEntity entity)
        {
            var context = entity.ExpressionInfo();
            if (context.AstPackage().Query is SqlFragment node)
            {
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(node);
                _logger.LogDebug("ListEntity id = {1}, extract reference field {2}", entity.Id, entity.ReferenceFields);
            }
            // Compresses every expression part. The method has no real asynchronous work and
            // completes synchronously.
            SqlAbstractSyntaxTree.CompressExpression(context, ExpressionPart.All);
            await Task.CompletedTask;
        }

        public async Task DecompressEntityAsync(DataSpecListEntity entity, int part)
        {
            var context = entity.ExpressionInfo();
            // The integer part is cast straight to ExpressionPart to choose which parts are
            // restored.
            SqlAbstractSyntaxTree.DecompressExpression(context, (ExpressionPart)part);
            await Task.CompletedTask;
        }
    }
}
