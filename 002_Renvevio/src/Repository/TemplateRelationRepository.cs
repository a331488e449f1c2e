/*
 * Stores, loads and queries three kinds of relations between form templates: connections,
 * hyperlinks and code entities. Each has child node entities that pair a source field id with a
 * destination field id. The add, update and delete methods stage changes through the base
 * repository helpers and CurrentContext. Keys for a parent and its new nodes come from one
 * generator batch, and a new parent's Seq is one past the highest sibling Seq. The read methods
 * resolve a target sheet, a source master sheet and an optional detail sheet, build SQL either as
 * text or through the expression builder, and return DataTables whose columns the nested
 * TableConverter can rename. The Parse, Reverse, Compress and Decompress overloads move an
 * entity's filter text to and from a stored syntax tree.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zennemex.Renvevio.Sql.Ast;
using System.Data;
using System.Data.Common;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using System.Reflection;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Renvevio.Expressions;
using Renvevio.Infrastructure;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using Renvevio.Logging;

namespace Renvevio.Repository
{
    public partial class TemplateRelationRepository : RepositoryBase, ITemplateRelationRepository
    {
        /// <summary>
        /// Passes both dependencies to RepositoryBase; no further state is set up here.
        /// </summary>
        public TemplateRelationRepository(ILogger<TemplateRelationRepository> logger, IDbContextProvider provider) : base(logger, provider)
        {
        }

        #region 模板连接
        /// <summary>
        /// Loads a connection by id and returns null when there is none. It then fills in values
        /// that are not loaded with the row: the target template's name through a separate
        /// untracked query, the nodes in Seq order using the same tracking choice as the parent,
        /// and PreviewFields parsed from PreviewField.
        /// </summary>
        public async Task<TemplateConnectEntity> GetTemplateConnectAsync(int id, bool tracking)
        {
            var entity = await this.EntityQuery<TemplateConnectEntity>(tracking).Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity == null)
            {
                return null;
            }

            // TemplateName stays null when TemplateId matches no template, because
            // FirstOrDefaultAsync over a projected string yields null.
            entity.TemplateName = await this.EntityQuery<TemplateEntity>(false).Where(e=>e.Id == entity.TemplateId).Select(e=>e.Name).FirstOrDefaultAsync();
            entity.Nodes = await this.EntityQuery<TemplateConnectNodeEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync();

            // PreviewFields is only assigned when PreviewField has text. GetConnectFormAsync
            // treats a null or empty PreviewFields as having no preview columns.
            if(!String.IsNullOrWhiteSpace(entity.PreviewField))
            {
                entity.PreviewFields = entity.PreviewField.SplitAndParseNumber();
            }

            return entity;
        }

        /// <summary>
        /// Stages a new connection with its new nodes. A node is inserted only when it is marked
        /// Added, has no id yet, and has both field ids positive; all other nodes are ignored. One
        /// generator batch holds every key: the parent takes the first value and each node takes
        /// the next one, with Owner pointing at the parent. For example, three valid new nodes give
        /// a batch of four values.
        /// </summary>
        public async Task AddTemplateConnectAsync(TemplateConnectEntity entity)
        {
            var addNodes = entity.Nodes.Where(e => e.RowState == RowState.Added && e.Id == 0 && e.FromField > 0 && e.DestField>0).ToList();
            // The extra value reserves the parent's key, so the generator is asked for at least
            // one value even when there are no nodes.
            var valueCount = addNodes.Count + 1;

            // 批量生成主键值, 主键生成器中自动处理已存在的键值
            var generator = CreateGenerator<TemplateConnectEntity>(valueCount);
            entity.Id = await generator.NextAsync();
            // addNodes is a materialized list and is never null here, so this only tests whether
            // it has items.
            if(addNodes?.Any() ?? false)
            {
                // All is used for its side effect. The lambda always returns true, so every node
                // is visited and receives its id and Owner.
                addNodes.All(e => {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });

                await base.AddRangeAsync(addNodes); // 设置到访问者连接点
            }

            // Places the connection after its siblings under the same Owner: the highest stored
            // Seq plus one, or 0 when there are no siblings, because the nullable max falls back
            // to -1. Siblings with Seq 0, 1 and 4 give Seq 5. Only rows already in the database
            // are counted.
            entity.Seq = (await this.CurrentContext.Set<TemplateConnectEntity>().Where(e => e.Owner == entity.Owner).MaxAsync(e => (int?)e.Seq) ?? -1) + 1;
            // Type and the filter rules are filled in before AddAsync, so the entity is complete
            // when it is handed over. SetConnectType covers the three cases.
            await SetConnectType(entity);
            SqlAbstractSyntaxTree.BuildCondition(entity); // 生成过滤器表达式构建规则
            await AddAsync(entity); // 连接点设置到模块
        }

        /// <summary>
        /// Removes the connection together with the nodes currently held in its Nodes list. Stored
        /// nodes that are missing from that list are not removed by this method. The delete is
        /// logged at information level with the entity id.
        /// </summary>
        public async Task DeleteTemplateConnectAsync(TemplateConnectEntity entity)
        {
            // 当访问者模块被移除时， 要移除其所属连接点
            RemoveRange(entity.Nodes);
            
            // 移除访问者中
            Remove(entity);
            _logger.LogInformation($"delete 1 entity {typeof(TemplateConnectEntity)} ,identity = {entity.Id}");
            await Task.CompletedTask;
        }

        /// <summary>
        /// Applies an edited connection and the row states of its nodes. When the stored TemplateId
        /// differs from the incoming one, every stored node is removed and only Added nodes are
        /// inserted, because the delete and update predicates below test templateChanged and select
        /// nothing. Otherwise, existing nodes that are Deleted or incomplete are removed, complete
        /// Modified ones are updated, and complete Added ones are inserted. The filter rules and
        /// Type are rebuilt before the entity itself is marked for update.
        /// </summary>
        public async Task UpdateTemplateConnectAsync(TemplateConnectEntity entity)
        {
            // 若要求连接的来源模块和目的模块发生变化，则删除全部连接节点
            var templateChanged = await this.CurrentContext.Set<TemplateConnectEntity>().AnyAsync(e => e.Id == entity.Id && e.TemplateId != entity.TemplateId);
            if(templateChanged)
            {
                var dbNodes = this.CurrentContext.Set<TemplateConnectNodeEntity>().AsQueryable().Where(e => e.Owner == entity.Id);
                // Deletes by key, projecting each stored node to a stub that carries only its Id,
                // so full rows are not loaded.
                RemoveRange(dbNodes.Select(e => new TemplateConnectNodeEntity { Id = e.Id })); // 仅设置key即可
            }

            // 移除未定义的节点， 或待删除的节点
            var rejectNodes = entity.Nodes.Where(e => !templateChanged && e.Id >0 && (e.RowState == RowState.Deleted || e.FromField <=0 || !(e.DestField > 0)));
            RemoveRange(rejectNodes);

            // 更新节点
            var modifyNodes = entity.Nodes.Where(e => !templateChanged && e.RowState == RowState.Modified && e.Id > 0 && e.FromField >0 && e.DestField>0);
            UpdateRange(modifyNodes);

            // 新增过滤器
            var addNodes = entity.Nodes.Where(e => e.RowState == RowState.Added && e.Id == 0 && e.FromField > 0 && e.DestField>0).ToList();
            if(addNodes.Any())
            {
                // Ids are assigned inside the Select. They are drawn from the generator as
                // AddRangeAsync enumerates the projection, one value per node, and the batch is
                // sized to exactly that count.
                var generator = CreateGenerator<TemplateConnectEntity>(addNodes.Count);
                await base.AddRangeAsync(addNodes.Select(e => { e.Id = generator.Next(); e.Owner = entity.Id; return e; }));
            }

            // 定义过滤规则
            SqlAbstractSyntaxTree.BuildCondition(entity);

            // 生成操作类型
            await SetConnectType(entity);
            // 更新操作类型
            var model = Update(entity);
            
            // 设置不允许更新的属性
            model.Property(e => e.Id).IsModified = false;
            // Owner and Seq, like Id just above, keep their stored values. This method cannot move
            // a connection to another owner or reorder it; Seq changes go through
            // UpdateTemplateConnectSeqAsync.
            model.Property(e => e.Owner).IsModified = false;
            model.Property(e => e.Seq).IsModified = false;
            // 暂不支持修改自身Seq， 请使用特定的操作 UpdateTemplateConnectSeq
        }

        /// <summary>
        /// Prepares a reorder of a connection among its siblings under the same Owner. The siblings
        /// are read as lightweight objects that carry only Id and Seq, ordered by Seq. They are
        /// passed, with the reflected Id and Seq properties, to the base UpdateEntitySeq. The
        /// callback handed along flags only Seq as modified on the context entry of the entity it
        /// receives.
        /// </summary>
        public async Task UpdateTemplateConnectSeqAsync(TemplateConnectEntity entity)
        {
            // 定位当前和所有相关访问者集合
            // 模块的父模块
            var relatedEntities = await this.CurrentContext.Set<TemplateConnectEntity>().AsQueryable().Where(e => e.Owner == entity.Owner)
                .OrderBy(d=>d.Seq)
                .Select(e => new TemplateConnectEntity { Id = e.Id, Seq = e.Seq })
                .ToListAsync();

            var entityType = typeof(TemplateConnectEntity);
            var id = entityType.GetProperty(nameof(TemplateConnectEntity.Id));
            var seq = entityType.GetProperty(nameof(TemplateConnectEntity.Seq));
            var seqSetter = new Action<TemplateConnectEntity>(e => {
                CurrentContext.Entry(e).Property(p => p.Seq).IsModified = true;
                return;
            });

            UpdateEntitySeq<TemplateConnectEntity>(entity, relatedEntities, id, seq, seqSetter);
        }

        /// <summary>
        /// Switches a connection's State: any nonzero state becomes true and 0 becomes false. State
        /// is flagged as modified explicitly. An unknown id changes nothing and raises no error.
        /// </summary>
        public async Task PatchTemplateConnectAsync(int id, int state)
        {
            var entity = await this.CurrentContext.Set<TemplateConnectEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
            if(entity !=null)
            {
                entity.State = state!=0;
                this.Update(entity).Property(e=>e.State).IsModified = true;
            }
        }

        /// <summary>
        /// Builds a preview of at most ten rows of the target template's master table for a
        /// connection, and returns an object with header and data. Sheets come from
        /// request.DataSheets. form is the Type 0 sheet of the target template, fromMaster is that
        /// of the connection's own template, and fromDetail is the optional sheet named by
        /// FromSheet; First throws if either master sheet is missing. With a positive RecordId,
        /// rows are matched against one source record read in a subquery. Otherwise they are
        /// matched against values posted in request.Param. If no node yields a condition, no query
        /// runs.
        /// </summary>
        public async Task<object> GetConnectFormAsync(TemplateConnectEntity entity, LinkFormRequest request)
        {
            var form = request.DataSheets.First(e => e.Owner == entity.TemplateId && e.Type == 0);
            var fromMaster = request.DataSheets.First(e => e.Owner == entity.Owner && e.Type == 0);
            // fromDetail stays null when FromSheet is null or names no sheet in the request. Every
            // later detail clause depends on it.
            DataSheetEntity fromDetail = entity.FromSheet == null?null: request.DataSheets.FirstOrDefault(e => e.Id == entity.FromSheet);

            // 查询数据并输出列结构
            var db = CurrentContext.GetDbConnection();
            var sqlQuery = db.CreateCommand();
            DataTable dataTable = null;
            var commandText = new StringBuilder(512);
            // Every row carries the record id, the filler's user name from a join with the user
            // table, and the fill date. Their header entries are built just below with fixed type
            // codes.
            commandText.Append("SELECT TOP 10 t.rid,u.user_name AS userName,t.fillDate ");
            dynamic rid = new ExpandoObject();
            rid.hide = true;
            rid.baseType = 3;
            rid.dataType = 302;
            rid.name = "ID";
            rid.column = "rid";

            dynamic fillUid = new ExpandoObject();
            fillUid.hide = false;
            fillUid.baseType = 1;
            fillUid.dataType = 101;
            fillUid.name = "填报人";
            fillUid.column = "userName";

            // 定义查询表单的基础字段
            dynamic fillTime = new ExpandoObject();
            fillTime.hide = true;
            fillTime.baseType = 4;
            fillTime.dataType = 407;
            fillTime.name = "填报时间";
            fillTime.column = "fillDate";

            // The header order follows the select list: the three fixed columns first, then one
            // entry for each preview field.
            var header = new List<dynamic> { rid, fillUid, fillTime };

            // 若定义了预览数据元时，则将它们拼入查询表单中， 且加入表头
            if (entity.PreviewFields != null && entity.PreviewFields.Any())
            {
                // Only preview ids that belong to the target form's fields are used, and they
                // follow the form's field order, not the order of PreviewFields. Each one is
                // aliased f_ plus its field id, so field 42 becomes f_42 in both the SQL and the
                // header.
                foreach (var field in form.Children.Where(e=>entity.PreviewFields.Contains(e.Id)))
                {
                    commandText.Append($", t.{field.Column} AS f_{field.Id}");

                    dynamic column = new ExpandoObject();
                    column.hide = false;
                    column.baseType = field.BaseType;
                    column.dataType = field.DataType;
                    column.name = field.Name;
                    column.column = $"f_{field.Id}";
                    header.Add(column);
                }
            }

            // The LEFT JOIN keeps rows whose filler has no matching user; userName is then null.
            commandText.Append($" FROM {form.TableName} AS t LEFT JOIN TB_SYS_USER AS u ON t.FillUserID = u.id ");

            var hasCondition = false;
            if(request.RecordId >0)
            {
                // 1. 连接模版
                // 根据传入的rid和索引查询相应数据记录
                var mappings = new List<KeyValuePair<DataFieldEntity, DataFieldEntity>>();
                foreach (var expr in entity.Nodes)
                {
                    var left = fromMaster.Children.FirstOrDefault(e => e.Id == expr.FromField);
                    if (left == null && fromDetail != null)
                    {
                        left = fromDetail.Children.FirstOrDefault(e => e.Id == expr.FromField);
                    }

                    if (left != null)
                    {
                        var right = form.Children.FirstOrDefault(e => e.Id == expr.DestField);
                        if (right != null)
                        {
                            mappings.Add(KeyValuePair.Create(left, right));
                        }
                    }
                }

                hasCondition = mappings.Any();
                if (hasCondition)
                {
                    // The source record is added as a second FROM item aliased s. It holds the
                    // source record id, the detail key when there is a detail sheet, and each
                    // mapped source column. A source column is read from fm when its sheet is the
                    // master and from fd otherwise.
                    commandText.Append(",(SELECT TOP(1) fm.rid,");
                    // 若有明细数据可用， 则添加其主键
                    if (fromDetail != null)
                    {
                        commandText.Append("fd.OBYID,");
                    }

                    // A mapping from master column C1 to target column D1, plus one from detail
                    // column C2 to D2, gives fm.C1,fd.C2 here and later AND t.D1 = s.C1 AND t.D2 =
                    // s.C2.
                    commandText.AppendJoin(',', mappings.Select(e => e.Key.Owner == fromMaster.Id ? $"fm.{e.Key.Column}" : $"fd.{e.Key.Column}"));
                    commandText.Append($" FROM {fromMaster.TableName} AS fm");
                    if (fromDetail != null)
                    {
                        commandText.Append($" LEFT JOIN {fromDetail.TableName} AS fd ON fm.rid = fd.rid");
                    }
                    // @p0 pins the source master row to RecordId. With a detail sheet, @p1 also
                    // pins the detail row to request.Index, and TOP(1) keeps s to a single row.
                    commandText.Append(" WHERE fm.rid = @p0");
                    if (fromDetail != null)
                    {
                        commandText.Append(" AND fd.OBYID = @p1");
                    }
                    commandText.AppendLine(") AS s");

                    var param0 = sqlQuery.CreateParameter();
                    param0.ParameterName = "p0"; // 消除Sql注入风险!!
                    param0.DbType = DbType.Int32;
                    param0.Value = request.RecordId;
                    param0.Direction = ParameterDirection.Input;
                    sqlQuery.Parameters.Add(param0);

                    if(fromDetail!=null)
                    {
                        var param1 = sqlQuery.CreateParameter();
                        param1.ParameterName = "p1"; // 消除Sql注入风险!!
                        param1.DbType = DbType.Int32;
                        param1.Value = request.Index;
                        param1.Direction = ParameterDirection.Input;
                        sqlQuery.Parameters.Add(param1);
                    }

                    // The subquery text ends with a line break, so this starts the outer WHERE.
                    // Each mapping then adds an equality between a target column and the matching
                    // column of s.
                    commandText.Append("WHERE 1=1");
                    foreach (var pair in mappings)
                    {
                        commandText.Append($" AND t.{pair.Value.Column} = s.{pair.Key.Column}");
                    }
                }
            }
            else
            {
                // 2. 插入模版
                var index = 0;
                // Without a RecordId the source values come from the posted JSON, which is cast to
                // JObject. A Param of another type throws here.
                var data = (JObject) request.Param;
                commandText.Append(" WHERE 1=1 ");
                foreach (var expr in entity.Nodes)
                {
                    var sheet = fromMaster;
                    var left = fromMaster.Children.FirstOrDefault(e => e.Id == expr.FromField);
                    if(left ==null && fromDetail != null)
                    {
                        sheet = fromDetail;
                        left = fromDetail.Children.FirstOrDefault(e => e.Id == expr.FromField);
                    }

                    if (left != null)
                    {
                        var right = form.Children.FirstOrDefault(e => e.Id == expr.DestField);
                        if (right != null)
                        {
                            // The value is addressed by source sheet id and then field id, so
                            // sheet 12 and field 305 give the path $.12.305. A missing token skips
                            // that node, so the posted fields decide which conditions apply.
                            var value = data.SelectToken($"$.{sheet.Id}.{left.Id}");
                            if (value != null)
                            {
                                // Parameter names follow index, so they run p0, p1 and onward in
                                // the order the conditions are added. Every value is bound as a
                                // string, whatever the column type.
                                commandText.Append($" AND t.{right.Column} = @p{index} ");
                                // 类型一致才可以构成查询条件
                                var param = sqlQuery.CreateParameter();
                                param.ParameterName = $"p{index}"; // 消除Sql注入风险!!
                                param.DbType = DbType.String;
                                param.Value = value.Value<string>();
                                param.Direction = ParameterDirection.Input;
                                sqlQuery.Parameters.Add(param);
                                index++;
                            }
                        }
                    }
                }

                // When no posted value matches any node there is no condition, and the query is
                // not run.
                hasCondition = index > 0;
            }

            if (hasCondition)
            {
                // 生成查询表和执行查询
                var dataAdapter = CurrentContext.GetDbProviderFactory().CreateDataAdapter();
                dataAdapter.SelectCommand = sqlQuery;
                dataAdapter.SelectCommand.CommandType = CommandType.Text;
                sqlQuery.CommandText = commandText.ToString();

                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug($"Query command {commandText}");
                }

                // A failing query is logged with its text and swallowed. dataTable has already
                // been created, so the caller then receives an empty table rather than the empty
                // array.
                try
                {
                    dataTable = new DataTable();
                    dataAdapter.Fill(dataTable);
                    await Task.CompletedTask;
                }
                catch (Exception exp)
                {
                    _logger.LogError(exp, $"Query command {commandText}");
                }
                finally
                {

                    // Both cleanup steps run whether or not Fill succeeded.
                    dataAdapter.Dispose();
                    db.Close();
                }
            }

            // 构造表单对象
            dynamic result = new ExpandoObject();
            // dataTable is null only when no query ran. data then becomes an empty array, so the
            // result always has both data and header.
            if (dataTable ==null)
            {
                result.data = Array.Empty<dynamic>();
            }
            else
            {
                result.data = dataTable;
            }

            result.header = header;
            return result;
        }
        #endregion


        #region 模板超链接
        /// <summary>
        /// Follows the same loading steps as GetTemplateConnectAsync, but only finds hyperlinks
        /// with HyperLinkType 0; an id of another type yields null.
        /// </summary>
        public async Task<TemplateHyperLinkEntity> GetTemplateLinkAsync(int id, bool tracking = false)
        {
            var entity = await this.EntityQuery<TemplateHyperLinkEntity>(tracking).Where(e => e.Id == id && e.HyperLinkType ==0).FirstOrDefaultAsync();
            if (entity == null)
            {
                return null;
            }

            entity.TemplateName = await this.EntityQuery<TemplateEntity>(false).Where(e => e.Id == entity.TemplateId).Select(e => e.Name).FirstOrDefaultAsync();
            entity.Nodes = await this.EntityQuery<TemplateHyperLinkNodeEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync();

            if(!string.IsNullOrWhiteSpace(entity.PreviewField))
            {
                entity.PreviewFields = entity.PreviewField.SplitAndParseNumber();
            }

            return entity;
        }

        /// <summary>
        /// Stages a new hyperlink in the same way as AddTemplateConnectAsync, with Seq counted only
        /// among siblings of HyperLinkType 0. When the link is enabled, has a target template and
        /// lists Fields, it also adds one relation row for each positive field id. These rows are
        /// keyed from their own generator batch, with TemplateId set to the link's Owner and LinkId
        /// to the new link id. Fields 3, 0 and 8 give a batch of two values and two relations.
        /// </summary>
        public async Task AddTemplateLinkAsync(TemplateHyperLinkEntity entity)
        {
            var addNodes = entity.Nodes.Where(e => e.RowState == RowState.Added && e.Id == 0 && e.FromField > 0 && e.DestField > 0).ToList();
            var valueCount = addNodes.Count + 1;

            // 批量生成主键值, 主键生成器中自动处理已存在的键值
            var generator = CreateGenerator<TemplateHyperLinkEntity>(valueCount);
            entity.Id = await generator.NextAsync();

            if (addNodes.Any())
            {
                addNodes.All(e => {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });

                await base.AddRangeAsync(addNodes); // 设置到访问者连接点
            }

            entity.Seq = (await this.CurrentContext.Set<TemplateHyperLinkEntity>().Where(e => e.Owner == entity.Owner && e.HyperLinkType == 0).MaxAsync(e => (int?)e.Seq) ?? -1) + 1;
            await AddAsync(entity); // 连接点设置到模块

            // 若设置了预览字段，则同时更新预览字段到相应的模版的字段关联表
            if (entity.State && entity.TemplateId > 0 && entity.Fields.Any())
            {
                valueCount = entity.Fields.Count(e => e > 0);
                var relationGenerator = CreateGenerator<TemplateHyperLinkRelationEntity>(valueCount);
                // Relation ids are drawn while AddRangeAsync enumerates this projection, so the
                // batch size must equal the count of positive fields computed just above.
                var relations = entity.Fields.Where(e => e > 0).Select(e => new TemplateHyperLinkRelationEntity { Id = relationGenerator.Next(), TemplateId = entity.Owner, FieldId = e, LinkId = entity.Id });
                await AddRangeAsync(relations);
            }

            // Unlike the connection case, the filter rules are built after the entity has been
            // staged.
            SqlAbstractSyntaxTree.BuildCondition(entity); // 生成过滤器表达式构建规则
        }

        /// <summary>
        /// Removes the link, the nodes held in Nodes, and every stored relation row whose LinkId
        /// equals the link id. The relation rows are removed as key-only stubs.
        /// </summary>
        public async Task DeleteTemplateLinkAsync(TemplateHyperLinkEntity entity)
        {
            // 当访问者模块被移除时， 要移除其所属连接点
            RemoveRange(entity.Nodes); 

            // 移除访问者中
            Remove(entity);

            // 移除涉及到的模板连接字段关系
            var relations = this.CurrentContext.Set<TemplateHyperLinkRelationEntity>().Where(e => e.LinkId == entity.Id);
            RemoveRange(relations.Select(e => new TemplateHyperLinkRelationEntity { Id = e.Id })); // 仅设置key即可

            _logger.LogInformation($"delete 1 entity {typeof(TemplateHyperLinkEntity)} ,identity = {entity.Id}");
            await Task.CompletedTask;
        }

        /// <summary>
        /// Applies an edited hyperlink. There is no template-change check: existing nodes are
        /// removed, updated or inserted purely by row state and field ids. Relation rows are always
        /// removed, and they are rebuilt only when the link is enabled with a target template and
        /// Fields, so disabling a link clears its relations. Id, Owner and Seq are excluded from
        /// the update, as they are for connections.
        /// </summary>
        public async Task UpdateTemplateLinkAsync(TemplateHyperLinkEntity entity)
        {
            // 移除未定义的节点， 或待删除的节点
            var rejectNodes = entity.Nodes.Where(e => e.Id >0 && (e.RowState == RowState.Deleted || e.FromField <=0 || e.DestField <=0));
            RemoveRange(rejectNodes);

            // 中间表简单操作= 先删除，后新增
            var oldRelations = this.CurrentContext.Set<TemplateHyperLinkRelationEntity>().Where(e => e.LinkId == entity.Id);
            // Removal is staged before the new relations are added, so afterwards the relation
            // rows reflect only the current Fields list.
            RemoveRange(oldRelations.Select(e => new TemplateHyperLinkRelationEntity { Id = e.Id })); // 仅设置key即可

            // 更新节点
            var modifyNodes = entity.Nodes.Where(e => e.RowState == RowState.Modified && e.Id > 0 && e.FromField >0 && e.DestField>0);
            UpdateRange(modifyNodes);

            // 新增过滤器
            var addNodes = entity.Nodes.Where(e => e.RowState == RowState.Added && e.Id == 0 && e.FromField > 0 && e.DestField>0).ToList();
            if (addNodes.Any())
            {
                var generator = CreateGenerator<TemplateHyperLinkEntity>(addNodes.Count);
                await base.AddRangeAsync(addNodes.Select(e => { e.Id = generator.Next(); e.Owner = entity.Id; return e; }));
            }

            // 更新操作类型
            var model = Update(entity);

            // 设置不允许更新的属性
            model.Property(e => e.Id).IsModified = false;
            // Owner and Seq, like Id, keep their stored values; reordering goes through
            // UpdateTemplateLinkSeqAsync.
            model.Property(e => e.Owner).IsModified = false;
            model.Property(e => e.Seq).IsModified = false;
            // 暂不支持修改自身Seq， 请使用特定的操作 UpdateTemplateLinkSeq

            // 更新预览字段时，同时更新模板连接字段关系表
            if(entity.State && entity.TemplateId >0 && entity.Fields.Any())
            {
                // The count of positive field ids sizes the generator batch that the projection
                // below draws from.
                var valueCount = entity.Fields.Count(e => e > 0);
                var relationGenerator = CreateGenerator<TemplateHyperLinkRelationEntity>(valueCount);
                var relations = entity.Fields.Where(e => e >0).Select(e => new TemplateHyperLinkRelationEntity { Id = relationGenerator.Next(), TemplateId = entity.Owner, FieldId = e, LinkId = entity.Id});
                await AddRangeAsync(relations);
            }

            // The filter rules are rebuilt last, after the update and the relations are staged.
            SqlAbstractSyntaxTree.BuildCondition(entity); // 生成过滤器表达式构建规则
        }

        /// <summary>
        /// Reorders a hyperlink among siblings that share its Owner and have HyperLinkType 0. It
        /// uses the same Id and Seq stubs and the same Seq-only callback as
        /// UpdateTemplateConnectSeqAsync.
        /// </summary>
        public async Task UpdateTemplateLinkSeqAsync(TemplateHyperLinkEntity entity)
        {
            // 定位当前和所有相关访问者集合
            // 模块的父模块
            var relatedEntities = await this.CurrentContext.Set<TemplateHyperLinkEntity>().AsQueryable().Where(e => e.Owner == entity.Owner && e.HyperLinkType == 0)
                .OrderBy(d=>d.Seq)
                .Select(e => new TemplateHyperLinkEntity { Id = e.Id, Seq = e.Seq })
                .ToListAsync();

            var entityType = typeof(TemplateHyperLinkEntity);
            var id = entityType.GetProperty(nameof(TemplateHyperLinkEntity.Id));
            var seq = entityType.GetProperty(nameof(TemplateHyperLinkEntity.Seq));
            var seqSetter = new Action<TemplateHyperLinkEntity>(e => {
                CurrentContext.Entry(e).Property(p => p.Seq).IsModified = true;
                return;
            });

            UpdateEntitySeq<TemplateHyperLinkEntity>(entity, relatedEntities, id, seq, seqSetter);
        }

        /// <summary>
        /// Toggles State for a HyperLinkType 0 link; links of other types and unknown ids are left
        /// alone.
        /// </summary>
        public async Task PatchTemplateLinkAsync(int id, int state)
        {
            var entity = await this.CurrentContext.Set<TemplateHyperLinkEntity>().Where(e => e.Id == id && e.HyperLinkType ==0).FirstOrDefaultAsync();
            if(entity !=null)
            {
                entity.State = state!=0;
                this.Update(entity).Property(e=>e.State).IsModified = true;
            }
        }

        /// <summary>
        /// Builds the same ten-row text SQL preview as GetConnectFormAsync, but from a hyperlink's
        /// nodes and sheets. The only visible difference is that the fill date column is not hidden
        /// in the header.
        /// </summary>
        public async Task<object> GetLinkFormAsync_old(TemplateHyperLinkEntity entity, LinkFormRequest request)
        {
            var form = request.DataSheets.First(e => e.Owner == entity.TemplateId && e.Type == 0);
            var fromMaster = request.DataSheets.First(e => e.Owner == entity.Owner && e.Type == 0);
            DataSheetEntity fromDetail = entity.FromSheet == null? null: request.DataSheets.FirstOrDefault(e => e.Id == entity.FromSheet);

            // 查询数据并输出列结构
            var db = CurrentContext.GetDbConnection();
            var sqlQuery = db.CreateCommand();
            DataTable dataTable = null;
            var commandText = new StringBuilder(512);
            commandText.Append("SELECT TOP 10 t.rid,u.user_name AS userName,t.fillDate ");
            dynamic rid = new ExpandoObject();
            rid.hide = true;
            rid.baseType = 3;
            rid.dataType = 302;
            rid.name = "ID";
            rid.column = "rid";

            dynamic fillUid = new ExpandoObject();
            fillUid.hide = false;
            fillUid.baseType = 1;
            fillUid.dataType = 101;
            fillUid.name = "填报人";
            fillUid.column = "userName";

            // 定义查询表单的基础字段
            dynamic fillTime = new ExpandoObject();
            fillTime.hide = false;
            fillTime.baseType = 4;
            fillTime.dataType = 407;
            fillTime.name = "填报时间";
            fillTime.column = "fillDate";

            var header = new List<dynamic> { rid, fillUid, fillTime };

            // 若定义了预览数据元时，则将它们拼入查询表单中， 且加入表头
            if (entity.PreviewFields != null && entity.PreviewFields.Any())
            {
                foreach (var field in form.Children.Where(e=>entity.PreviewFields.Contains(e.Id)))
                {
                    commandText.Append($", t.{field.Column} AS f_{field.Id}");

                    dynamic column = new ExpandoObject();
                    column.hide = false;
                    column.baseType = field.BaseType;
                    column.dataType = field.DataType;
                    column.name = field.Name;
                    column.column = $"f_{field.Id}";
                    header.Add(column);
                }
            }

            commandText.Append($" FROM {form.TableName} AS t LEFT JOIN TB_SYS_USER AS u ON t.FillUserID = u.id ");

            var hasCondition = false;
            if(request.RecordId >0)
            {
                // 1. 连接模版
                // 根据传入的rid和索引查询相应数据记录
                var mappings = new List<KeyValuePair<DataFieldEntity, DataFieldEntity>>();
                foreach (var expr in entity.Nodes)
                {
                    var left = fromMaster.Children.FirstOrDefault(e => e.Id == expr.FromField);
                    if (left == null && fromDetail != null)
                    {
                        left = fromDetail.Children.FirstOrDefault(e => e.Id == expr.FromField);
                    }

                    if (left != null)
                    {
                        var right = form.Children.FirstOrDefault(e => e.Id == expr.DestField);
                        if (right != null)
                        {
                            mappings.Add(KeyValuePair.Create(left, right));
                        }
                    }
                }

                hasCondition = mappings.Any();
                if (hasCondition)
                {
                    // Builds the same derived source table s as the connection preview, with @p0
                    // bound to RecordId and, for a detail sheet, @p1 bound to Index.
                    commandText.Append(",(SELECT TOP(1) fm.rid,");
                    // 若有明细数据可用， 则添加其主键
                    if (fromDetail != null)
                    {
                        commandText.Append("fd.OBYID,");
                    }

                    commandText.AppendJoin(',', mappings.Select(e => e.Key.Owner == fromMaster.Id ? $"fm.{e.Key.Column}" : $"fd.{e.Key.Column}"));
                    commandText.Append($" FROM {fromMaster.TableName} AS fm");
                    if (fromDetail != null)
                    {
                        commandText.Append($" LEFT JOIN {fromDetail.TableName} AS fd ON fm.rid = fd.rid");
                    }
                    commandText.Append(" WHERE fm.rid = @p0");
                    if (fromDetail != null)
                    {
                        commandText.Append(" AND fd.OBYID = @p1");
                    }
                    commandText.AppendLine(") AS s");

                    var param0 = sqlQuery.CreateParameter();
                    param0.ParameterName = "p0"; // 消除Sql注入风险!!
                    param0.DbType = DbType.Int32;
                    param0.Value = request.RecordId;
                    param0.Direction = ParameterDirection.Input;
                    sqlQuery.Parameters.Add(param0);

                    if(fromDetail!=null)
                    {
                        var param1 = sqlQuery.CreateParameter();
                        param1.ParameterName = "p1"; // 消除Sql注入风险!!
                        param1.DbType = DbType.Int32;
                        param1.Value = request.Index;
                        param1.Direction = ParameterDirection.Input;
                        sqlQuery.Parameters.Add(param1);
                    }

                    commandText.Append("WHERE 1=1");
                    foreach (var pair in mappings)
                    {
                        commandText.Append($" AND t.{pair.Value.Column} = s.{pair.Key.Column}");
                    }
                }
            }
            else
            {
                // 2. 插入模版
                var index = 0;
                var data = (JObject) request.Param;

                // Posted JSON values found by sheet id and field id become string parameters p0,
                // p1 and onward, exactly as in the connection preview.
                commandText.Append(" WHERE 1=1 ");
                foreach (var expr in entity.Nodes)
                {
                    var sheet = fromMaster;
                    var left = fromMaster.Children.FirstOrDefault(e => e.Id == expr.FromField);
                    if (left == null && fromDetail != null)
                    {
                        sheet = fromDetail;
                        left = fromDetail.Children.FirstOrDefault(e => e.Id == expr.FromField);
                    }

                    if (left != null)
                    {
                        var right = form.Children.FirstOrDefault(e => e.Id == expr.DestField);
                        if (right != null)
                        {
                            var value = data.SelectToken($"$.{sheet.Id}.{left.Id}");
                            if (value != null)
                            {
                                commandText.Append($" AND t.{right.Column} = @p{index} ");
                                // 类型一致才可以构成查询条件
                                var param = sqlQuery.CreateParameter();
                                param.ParameterName = $"p{index}"; // 消除Sql注入风险!!
                                param.DbType = DbType.String;
                                param.Value = value.Value<string>();
                                param.Direction = ParameterDirection.Input;
                                sqlQuery.Parameters.Add(param);
                                index++;
                            }
                        }
                    }
                }

                hasCondition = index > 0;
            }

            if (hasCondition)
            {
                // 生成查询表和执行查询
                var dataAdapter = this.CurrentContext.GetDbProviderFactory().CreateDataAdapter();
                dataAdapter.SelectCommand = sqlQuery;
                dataAdapter.SelectCommand.CommandType = CommandType.Text;
                sqlQuery.CommandText = commandText.ToString();

                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug($"Query command {commandText}");
                }

                // Errors are logged and swallowed; data is then the empty DataTable created before
                // Fill.
                try
                {
                    dataTable = new DataTable();
                    dataAdapter.Fill(dataTable);
                    await Task.CompletedTask;
                }
                catch (Exception exp)
                {
                    _logger.LogError(exp, $"Query command {commandText}");
                }
                finally
                {

                    dataAdapter.Dispose();
                    db.Close();
                }
            }

            // 构造表单对象
            dynamic result = new ExpandoObject();
            if (dataTable ==null)
            {
                result.data = Array.Empty<dynamic>();
            }
            else
            {
                result.data = dataTable;
            }

            result.header = header;
            return result;
        }
        
        /// <summary>
        /// Finds target form rows that match a source record, using the expression builder instead
        /// of text SQL. Only a positive RecordId is handled; otherwise null is returned. Condition
        /// values come from the first row of request.RecordList, keyed by target field id strings.
        /// Without a FromSheet the matched form rows are returned directly. With one, the first
        /// matched row drives a lookup of the source template's master rows, whose columns are
        /// renamed to rid, userName, fillDate or f_ plus the field id.
        /// </summary>
        public async Task<object> GetLinkFormAsync(TemplateHyperLinkEntity entity, LinkFormRequest request)
        {
            var form = request.DataSheets.First(e => e.Owner == entity.TemplateId && e.Type == 0);
            var fromMaster = request.DataSheets.First(e => e.Owner == entity.Owner && e.Type == 0);
            DataSheetEntity fromDetail = entity.FromSheet == null? null: request.DataSheets.FirstOrDefault(e => e.Id == entity.FromSheet);

            var sqlBuilder = CurrentContext.GetService<ISqlExpressionBuilder>();
            if (request.RecordId >0)
            {
                // 1. 连接模版
                // 根据传入的rid和索引查询相应数据记录
                var mappings = new List<KeyValuePair<DataFieldEntity, DataFieldEntity>>();
                foreach (var expr in entity.Nodes)
                {
                    var left = fromMaster.Children.FirstOrDefault(e => e.Id == expr.FromField);
                    if (left == null && fromDetail != null)
                    {
                        left = fromDetail.Children.FirstOrDefault(e => e.Id == expr.FromField);
                    }

                    if (left != null)
                    {
                        var right = form.Children.FirstOrDefault(e => e.Id == expr.DestField);
                        if (right != null)
                        {
                            mappings.Add(KeyValuePair.Create(left, right));
                        }
                    }
                }

                // 2. 表间联接必须满足一项数据关联逻辑
                if (! mappings.Any()) 
                {
                    // No node maps a known source field to a known target field, so there is
                    // nothing to match on.
                    return null;
                }

                // typeMapping holds one relational type for each target field id, derived from the
                // field's BaseType. outputMapping stays empty, so the first converter keeps the
                // query's own column names.
                var typeMapping = new Dictionary<int, RelationalTypeMapping>();
                var outputMapping = new Dictionary<int, string>();
                var predictParams = new List<PredicateParam>();
                // First throws when RecordList is empty; only its first row supplies values.
                var dataRow = request.RecordList.First();

                // 3.1 主表构造筛选条件「start」
                foreach (var pair in mappings)
                {
                    // TryAdd fails for a target field that is already mapped, so two nodes
                    // pointing at the same target field produce a single predicate, from the
                    // first. A predicate is added only when the row has a value for that field.
                    // The value is passed as a string together with the field's BaseType.
                    if(typeMapping.TryAdd(pair.Value.Id, GetFieldTypeMapping(pair.Value.BaseType)) &&
                        dataRow.ContainsKey(pair.Value.Id.ToString()))
                    {
                        predictParams.Add(new PredicateParam(pair.Value.Id.ToString(), PredicateOperation.Equal, dataRow[pair.Value.Id.ToString()].ToString(), pair.Value.Id, pair.Value.BaseType));
                    }
                }

                // 3.2 附加到数据表单查询语句中， 构造备选紧查询数据
                var query = sqlBuilder.SelectRows(form, form.Children, 1,1);
                if(predictParams.Any())
                {
                    // 构造筛选条件
                    var predicts = sqlBuilder.BuildPredicate(query, form, predictParams, typeMapping);
                    var logicExpr = sqlBuilder.BuildLogicPredicate(predicts, true);
                    
                    // 将条件附加到查询选择器
                    query.SelectExpression.ApplyPredicate(logicExpr);
                }

                // 3.3 执行查询
                var sqlGen = CurrentContext.GetService<IInnerService<ISqlGeneratorFactory>>().Service.CreateExtQueryGenerator();
                var command = sqlGen.GetCommand(query.SelectExpression);
                var parameterObject = DbContextProvider.CreateParameterObject(query.ParameterValues);
                var table = new DataTable();
                using (var reader = await command.ExecuteReaderAsync(parameterObject))
                {
                    table.Load(reader.DbDataReader);
                }

                // With an empty outputMapping no column is renamed, so Convert hands back the
                // loaded table unchanged.
                var output = TemplateRelationRepository.CreateDataConverter(query.SelectExpression.Projection.Select(e => e.Expression).ToList(), outputMapping);
                if(entity.FromSheet == null)
                {
                    return output.Convert(table);
                }

                // 4. 从数据列表抓取查询条件，构造主表查询
                // 查询主表可用的SELECT（行）语句
                if(table.Rows.Count <1)
                {
                    // There is a source sheet but no matching form row, so there is no value to
                    // carry into the master lookup.
                    return null;
                }

                // 用于连接明细数据的连接键
                var joinFields = fromMaster.Children.Where(e => e.NormalizedId == (int)DefinedColumn.Id || e.NormalizedId == (int)DefinedColumn.FillUid || e.NormalizedId == (int)DefinedColumn.FiilDate).ToList();
                var majorQuery = sqlBuilder.SelectMasterRows(fromMaster, joinFields);

                // Only the first matched form row supplies values; any further rows are ignored.
                var dataRow2 = table.Rows[0];
                predictParams = new List<PredicateParam>();
                typeMapping = new Dictionary<int, RelationalTypeMapping>();
                foreach (var expr in entity.Nodes)
                {
                    // Here DestField is looked up among the source master's fields, not the target
                    // form's fields. The value is read from the first result's column named by
                    // that field's id string.
                    var right = fromMaster.Children.FirstOrDefault(e => e.Id == expr.DestField);
                    if (right != null)
                    {
                        // 筛选条件中明细数据的部分，
                        // 当作保护条件，避免主表本身存在重复连接键
                        if (!table.Columns.Contains(right.Id.ToString()))
                        {
                            // A field whose id is not a column of the first result is skipped, so
                            // only values that were actually returned can narrow the master query.
                            continue; 
                        }

                        // ContainsKey keeps one type entry per field. Unlike the first step, a
                        // repeated field still adds its predicate each time.
                        if(!typeMapping.ContainsKey(right.Id))
                        {
                            typeMapping.Add(right.Id, GetFieldTypeMapping(right.BaseType));
                        }
                        
                        // 构造主表查询条件
                        predictParams.Add(new PredicateParam(right.Id.ToString(), PredicateOperation.Equal, dataRow2[right.Id.ToString()].ToString(), right.Id, right.BaseType));
                    }
                }

                if(predictParams.Any())
                {
                    // 构造筛选条件
                    var predicts = sqlBuilder.BuildPredicate(majorQuery, fromMaster, predictParams, typeMapping);
                    var logicExpr = sqlBuilder.BuildLogicPredicate(predicts, true);
                    
                    // 将条件附加到查询选择器
                    majorQuery.SelectExpression.ApplyPredicate(logicExpr);
                }

                command = sqlGen.GetCommand(majorQuery.SelectExpression);
                parameterObject = DbContextProvider.CreateParameterObject(majorQuery.ParameterValues);
                table = new DataTable();
                using (var reader = await command.ExecuteReaderAsync(parameterObject))
                {
                    table.Load(reader.DbDataReader);
                }

                // Every source master field id maps to an empty name, so each projected column
                // with a known id is renamed by GetOutputName, for example to rid, userName,
                // fillDate, or f_57 for field 57. ToDictionary throws if two fields share an id.
                return TemplateRelationRepository.CreateDataConverter(majorQuery.SelectExpression.Projection.Select(e => e.Expression).ToList(), fromMaster.Children.ToDictionary(e=>e.Id, e=>string.Empty)).Convert(table);
            } // end of request.RecordId > 0

            // 构造请求数据时，返回空
            return null;
        }
        #endregion

        /// <summary>
        /// Derives Type from the source sheet. With no source sheet the type is HorizontalClosed. A
        /// source sheet with a FromField value gives VerticalNotRelated. Otherwise a database check
        /// decides: HorizontalClosed when the sheet exists with Type 0, and Horizontal when it has
        /// another type or does not exist.
        /// </summary>
        private async Task SetConnectType(TemplateConnectEntity entity)
        {
            // 1. 无原始数据集的为横向连接
            if (entity.FromSheet == null)
            {
                entity.Type = (int)ConnectTypes.HorizontalClosed;
            }
            else if (entity.FromSheet != null && !string.IsNullOrEmpty(entity.FromField))
            {
                // 3. 有原始明细数据集且填充字段时为纵向连接
                entity.Type = (int)ConnectTypes.VerticalNotRelated;
            } 
            else
            {
                // 2. 有原始数据集时，按其是否为主表区分横向连接类型
                entity.Type = (await this.CurrentContext.Set<DataSheetEntity>().Where(e => e.Id == entity.FromSheet && e.Type == 0).AnyAsync()) ? (int)ConnectTypes.HorizontalClosed : (int)ConnectTypes.Horizontal;
            }
        }

        /// <summary>
        /// Loads a code entity and its nodes in Seq order, or returns null for an unknown id.
        /// Unlike connections, no template name or preview fields are filled in.
        /// </summary>
        public async Task<TemplateCodeEntity> GetTemplateCodeAsync(int id, bool tracking)
        {
            var entity = await this.EntityQuery<TemplateCodeEntity>(tracking).Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity == null)
            {
                return null;
            }

            entity.Nodes = await this.EntityQuery<TemplateCodeNodeEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync();
            return entity;
        }

        /// <summary>
        /// Stages a new code entity with its new nodes. FilterTemplateCodeNodes runs first and
        /// resets nodes that do not suit the entity's Function to Unchanged, so the Added filter
        /// below skips them. For Function 2 and 3, nodelimit also requires both field ids to be
        /// positive. Function 4 therefore inserts no nodes, and the batch holds only the parent's
        /// key. Seq is one past the highest sibling Seq under the same Owner, or 0.
        /// </summary>
        public async Task AddTemplateCodeAsync(TemplateCodeEntity entity)
        {
            // For functions other than 2 and 3, any Added node without an id is accepted.
            Func<TemplateCodeNodeEntity, bool> nodelimit = node => true;
            if(entity.Function == 2 || entity.Function == 3)
            {
                nodelimit = node => node.FromField > 0 && node.DestField>0;
            }

            // 移除特定或不在处理范围内功能的映射
            FilterTemplateCodeNodes(entity); 
            var addNodes = entity.Nodes.Where(e => e.RowState == RowState.Added && e.Id == 0).Where(nodelimit).ToList();
            var valueCount = addNodes.Count + 1;

            // 批量生成主键值, 主键生成器中自动处理已存在的键值
            var generator = CreateGenerator<TemplateCodeEntity>(valueCount);
            entity.Id = await generator.NextAsync();

            if (addNodes.Any())
            {
                addNodes.All(e => {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });

                await base.AddRangeAsync(addNodes); // 设置到访问者连接点
            }

            entity.Seq = (await this.CurrentContext.Set<TemplateCodeEntity>().Where(e => e.Owner == entity.Owner).MaxAsync(e => (int?)e.Seq) ?? -1) + 1;
            await AddAsync(entity); // 连接点设置到模块
        }

        /// <summary>
        /// Removes the field bindings whose CodeId references this entity, then the nodes held in
        /// Nodes, then the entity itself, and logs the id.
        /// </summary>
        public async Task DeleteTemplateCodeAsync(TemplateCodeEntity entity)
        {
            // 移除绑定
            var bindings = this.CurrentContext.Set<TemplateFieldCodeEntity>().Where(e => e.CodeId == entity.Id);
            RemoveRange(bindings);

            // 当访问者模块被移除时， 要移除其所属连接点
            RemoveRange(entity.Nodes);

            // 移除访问者中
            Remove(entity);

            _logger.LogInformation($"delete 1 entity {typeof(TemplateCodeEntity)} ,identity = {entity.Id}");
            await Task.CompletedTask;
        }

        /// <summary>
        /// Applies an edited code entity. Nodes are first filtered as in AddTemplateCodeAsync,
        /// which also turns unsuitable Modified or Deleted nodes into Unchanged, so they are
        /// neither updated nor removed. If the stored Function differs, all stored nodes are
        /// removed as key-only stubs and only new nodes are inserted. Otherwise nodes are removed,
        /// updated or inserted by row state. Id, Owner and Seq keep their stored values.
        /// </summary>
        public async Task UpdateTemplateCodeAsync(TemplateCodeEntity entity)
        {
            Func<TemplateCodeNodeEntity, bool> nodelimit = node => true;
            if (entity.Function == 2 || entity.Function == 3)
            {
                nodelimit = node => node.FromField > 0 && node.DestField > 0;
            }

            // 移除特定或不在处理范围内功能的映射
            FilterTemplateCodeNodes(entity); 
            List<TemplateCodeNodeEntity> addNodes;
            // 创建连接类型变化了，要清空子节点
            if(await this.CurrentContext.Set<TemplateCodeEntity>().AnyAsync(e => e.Id == entity.Id && e.Function != entity.Function))
            {
                // The function has changed, so every stored node is deleted, whatever the incoming
                // row states say.
                var dbNodes = this.CurrentContext.Set<TemplateCodeNodeEntity>().AsQueryable().Where(e => e.Owner == entity.Id);
                RemoveRange(dbNodes.Select(e => new TemplateCodeNodeEntity { Id = e.Id }));
                addNodes = entity.Nodes.Where(e => e.RowState == RowState.Added && e.Id == 0).Where(nodelimit).ToList();
            }
            else
            {
                // 移除待删除的节点
                var remove = entity.Nodes.Where(e => e.Id > 0 && e.RowState == RowState.Deleted);
                RemoveRange(remove);

                // 更新节点
                var modifyNodes = entity.Nodes.Where(e => e.RowState == RowState.Modified && e.Id > 0);
                UpdateRange(modifyNodes);

                // 新增过滤器
                addNodes = entity.Nodes.Where(e => e.RowState == RowState.Added && e.Id == 0).Where(nodelimit).ToList();
            }

            if (addNodes.Any())
            {
                var generator = CreateGenerator<TemplateCodeEntity>(addNodes.Count);
                await base.AddRangeAsync(addNodes.Select(e => { e.Id = generator.Next(); e.Owner = entity.Id; return e; }));
            }

            // 更新操作类型
            var model = Update(entity);

            // 设置不允许更新的属性
            model.Property(e => e.Id).IsModified = false;
            // Owner and Seq are kept like Id; order changes go through UpdateTemplateCodeSeqAsync.
            model.Property(e => e.Owner).IsModified = false;
            model.Property(e => e.Seq).IsModified = false;
            // 暂不支持修改自身Seq， 请使用特定的操作 UpdateTemplateCodeSeq
        }

        /// <summary>
        /// Reorders a code entity among siblings with the same Owner. It passes Id and Seq stubs
        /// and a Seq-only modified callback to UpdateEntitySeq.
        /// </summary>
        public async Task UpdateTemplateCodeSeqAsync(TemplateCodeEntity entity)
        {
            // 定位当前和所有相关访问者集合
            // 模块的父模块
            var relatedEntities = await this.CurrentContext.Set<TemplateCodeEntity>().AsQueryable().Where(e => e.Owner == entity.Owner)
                .OrderBy(d=>d.Seq)
                .Select(e => new TemplateCodeEntity { Id = e.Id, Seq = e.Seq })
                .ToListAsync();

            var entityType = typeof(TemplateCodeEntity);
            var id = entityType.GetProperty(nameof(TemplateCodeEntity.Id));
            var seq = entityType.GetProperty(nameof(TemplateCodeEntity.Seq));
            var seqSetter = new Action<TemplateCodeEntity>(e => {
                CurrentContext.Entry(e).Property(p => p.Seq).IsModified = true;
                return;
            });

            UpdateEntitySeq<TemplateCodeEntity>(entity, relatedEntities, id, seq, seqSetter);
        }

        /// <summary>
        /// Enables or disables a code entity: a nonzero state means true, and an unknown id changes
        /// nothing.
        /// </summary>
        public async Task PatchTemplateCodeAsync(int id, int state)
        {
            var entity = await this.CurrentContext.Set<TemplateCodeEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity != null)
            {
                entity.State = state != 0;
                this.Update(entity).Property(e => e.State).IsModified = true;
            }
        }

        /// <summary>
        /// Gives a field-code binding one key from a single-value generator batch for
        /// TemplateCodeEntity, then adds the binding to the context directly rather than through
        /// the base helpers.
        /// </summary>
        public async Task AddTemplateCodeBindingAsync(TemplateFieldCodeEntity entity)
        {
            var generator = CreateGenerator<TemplateCodeEntity>(1);
            entity.Id = await generator.NextAsync();
            CurrentContext.Add<TemplateFieldCodeEntity>(entity);
        }

        /// <summary>
        /// Removes a binding by id when it is found and logs the removal; a missing id does
        /// nothing.
        /// </summary>
        public async Task DeleteTemplateCodeBindingAsync(int id)
        {
            var entity = await this.CurrentContext.Set<TemplateFieldCodeEntity>().FirstOrDefaultAsync(e=>e.Id == id);
            if (entity != null)
            {
                CurrentContext.Remove<TemplateFieldCodeEntity>(entity);
                _logger.LogInformation($"delete 1 entity {typeof(TemplateFieldCodeEntity)} ,identity = {entity.Id}");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Text SQL form of the code output; functions other than 1, 2 and 3 return null. It reads
        /// the mapped source columns of record recordId from the current template's master table.
        /// The adapter carries a table mapping that names each column after DestFieldName for
        /// Function 1, or after the target field id otherwise. Functions 1 and 2 return that table.
        /// Function 3 then uses its first row to query the target template's master table, on each
        /// node whose target field is among the returned columns.
        /// </summary>
        public async Task<object> GetTemplateCodeOutputAsync_old(TemplateCodeEntity entity, int recordId)
        {
            // 仅处理数据传递类功能
            if (entity.Function != 2 && entity.Function != 3 && entity.Function != 1)
            {
                return null;
            }

            var isTransferByRecord = entity.Function == 1;
            var sheets = await this.GetTemplateSheetAndFields(e => (e.Owner == entity.Owner || e.Owner == entity.TemplateId) && e.Type == 0,
                e => new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName
                },
                e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column
                }, false);

            var form = sheets.First(e => e.Owner == entity.Owner && e.Type == 0);
            // fromMaster is null when the target template has no master sheet; Function 1 works
            // without it.
            var fromMaster = sheets.FirstOrDefault(e => e.Owner == entity.TemplateId && e.Type == 0);

            // Used both as the DataTable name and as the mapped table name: the target master
            // sheet id, or table when there is no such sheet.
            var tableName = fromMaster?.Id.ToString() ?? "table";
            var tableMapping = new DataTableMapping(form.TableName, tableName);
            var columns = new List<string>(entity.Nodes.Count);
            // Nodes without a positive FromField, or whose FromField is not a source field, add no
            // column. For Function 1 a node also needs a DestFieldName; otherwise its DestField
            // must be a field of the target sheet.
            foreach (var mapping in entity.Nodes.Where(e => e.FromField > 0))
            {
                var from = form.Children?.FirstOrDefault(e => e.Id == mapping.FromField);
                if (from == null)
                {
                    continue;
                }

                if (isTransferByRecord)
                {
                    if (!string.IsNullOrEmpty(mapping.DestFieldName))
                    {
                        columns.Add(from.Column);
                        tableMapping.ColumnMappings.Add(from.Column, mapping.DestFieldName);
                    }
                }
                else
                {
                    var destField = fromMaster?.Children?.FirstOrDefault(e => e.Id == mapping.DestField);
                    if (destField != null)
                    {
                        columns.Add(from.Column);
                        tableMapping.ColumnMappings.Add(from.Column, destField.Id.ToString());
                    }
                }
            }

            // With no selected column the SELECT list would be empty, so nothing is queried.
            if(!columns.Any())
            {
                return null;
            }

            // 第一步：参照条件得到源数据的结果表
            var commandText = new StringBuilder("SELECT ", 256);
            commandText.AppendJoin(',', columns);
            // Source columns C1 and C2 give SELECT C1,C2 FROM the source table WHERE RID=@rid,
            // with recordId bound to @rid.
            commandText.Append($" FROM {form.TableName} WHERE RID=@rid");

            var db = CurrentContext.Database.GetDbConnection();
            var dbFactory = CurrentContext.GetDbProviderFactory();
            var sqlQuery = db.CreateCommand();
            sqlQuery.CommandType = CommandType.Text ;
            sqlQuery.CommandText = commandText.ToString();
            var param0 = sqlQuery.CreateParameter();
            param0.ParameterName = "@rid";
            param0.DbType = DbType.Int32;
            param0.Value = recordId;
            param0.Direction = ParameterDirection.Input;
            sqlQuery.Parameters.Add(param0);

            var dataAdapter = dbFactory.CreateDataAdapter();
            dataAdapter.TableMappings.Add(tableMapping);
            dataAdapter.SelectCommand = sqlQuery;

            var table =new DataTable(tableName);
            try
            {
                // The count is logged against an expected single row. Extra rows are kept, but
                // only the first one is used later.
                var count = dataAdapter.Fill(table);
                _logger.LogInformation($"Fetch {count} rows(expected 1) source data of template-code {entity.Id} with rid = {recordId}");
            }
            catch(Exception exp)
            {
                // Errors here are logged as warnings and end the method with null.
                _logger.LogWarning(exp, $"Error happened when fetch data with command={commandText}, rid={recordId}");
                return null;
            }

            // Functions 1 and 2 stop after the first step and return the source rows.
            if(entity.Function == 2 || entity.Function == 1)
            {
                dataAdapter.Dispose();
                return table; // 仅返回原型
            }

            if(table.Rows.Count <1)
            {
                dataAdapter.Dispose();
                return null;     // 无数据可返回
            }

            // 第二步：参照条件得到目标数据的结果表
            dataAdapter.SelectCommand.Parameters.Clear();

            // The target query reuses the adapter and its command after the @rid parameter is
            // cleared. It selects record id, filler name and fill date from the target master
            // table.
            commandText.Clear().Append($"SELECT t.rid,tb_sys_user.user_name AS userName,t.fillDate FROM {fromMaster.TableName} AS t LEFT JOIN tb_sys_user ON t.FillUserID = tb_sys_user.id");
            var index = 0;
            commandText.Append(" WHERE 1=1 ");
            var row = table.Rows[0];
            var command = dataAdapter.SelectCommand;
            foreach (var expr in entity.Nodes)
            {
                var right = fromMaster.Children?.FirstOrDefault(e => e.Id == expr.DestField);
                // A node contributes only when its DestField is a target field and the first
                // result has a column named by that field id string, which is the name registered
                // for it in the table mapping. The value is taken from the first row without an
                // explicit DbType.
                if (right != null && table.Columns.Contains(right.Id.ToString()))
                {
                    commandText.Append($" AND t.{right.Column} = @p{index} ");
                    var param = command.CreateParameter();
                    param.ParameterName = $"p{index}"; // 消除Sql注入风险!!
                    param.Value = row[right.Id.ToString()];
                    param.Direction = ParameterDirection.Input;
                    command.Parameters.Add(param);
                    index++;
                }
            }

            // With no usable condition, every target row would qualify, so null is returned
            // instead of running a query.
            if (index <= 0)
            {
                dataAdapter.Dispose();
                return null; // 无可用的条件
            }

            // 查询，若有，则返回数据
            command.CommandText = commandText.ToString();
            var dest = new DataTable();

            // The return inside try still runs the finally block, so the adapter is disposed and
            // the connection closed on success and on failure alike.
            try
            {
                dataAdapter.Fill(dest);
                return dest;
            }
            catch(Exception exp)
            {
                _logger.LogError(exp, $"Error happened when fetch data with command={commandText}");
            }
            finally
            {
                dataAdapter.Dispose();
                db.Close();
            }

            return null;
        }

        /// <summary>
        /// Expression-builder form of the code output, with the same Function rules. Step one
        /// selects the mapped source fields of record recordId from the current template's master
        /// sheet and renames the result columns through outputMapping. Functions 1 and 2 return
        /// that table. For Function 3, the first source row drives a query on the target template's
        /// master sheet, whose columns are renamed to rid, userName, fillDate or f_ plus the field
        /// id.
        /// </summary>
        public async Task<object> GetTemplateCodeOutputAsync(TemplateCodeEntity entity, int recordId)
        {
            var sqlGenFactory = DbContextProvider.Context.GetService<IInnerService<ISqlGeneratorFactory>>();
            var sqlBuilder = DbContextProvider.Context.GetService<ISqlExpressionBuilder>();

            // 仅处理数据传递类功能
            if (entity.Function != 2 && entity.Function != 3 && entity.Function != 1)
            {
                return null;
            }

            var isTransferByRid = entity.Function == 1; // 1 按rid进行查询
            var sqlGen = sqlGenFactory.Service.CreateExtQueryGenerator();
            var sheets = await this.GetTemplateSheetAndFields(e => (e.Owner == entity.Owner || e.Owner == entity.TemplateId) && e.Type == 0,
                e => new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName
                },
                e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    NormalizedId = e.NormalizedId
                }, true);

            // 构造模板表原型
            var form = sheets.First(e => e.Owner == entity.Owner && e.Type == 0);
            // 构造模板数据目的的模板数据原型
            var fromMaster = sheets.FirstOrDefault(e => e.Owner == entity.TemplateId && e.Type == 0);

            var mappings = new List<DataFieldEntity>(entity.Nodes.Count);
            // outputMapping maps a source field id to its output name: DestFieldName for Function
            // 1, the target field id string otherwise. Mapping source field 41 to target field 77
            // adds the entry 41 to 77. Dictionary.Add throws if two nodes share a source field.
            var outputMapping = new Dictionary<int, string>();
            foreach (var mapping in entity.Nodes.Where(e => e.FromField > 0))
            {
                var from = form.Children?.FirstOrDefault(e => e.Id == mapping.FromField);
                if (from == null)
                {
                    continue;
                }

                if (isTransferByRid)
                {
                    if (!string.IsNullOrEmpty(mapping.DestFieldName))
                    {
                        mappings.Add(from);
                        outputMapping.Add(from.Id, mapping.DestFieldName);
                    }
                }
                else
                {
                    var dest = fromMaster?.Children?.FirstOrDefault(e => e.Id == mapping.DestField);
                    if (dest != null)
                    {
                        mappings.Add(from);
                        outputMapping.Add(from.Id, dest.Id.ToString());
                    }
                }
            }

            if (!mappings.Any())
            {
                return null;
            }

            // 第一步：参照条件得到源数据的结果表
            var selectCtx = sqlBuilder.SelectRows(form, mappings, recordId, 1);
            var sqlCmd = sqlGen.GetCommand(selectCtx.SelectExpression);
            var paramObj = DbContextProvider.CreateParameterObject(selectCtx.ParameterValues);
            var table = new DataTable();
            using (var reader = await sqlCmd.ExecuteReaderAsync(paramObj))
            {
                table.Load(reader.DbDataReader);
            }

            // 结果转换
            var output = CreateDataConverter(selectCtx.SelectExpression.Projection.Select(e => e.Expression).ToList(), outputMapping).Convert(table);

            // 结果直接输出的情形
            if (entity.Function == 2 || isTransferByRid)
            {
                // Convert renames the columns of table itself and returns it, so output and table
                // are the same object. Step two therefore sees the renamed columns, for example 77
                // for source field 41. Functions 1 and 2 end here.
                return output;
            }

            if (table.Rows.Count < 1)
            {
                return null;
            }

            // 第二步：参照条件得到目标数据的结果表
            var fillable = fromMaster.Children.Where(e=>e.NormalizedId == (int)DefinedColumn.Id || e.NormalizedId == (int)DefinedColumn.FillUid || e.NormalizedId == (int)DefinedColumn.FiilDate).ToList();
            var cmdWithCondition = sqlBuilder.SelectMasterRows(fromMaster, fillable);
            var row = table.Rows[0];
            var predicates = new List<PredicateParam>();
            var predictTypeMapping = new Dictionary<int, RelationalTypeMapping>();
            foreach (var expr in entity.Nodes)
            {
                var filter = fromMaster.Children?.FirstOrDefault(e => e.Id == expr.DestField);
                // Only nodes whose target field was renamed into a column of the first result
                // become predicates. The value is read from its first row as a string, together
                // with the field's BaseType. A repeated field adds its type once but its predicate
                // each time.
                if (filter != null && table.Columns.Contains(filter.Id.ToString()))
                {
                    if(!predictTypeMapping.ContainsKey(filter.Id))
                    {
                        predictTypeMapping.Add(filter.Id, GetFieldTypeMapping(filter.BaseType));
                    }
                    predicates.Add(new PredicateParam(filter.Id.ToString(), PredicateOperation.Equal, row[filter.Id.ToString()].ToString(), filter.Id, filter.BaseType));
                }
            }

            // Without predicates, no condition is attached to the target query.
            if (predicates.Any())
            {
                // 构造筛选条件
                var predicts = sqlBuilder.BuildPredicate(cmdWithCondition, fromMaster, predicates, predictTypeMapping);
                var logicExpr = sqlBuilder.BuildLogicPredicate(predicts, true);
                // 将条件附加到查询选择器
                cmdWithCondition.SelectExpression.ApplyPredicate(logicExpr);
            }

            // 查询，若有，则返回数据
            var expSqlCmd = sqlGen.GetCommand(cmdWithCondition.SelectExpression);
            var expParamObj = DbContextProvider.CreateParameterObject(cmdWithCondition.ParameterValues);
            table = new DataTable();
            using (var reader = await expSqlCmd.ExecuteReaderAsync(expParamObj))
            {
                table.Load(reader.DbDataReader);
            }

            // As in GetLinkFormAsync, an empty-name entry for every target field makes the
            // converter fall back to GetOutputName for each projected column with a known id.
            return CreateDataConverter(cmdWithCondition.SelectExpression.Projection.Select(e => e.Expression).ToList(), fromMaster.Children.ToDictionary(e=>e.Id, e=>string.Empty)).Convert(table);
        }
        #region 公共帮助方法段
        /// <summary>
        /// Validates a connection's ExecFilter text and stores its parsed tree. It loads every
        /// sheet and field of the owning template, wraps them in a syntax-tree context attached to
        /// the entity, then parses and resolves the filter. It returns a localized message when
        /// parsing fails or an identifier cannot be resolved. It returns null on success, and also
        /// when the filter is blank, in which case no tree is stored.
        /// </summary>
        public async Task<string> ParseEntityAsync(TemplateConnectEntity entity)
        {
            // 构造上下文并将其挂载到实体上
            string msg = null;
            IList<SqlFragment> sqlLeafs = null;
            const string EXPRESSION_CONDITION = "条件表达式";

            // 构造寻址空间
            var sheets = await this.GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner,
                e => new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name
                },
                e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name,
                    FieldLength = e.FieldLength,
                    Scale = e.Scale,
                    NormalizedId = e.NormalizedId
                }, true
            );

            var context = SqlAbstractSyntaxTree.CreateContext().WithModel(sheets);
            // The context is attached before the blank check, so even an entity without a filter
            // carries the sheet model.
            entity.WithAttribute(context);

            if (!string.IsNullOrWhiteSpace(entity.ExecFilter))
            {
                var sqlExecFilter = SqlAbstractSyntaxTree.Parser.Parse(entity.ExecFilter, 2, _logger);
                if (sqlExecFilter == null)
                {
                    return Localizer.GetString(LoggingEvents.ParseExpressionFailed, EXPRESSION_CONDITION);
                }

                // Resolution binds the identifiers in the parsed filter against the loaded sheets
                // and fields; any unresolved ones are reported next.
                sqlLeafs = SqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(sqlExecFilter));

                msg = SqlAbstractSyntaxTree.ReportUnknownIdentifier(sqlLeafs);
                if (msg != null)
                {
                    return Localizer.GetString(LoggingEvents.UnknownIdentifier, "执行条件表达式", msg);
                }

                // The tree is stored only after parsing and resolution have both succeeded.
                entity.AstPackage().Condition = sqlExecFilter;
            }
            
            return null;
        }

        /// <summary>
        /// Rebuilds the ExecFilter text of a connection from its stored tree; when there is no
        /// package it logs and returns. The sheets looked up by ExecReference form the naming
        /// space, with a fallback to all sheets of the owning template when that lookup finds none.
        /// The translator's DataSheets must be set before Translate is called.
        /// </summary>
        public async Task ReverseEntityAsync(TemplateConnectEntity entity, IExpressionTreeReverseTranslator translator)
        {
            var pacakge = entity.AstPackage();
            if(pacakge.IsNull())
            {
                _logger.LogDebug("TemplateConnectEntity id = {1}, expression package is empty, reverse process skipped", entity.Id);
                return;
            }

            // 构造寻址空间
            var sheets = await this.GetSheetAndFieldsAsync(new[] { entity.ExecReference });
            if(!sheets.Any())
            {
                sheets = await this.GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner,
                    e => new DataSheetEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Type = e.Type,
                        TableName = e.TableName,
                        Name = e.Name
                    },
                    e => new DataFieldEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        BaseType = e.BaseType,
                        Column = e.Column,
                        Name = e.Name
                    }, true
                );
            }

            // 对象表达式也会变为对应的原始表达式
            translator.DataSheets = sheets;

            if (pacakge.Condition != null)
            {
                entity.ExecFilter = translator.Translate(pacakge.Condition);
                _logger.LogDebug("TemplateConnectEntity id = {1}, reverse exec filter expression {2}", entity.Id, entity.ExecFilter);
            }
        }

        /// <summary>
        /// Compresses only the ExecFilter part of the entity's expression info. It completes
        /// synchronously.
        /// </summary>
        public Task CompressEntityAsync(TemplateConnectEntity entity)
        {
            var info = entity.ExpressionInfo();
            SqlAbstractSyntaxTree.CompressExpression(info, ExpressionPart.ExecFilter);
            return Task.CompletedTask;
        }

        /// <summary>
        /// part is cast directly to ExpressionPart, so the caller chooses which part is expanded.
        /// An integer outside the enum is still passed through unchanged.
        /// </summary>
        public Task DecompressEntityAsync(TemplateConnectEntity entity, int part)
        {
            var info = entity.ExpressionInfo();
            SqlAbstractSyntaxTree.DecompressExpression(info, (ExpressionPart)part);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Applies the same validation and tree storage as the connection overload, to a
        /// hyperlink's ExecFilter.
        /// </summary>
        public async Task<string> ParseEntityAsync(TemplateHyperLinkEntity entity)
        {
            // 构造上下文并将其挂载到实体上
            string msg = null;
            IList<SqlFragment> sqlLeafs = null;
            const string EXPRESSION_CONDITION = "条件表达式";

            // 构造寻址空间
            var sheets = await this.GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner,
                e => new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name
                },
                e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name,
                    FieldLength = e.FieldLength,
                    Scale = e.Scale,
                    NormalizedId = e.NormalizedId
                }, true
            );

            var context = SqlAbstractSyntaxTree.CreateContext().WithModel(sheets);
            entity.WithAttribute(context);

            if (!string.IsNullOrWhiteSpace(entity.ExecFilter))
            {
                var sqlExecFilter = SqlAbstractSyntaxTree.Parser.Parse(entity.ExecFilter, 2, _logger);
                if (sqlExecFilter == null)
                {
                    return Localizer.GetString(LoggingEvents.ParseExpressionFailed, EXPRESSION_CONDITION);
                }

                sqlLeafs = SqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(sqlExecFilter));

                msg = SqlAbstractSyntaxTree.ReportUnknownIdentifier(sqlLeafs);
                if (msg != null)
                {
                    return Localizer.GetString(LoggingEvents.UnknownIdentifier, "执行条件表达式", msg);
                }

                entity.AstPackage().Condition = sqlExecFilter;
            }

            return null;
        }

        /// <summary>
        /// Applies the same reverse translation as the connection overload, to a hyperlink,
        /// including the fallback to the owning template's sheets.
        /// </summary>
        public async Task ReverseEntityAsync(TemplateHyperLinkEntity entity, IExpressionTreeReverseTranslator translator)
        {
            var pacakge = entity.AstPackage();
            if (pacakge.IsNull())
            {
                _logger.LogDebug("TemplateHyperLinkEntity id = {1}, expression package is empty, reverse process skipped", entity.Id);
                return;
            }

            // 构造寻址空间
            var sheets = await this.GetSheetAndFieldsAsync(new[] { entity.ExecReference });
            if (!sheets.Any())
            {
                sheets = await this.GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner,
                    e => new DataSheetEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Type = e.Type,
                        TableName = e.TableName,
                        Name = e.Name
                    },
                    e => new DataFieldEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        BaseType = e.BaseType,
                        Column = e.Column,
                        Name = e.Name
                    }, true
                );
            }

            // 对象表达式也会变为对应的原始表达式
            translator.DataSheets = sheets;

            if (pacakge.Condition != null)
            {
                entity.ExecFilter = translator.Translate(pacakge.Condition);
                _logger.LogDebug("TemplateHyperLinkEntity id = {1}, reverse exec filter expression {2}", entity.Id, entity.ExecFilter);
            }
        }

        /// <summary>
        /// Compresses the ExecFilter part of a hyperlink's expression info and completes
        /// synchronously.
        /// </summary>
        public Task CompressEntityAsync(TemplateHyperLinkEntity entity)
        {
            var info = entity.ExpressionInfo();
            SqlAbstractSyntaxTree.CompressExpression(info, ExpressionPart.ExecFilter);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Expands the part of a hyperlink's expression info selected by the integer cast to
        /// ExpressionPart.
        /// </summary>
        public Task DecompressEntityAsync(TemplateHyperLinkEntity entity, int part)
        {
            var info = entity.ExpressionInfo();
            SqlAbstractSyntaxTree.DecompressExpression(info, (ExpressionPart)part);
            return Task.CompletedTask;
        }

        // 工具： 移除TemplateCodeNode特定或不在处理范围内功能的映射
        private void FilterTemplateCodeNodes(TemplateCodeEntity entity)
        {
            // Chooses the nodes that do not fit the entity's Function. For Function 1 these are
            // nodes without a DestFieldName; for Function 2 and 3, nodes missing either field id;
            // for Function 4, every node. Any other function leaves the list untouched.
            Func<TemplateCodeNodeEntity, bool> filter = null;
            switch(entity.Function)
            {
                case 1:
                    filter = e => string.IsNullOrWhiteSpace(e.DestFieldName);
                    break;
                case 2:
                    filter = e => e.FromField <= 0 || !(e.DestField > 0);
                    break;
                case 3:
                    filter = e => e.FromField <= 0 || !(e.DestField > 0);
                    break;
                case 4:
                    filter = e => true;
                    break;
                default:
                    break;
            }

            // 若不满足函数处理条件要求，则略过处理——留给其他客户端处理
            if(filter != null)
            {
                // Resetting RowState to Unchanged hides a node from the Added, Modified and
                // Deleted filters in the add and update methods. All with a lambda that returns
                // true visits every selected node, and a null Nodes list is skipped.
                entity.Nodes?.Where(filter).All(e => {
                    e.RowState = RowState.Unchanged; // 设置为全状态， 使其可以被忽略！
                    return true;
                });
            }
        }

        /// <summary>
        /// Maps field base type codes 1 to 7 to relational type mappings from the expression
        /// factory. Codes 5 and 6 share the string mapping, and any other code has no entry.
        /// </summary>
        private static IReadOnlyDictionary<int, RelationalTypeMapping> CreateFieldTypeMapping(ISqlExpressionFactory factory)
        {
            // 构建为到相关实现的转换表
            return new Dictionary<int, RelationalTypeMapping>
            {
                // 1STRING 2INT 3DOUBLE 4DATE 5BINARY 6TABLEREF 7BOOL
                {1, factory.FindMapping(typeof(String))},
                {2, factory.FindMapping(typeof(int))},
                {3, factory.FindMapping(typeof(double))},
                {4, factory.FindMapping(typeof(DateTime))},
                {5, factory.FindMapping(typeof(string))},
                {6, factory.FindMapping(typeof(string))},
                {7, factory.FindMapping(typeof(bool))},
            };
        }

        /// <summary>
        /// Each read builds a new Lazy, so the dictionary, including its service lookup, is created
        /// again on every GetFieldTypeMapping call.
        /// </summary>
        private Lazy<IReadOnlyDictionary<int, RelationalTypeMapping>> FieldTypeMapping { 
            get {
                return new Lazy<IReadOnlyDictionary<int, RelationalTypeMapping>>(() => { 
                    return CreateFieldTypeMapping(DbContextProvider.Context.GetService<ISqlExpressionBuilder>().ExpressionFactory);
                });
            }
        }

        /// <summary>
        /// Returns null for a base type with no mapping. The callers store that null in their type
        /// dictionary as it is.
        /// </summary>
        private RelationalTypeMapping GetFieldTypeMapping(int type)
        {
            return this.FieldTypeMapping.Value.TryGetValue(type, out var mapping) ? mapping : null;
        }

        /// <summary>
        /// The projection list must follow the column order of the table that is converted later,
        /// since names are matched by position.
        /// </summary>
        private static ITableConverter CreateDataConverter(IReadOnlyList<SqlExpression> projects, IReadOnlyDictionary<int,string> mapping)
        {
            return new TableConverter(projects, mapping);
        }

        /// <summary>
        /// Renames DataTable columns by position. At construction it walks the query projection;
        /// for each column expression whose ColumnId is in the mapping, it records the offset with
        /// the mapped name, or with the GetOutputName result when the name is empty. For example,
        /// projections for id 10 (NormalizedId of a record id) and id 55, with mapping 10 to empty
        /// and 55 to x, give offset 0 to rid and offset 1 to x.
        /// </summary>
        class TableConverter: ITableConverter
        {
            /// <summary>
            /// Maps a projection offset to an output name; Convert matches it against
            /// DataColumn.Ordinal.
            /// </summary>
            readonly IDictionary<int, string> _nameMapping;
            public TableConverter(IReadOnlyList<SqlExpression> projects, IReadOnlyDictionary<int, string> mapping)
            {
                // 建立映射关系
                var result = new Dictionary<int, string>();
                for (int offset = 0; offset < projects.Count; offset++)
                {
                    // The pattern match both casts and tests, so projections of any other
                    // expression type keep their names.
                    if((projects[offset] as ExtSqlColumnExpression) is ExtSqlColumnExpression exp)
                    {
                        if(mapping.TryGetValue(exp.ColumnId, out var name))
                        {
                            if (string.IsNullOrEmpty(name))
                            {
                                result[offset] = GetOutputName(exp);
                            }
                            else
                            {
                                result[offset] = name;
                            }
                        }
                    }
                }

                _nameMapping = result;
            }

            /// <summary>
            /// Renames the columns of the given table in place and returns the same instance.
            /// Columns whose ordinal has no entry keep their names. DataTable rejects a rename that
            /// would duplicate an existing column name.
            /// </summary>
            public object Convert(DataTable table)
            {
                foreach(DataColumn column in table.Columns)
                {
                    if(this._nameMapping.TryGetValue(column.Ordinal, out var name))
                    {
                        column.ColumnName = name;
                    }
                }

                return table;
            }

            /// <summary>
            /// Gives fixed labels to the system columns identified by NormalizedId. Any other
            /// column is named f_ followed by its ColumnId, for example f_57.
            /// </summary>
            private static string GetOutputName(ExtSqlColumnExpression expression)
            {
                // 若数据元ID属于虚拟字段以标签为主
                return expression.NormalizedId switch
                {
                    (int)DefinedColumn.Id => "rid",
                    (int)DefinedColumn.Index => "index",
                    (int)DefinedColumn.RIndex => "row",
                    (int)DefinedColumn.CIndex => "col",
                    (int)DefinedColumn.FillUid => "userName",
                    (int)DefinedColumn.FillOid => "dept_name",
                    (int)DefinedColumn.FiilDate => "fillDate",
                    (int)DefinedColumn.ModUid => "lastModUser",
                    (int)DefinedColumn.ModDate => "lastModDate",
                    (int)DefinedColumn.Tag => "tag",
                    (int)DefinedColumn.Lock => "lockState",
                    (int)DefinedColumn.State => "reportStatus",
                    (int)DefinedColumn.Workflow => "inWorkflow",
                    (int)DefinedColumn.StringTag => "workflowStatus",
                    _ => $"f_{expression.ColumnId}"     // 其他类型以f_<dataelementId>为名称返回
                };
            }
        }

        /// <summary>
        /// Lets the repository hand back converters without exposing TableConverter itself.
        /// </summary>
        private interface ITableConverter
        {
            object Convert(DataTable table);
        }
        #endregion
    }
}
