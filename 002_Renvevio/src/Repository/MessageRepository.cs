/*
 * Reads, filters and updates message records through the shared current Entity Framework context,
 * and builds a one-row data table for a message. The list and detail reads left-join each message
 * to the user who sent it to fill SenderName, and they blank Expression unless Type is 2. The
 * status, send-flag and mark methods build stub entities and flag single properties as modified on
 * the current context, and none of them calls a save here. GetMessageDataAsync matches an
 * information record's field expressions against the template's Type 0 sheet, selects that
 * record's row, and renames the result columns to the information field ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public class MessageRepository : RepositoryBase, IMessageRepository
    {
        /// <summary>
        /// Resolves the property mapping from MessageResource to MessageEntity, which ApplySort
        /// uses to turn a requested sort name into an entity property.
        /// </summary>
        private readonly IPropertyMappingContainer _mappingContainer;

        public MessageRepository(ILogger<MessageRepository> logger,
            IDbContextProvider provider, IPropertyMappingContainer mappingContainer) : base(logger, provider)
        {
            _mappingContainer = mappingContainer;
        }

        /// <summary>
        /// A Sender, Receiver, TemplateId or RecordId filter applies only when it is above 0, while
        /// Type and Status use -1 to mean no filter. The total count is taken from the filtered
        /// query before paging, so it counts every match and not just one page.
        /// </summary>
        public async Task<PagingResult<MessageEntity>> GetMessageListAsync(MessagePagingRequest request)
        {
            var set = CurrentContext.Set<MessageEntity>();
            var users = CurrentContext.Set<UserEntity>();

            // GroupJoin followed by SelectMany over DefaultIfEmpty is a left outer join, so a
            // message whose Sender matches no user is still returned, with a null SenderName. This
            // list projection does not fill InformationId or TargetMode.
            var query = set.GroupJoin(users, m => m.Sender, u => u.Id,
                    (m, temp) => new
                    {
                        m,
                        temp
                    }).SelectMany(h => h.temp.DefaultIfEmpty(),
                    (h, tt) => new MessageEntity()
                    {
                        Id = h.m.Id,
                        Sender = h.m.Sender,
                        SenderName = tt.Name,
                        Receiver = h.m.Receiver,
                        Type = h.m.Type,
                        Status = h.m.Status,
                        SendTime = h.m.SendTime,
                        TemplateId = h.m.TemplateId,
                        RecordId = h.m.RecordId,
                        Content = h.m.Content,
                        Expression = h.m.Expression
                    });

            if (request.Sender > 0)
            {
                query = query.Where(e => e.Sender == request.Sender);
            }

            if (request.Receiver > 0)
            {
                query = query.Where(e => e.Receiver == request.Receiver);
            }

            if (request.Type != -1)
            {
                query = query.Where(e => e.Type == request.Type);
            }

            if (request.Status != -1)
            {
                query = query.Where(e => e.Status == request.Status);
            }

            if (request.TemplateId > 0)
            {
                query = query.Where(e => e.TemplateId == request.TemplateId);
            }

            if (request.RecordId > 0)
            {
                query = query.Where(e => e.RecordId == request.RecordId);
            }

            var sqlLikeFunc = DbContextProvider.Context.SqlLikeRegex();

            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                // A filter that matches the context's LIKE-pattern regex is passed through as a
                // raw LIKE pattern. Any other filter becomes a plain substring match on Content.
                if (sqlLikeFunc.IsMatch(request.Filter))
                {
                    query = query.Where(u => EF.Functions.Like(u.Content, request.Filter));
                }
                else
                {
                    query = query.Where(u => u.Content.Contains(request.Filter));
                }
            }

            // With no sort given, results are ordered by SendTime.
            var sort = string.IsNullOrWhiteSpace(request.Sort) ? "SendTime" : request.Sort;

            query = query.ApplySort(sort, _mappingContainer.Resolve<Resources.MessageResource, MessageEntity>());

            var count = await query.CountAsync();

            // For example, PageIndex 3 with PageSize 20 skips 40 rows. A PageIndex of 0 or less
            // would give a negative skip, which is clamped to 0.
            var skipcount = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            var collection = await query.Skip(skipcount).Take(request.PageSize).ToListAsync();

            // Expression is blanked in memory after loading here, whereas GetMessageAsync blanks
            // it inside the query projection.
            collection.ForEach(e => e.Expression = e.Type == 2 ? e.Expression : string.Empty);

            return new PagingResult<MessageEntity>(request.PageIndex, request.PageSize, count, collection);
        }

        /// <summary>
        /// Uses the same sender join as the list, adds InformationId and TargetMode, and returns
        /// null when no message has this id.
        /// </summary>
        public async Task<MessageEntity> GetMessageAsync(string id)
        {
            var set = CurrentContext.Set<MessageEntity>();
            var users = CurrentContext.Set<UserEntity>();

            var query = set.GroupJoin(users, m => m.Sender, u => u.Id,
                    (m, temp) => new
                    {
                        m,
                        temp
                    }).SelectMany(h => h.temp.DefaultIfEmpty(),
                    (h, tt) => new MessageEntity()
                    {
                        Id = h.m.Id,
                        Sender = h.m.Sender,
                        SenderName = tt.Name,
                        Receiver = h.m.Receiver,
                        Type = h.m.Type,
                        Status = h.m.Status,
                        SendTime = h.m.SendTime,
                        TemplateId = h.m.TemplateId,
                        RecordId = h.m.RecordId,
                        Content = h.m.Content,
                        Expression = h.m.Type == 2 ? h.m.Expression : string.Empty,
                        InformationId = h.m.InformationId,
                        TargetMode = h.m.TargetMode
                    });

            var entity = await query.FirstOrDefaultAsync(e => e.Id == id);

            if (null == entity) return null;

            // TriggerTemplateId is set to the information record's Owner only when that record
            // exists and allows reporting.
            if (entity.InformationId > 0)
            {
                var template = await CurrentContext.Set<InformationEntity>()
                    .FirstOrDefaultAsync(e => e.Id == entity.InformationId);

                if (null != template && template.AllowReport)
                {
                    entity.TriggerTemplateId = template.Owner;
                }
            }

            // A single query fetches the names of both the message template and the trigger
            // template, loading only Id and Name for each.
            var templates = await CurrentContext.Set<TemplateEntity>()
                .Where(e => e.Id == entity.TemplateId || e.Id == entity.TriggerTemplateId)
                .Select(e => new TemplateEntity() {Id = e.Id, Name = e.Name})
                .ToListAsync();

            entity.TemplateName = templates.FirstOrDefault(e => e.Id == entity.TemplateId)?.Name;
            entity.TriggerTemplateName = templates.FirstOrDefault(e => e.Id == entity.TriggerTemplateId)?.Name;

            return entity;
        }

        /// <summary>
        /// Only Status is marked modified, so the other values on the passed entity are not
        /// written.
        /// </summary>
        public async Task UpdateMessageStatusAsync(MessageEntity entity)
        {
            CurrentContext.Entry(entity).Property(e => e.Status).IsModified = true;

            await Task.CompletedTask;
        }

        /// <summary>
        /// Only messages whose Receiver is uid are selected, so ids owned by another user are left
        /// untouched. The selected messages are loaded as stubs carrying just their Id.
        /// </summary>
        public async Task DeleteMessageAsync(int uid, IList<string> list)
        {
            var set = CurrentContext.Set<MessageEntity>();

            var filters = set.AsQueryable().Where(e => e.Receiver == uid && list.Contains(e.Id)).Select(s => new MessageEntity()
            {
                Id = s.Id,
            });

            RemoveRange(filters);

            // The count in this log line is the number of requested ids, not the number of rows
            // that matched.
            _logger.LogInformation(
                $"remove {list.Count} entity {typeof(MessageEntity)} ,identity =  {string.Join(',', list)}");

            await Task.CompletedTask;
        }

        public async Task<DataTable> GetMessageDataAsync(MessageEntity entity, UserContext profile)
        {
            var dataTable = new DataTable();

            // A null InformationId becomes 0 and is looked up as id 0. When no record is found, an
            // empty table is returned.
            var infoId = entity.InformationId ?? 0;

            var information = await EntityQuery<InformationEntity>()
                .Where(e => e.Id == infoId).FirstOrDefaultAsync();

            var formula = information;

            if (null == formula)
            {
                return dataTable;
            }

            // Only fields that have an expression are loaded, ordered by Seq and then by Id, and
            // this order decides which column claims a shared field first.
            formula.Columns = await EntityQuery<InformationFieldEntity>()
                .Where(e => e.Owner == infoId && !string.IsNullOrEmpty(e.Expression)).OrderBy(e => e.Seq)
                .ThenBy(e => e.Id).ToListAsync();

            if (null == formula.Columns)
            {
                return dataTable;
            }

            var selectorSheet = GetTemplateSheetAndFields(
                e => e.Owner == formula.Owner,
                e => new DataSheetEntity()
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name
                },
                e => new DataFieldEntity()
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    FieldLength = e.FieldLength,
                    Scale = e.Scale,
                    Column = e.Column,
                    Name = e.Name
                });

            var sheets = await selectorSheet;

            var builder = DbContextProvider.GetService<ISqlExpressionBuilder>();

            // Field names are resolved only against the first sheet of Type 0. When there is no
            // such sheet, an empty table is returned.
            var add = sheets.FirstOrDefault(e => e.Type == 0);

            if (null == add) return dataTable;

            var mapping = new Dictionary<DataFieldEntity, int>();

            // {tablename}.[{field}]
            var regex = new Regex(@"(this\.|本报表\.)?\[(?<tn>[^\]]+)\]\.\[(?<fn>[^\]]+)\]",
                RegexOptions.IgnoreCase);

            foreach (var column in formula.Columns)
            {
                // For example, the expression "[Orders].[Amount]" captures tn "Orders" and fn
                // "Amount". Only fn is used, and it is looked up by Name among the sheet's fields,
                // so the table part is not checked.
                var match = regex.Match(column.Expression);

                if (null == match || !match.Success || !match.Groups.ContainsKey("tn") || !match.Groups.ContainsKey("fn"))
                {
                    continue;
                }

                var fieldName = match.Groups["fn"].Value;

                var field = add.Children.FirstOrDefault(e => e.Name == fieldName);

                if (null != field && !mapping.ContainsKey(field))
                {
                    // Every column naming one field gets the same field instance, so a second
                    // column naming that field is skipped.
                    mapping.Add(field, column.FieldId);
                }
            }

            // When no expression resolved to a field, the query is skipped and an empty table is
            // returned.
            if (mapping.Count <= 0)
            {
                return dataTable;
            }

            var dbContextProvider = DbContextProvider;

            // Builds a select of only the mapped fields of the sheet for the message's RecordId.
            var selectCommand = builder.SelectRows(add, mapping.Keys.ToList(), entity.RecordId, 1);

            var command = DbContextProvider.Context.GetService<ISqlGeneratorFactory>().CreateExtQueryGenerator()
                .GetCommand(selectCommand.SelectExpression);

            var objects = dbContextProvider.CreateParameterObject(selectCommand.ParameterValues);

            // The reader is disposed as soon as Load has copied its rows into the table.
            using (var read = await command.ExecuteReaderAsync(objects))
            {
                dataTable.Load(read.DbDataReader);
            }

            // Each result column named after a field's database Column is renamed to the
            // information field id. For example, column "amount" mapped to field id 17 becomes
            // "17". A mapped column that is missing from the result is skipped.
            foreach (var item in mapping)
            {
                var column = dataTable.Columns[item.Key.Column];
                if (null != column)
                {
                    column.ColumnName = item.Value.ToString();
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Pairs are grouped by their flag value. Each id becomes a stub entity whose SendFlag
        /// alone is marked modified. The count and group totals, and the keys list, feed only the
        /// log line.
        /// </summary>
        public Task UpdateMessageSendStatus(IEnumerable<KeyValuePair<string, int>> pairs)
        {
            var count = 0;
            var groups = 0;

            var sw = Stopwatch.StartNew();

            foreach (var group in pairs.GroupBy(e => e.Value))
            {
                var flag = group.Key;
                var keys = group.Select(e => e.Key).ToList();

                foreach (var item in group)
                {
                    var entity = new MessageEntity()
                    {
                        Id = item.Key,
                        SendFlag = flag,
                    };

                    CurrentContext.Entry(entity).Property(e => e.SendFlag).IsModified = true;
                }

                groups++;
                count += keys.Count;
            }

            sw.Stop();

            _logger.LogInformation(
                $"udpate {count} entity {typeof(MessageEntity)} in {groups} group, cost {sw.ElapsedMilliseconds}ms");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Selects only unread messages, those with Status 0, that belong to uid. An id list
        /// narrows the selection only when markall is false and the list is non-empty, so a null or
        /// empty collection marks every unread message of the user.
        /// </summary>
        public async Task MarkMessageAsync(int uid, IReadOnlyCollection<string> collection, bool markall)
        {
            IQueryable<MessageEntity> query = EntityQuery<MessageEntity>(true).Where(e =>
                e.Receiver == uid && e.Status == 0);

            if (!markall && collection?.Any() == true)
            {
                var limit = collection.ToList();

                query = query.Where(e => limit.Contains(e.Id));
            }

            // The rows are projected to stubs that already carry Status 1, so marking Status as
            // modified writes 1 for each of them.
            var entities = await query.Select(e => new MessageEntity() {Id = e.Id, Status = 1}).ToListAsync();

            var set = DbContextProvider.Context;

            foreach (var entity in entities)
            {
                set.Entry(entity).Property(e => e.Status).IsModified = true;
            }
        }
    }
}
