/*
 * Serves report templates and their category tree: it reads template sheets, sheet fields,
 * categories and stored template files, pages filtered template lists, renumbers and re-parents
 * categories, and stages template-file updates. Reads build EF Core queries on CurrentContext and
 * usually project into new entities that carry only the listed columns, so other properties keep
 * their defaults. Write methods only change which properties of tracked entries count as modified
 * and call no save themselves, so persisting is left to the caller. CheckReportConflict is the one
 * raw SQL path, run through Dapper on the context's own connection.
 */
using Dapper;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    /// <summary>
    /// 模板操作相关.
    /// </summary>
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        private readonly ISqlCommandTranslator _translator;
        private readonly ISqlOperationBuilder _operationBuilder;
        private readonly IExpressionTreeConvertor _expressionTreeConvertor;

        /// <summary>
        /// Fixed descriptors for six system columns of a master table, created once on first access
        /// to Value. Each has Id 0, so they are told apart by NormalizedId and Column. BaseType
        /// mixes literal numbers with SqlDbType.DateTime, and both date columns set ShowDateTime.
        /// </summary>
        private readonly Lazy<List<DataFieldEntity>> _reservedMasterFields = new Lazy<List<DataFieldEntity>>(() => new List<DataFieldEntity>()
        {
            new DataFieldEntity()
            {
                Id = 0,
                NormalizedId = 1,
                Column = "rid",
                Name = "ID",
                BaseType = 3
            },

            new DataFieldEntity()
            {
                Id = 0,
                NormalizedId = 5,
                Column = "user_name",
                Name = "填报人",
                BaseType = 1
            },

            new DataFieldEntity()
            {
                Id = 0,
                NormalizedId = 6,
                Column = "dept_name",
                Name = "填报部门",
                BaseType = 1
            },

            new DataFieldEntity()
            {
                Id = 0,
                NormalizedId = 7,
                Column = "fillDate",
                Name = "填报时间",
                BaseType = (int)SqlDbType.DateTime,
                ShowDateTime = true
            },

            new DataFieldEntity()
            {
                Id = 0,
                NormalizedId = 8,
                Column = "lastModUser",
                Name = "最后修改人",
                BaseType = 1
            },

            new DataFieldEntity()
            {
                Id = 0,
                NormalizedId = 10,
                Column = "lastModDate",
                Name = "最后修改时间",
                BaseType = (int)SqlDbType.DateTime,
                ShowDateTime = true
            }
        });

        /// <summary>
        /// The logger and context provider go to the base class, and the other three services are
        /// kept in the fields above.
        /// </summary>
        public TemplateRepository(
            ILogger<TemplateRepository> logger,
            IDbContextProvider provider,
            ISqlCommandTranslator translator,
            IExpressionTreeConvertor convertor,
            ISqlOperationBuilder operationBuilder)
            : base(logger, provider)
        {
            this._translator = translator;
            this._operationBuilder = operationBuilder;
            this._expressionTreeConvertor = convertor;
        }

        /// <summary>
        /// 获取工作表集合.
        /// </summary>
        /// <param name="templateId"></param>
        /// <returns></returns>
        public async Task<IList<DataSheetEntity>> GetTemplateSheets(int templateId)
        {
            // Returns the sheets whose Owner is the template id, sorted by Seq, or an empty list
            // when there are none. Seq sets the order but is not copied into the results, so it
            // reads as its default there.
            return await this.CurrentContext.Set<DataSheetEntity>()
                .AsQueryable()
                .Where(s => s.Owner == templateId)
                .OrderBy(s => s.Seq)
                .Select(s => new DataSheetEntity()
                {
                    Id = s.Id,
                    Owner = s.Owner,
                    TableName = s.TableName,
                    Name = s.Name,
                    Type = s.Type
                }).ToListAsync();
        }

        /// <summary>
        /// 检查报表表名是否合法.
        /// </summary>
        /// <param name="dataSheet"></param>
        /// <returns></returns>
        public async Task<bool> CheckReportConflict(DataSheetEntity dataSheet, int id)
        {
            // A null sheet or an empty table name gives false at once, with no database query.
            if (string.IsNullOrEmpty(dataSheet?.TableName))
            {
                return false;
            }

            // Both identifiers are quoted by the provider's SQL generation helper, so the quoting
            // fits the database in use. The id is sent as a parameter named by the same helper,
            // never put into the text.
            var generationHelper = DbContextProvider.RuntimeSqlGenerationHelper;

            var sqlCmd = $"SELECT COUNT(*) FROM " +
                $"{generationHelper.DelimitIdentifier(dataSheet.TableName)} " +
                $"WHERE {generationHelper.DelimitIdentifier("RID")} " +
                $"= {generationHelper.GenerateParameterName("rid")}";
            try
            {
                // Dapper binds the anonymous object's rid property to the parameter, and the
                // result is true when one or more rows carry that RID. Any exception, such as a
                // query on a table that does not exist, is logged with the command and id and
                // returned as false.
                return await CurrentContext.Database.GetDbConnection().ExecuteScalarAsync<int>(
                    sqlCmd,
                    new
                    {
                        rid = id
                    }) > 0;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"CheckReportConflict faild with command {sqlCmd}, parameter id {id}");
                return false;
            }
        }

        /// <summary>
        /// 获取字段描述.
        /// </summary>
        /// <param name="tableId"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public async Task<IList<DataFieldEntity>> GetSheetFields(int tableId, int mode = 0)
        {
            IQueryable<DataFieldEntity> query = CurrentContext.Set<DataFieldEntity>().AsQueryable();
            query = query
                .Where(e => e.Owner == tableId)
                .OrderBy(e => e.Seq);

            // Mode 0 projects the listed columns. Any other mode returns the full rows with every
            // mapped column.
            if (mode == 0)
            {
                query = query.Select(e => new DataFieldEntity()
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Column = e.Column,
                    Name = e.Name,
                    DataType = e.DataType,
                    Seq = e.Seq,
                    NormalizedId = e.NormalizedId
                });
            }

            return await query.ToListAsync();
        }

        /// <summary>
        /// 获取当前激活的字段目录.
        /// </summary>
        /// <returns></returns>
        public async Task<IList<CategoryEntity>> GetTemplateCategoryAsync(
            Expression<Func<CategoryEntity, bool>> predicate)
        {
            // With no predicate, only categories of Type 0 are listed, the same type the other
            // category methods here filter on.
            if (predicate == null)
            {
                predicate = e => e.Type == 0;
            }

            // Sorting by ParentId and then Seq keeps siblings next to each other in their display
            // order.
            return await this.CurrentContext.Set<CategoryEntity>()
                .AsQueryable()
                .Where(predicate)
                .OrderBy(e => e.ParentId)
                .ThenBy(e => e.Seq)
                .Select(e => new CategoryEntity() { Id = e.Id, ParentId = e.ParentId, Seq = e.Seq, Name = e.Name, State = e.State, FullPath = e.FullPath, Type = e.Type })
                .ToListAsync(); ;
        }

        /// <summary>
        /// 获取模板的分页查询结果.
        /// </summary>
        /// <returns></returns>
        public async Task<PagingResult<TemplateEntity>> GetTemplateList(TemplatePagingRequest request,
            Expression<Func<TemplateEntity, bool>> filter)
        {
            // Filters add up one after another. Cid 0 means no category filter, a blank Filter
            // means no name match, and Type -1 means any type.
            var query = this.EntityQuery<TemplateEntity>();
            if (filter != null)
            {
                query = query.Where(filter);
            }

            if (request.Cid != 0)
            {
                query = query.Where(t => t.Owner == request.Cid);
            }

            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                query = query.Where(t => t.Name.Contains(request.Filter));
            }

            if (request.Type != -1)
            {
                query = query.Where(t => t.Type == request.Type);
            }

            // Inside one category, Seq alone orders the list. Across all categories, Owner is
            // sorted first so each category's templates stay together.
            if (request.Cid != 0)
            {
                query = query.OrderBy(t => t.Seq);
            }
            else
            {
                query = query.OrderBy(t => t.Owner).ThenBy(t => t.Seq);
            }

            // The count runs before paging, so it covers every match and not just one page.
            var totalCount = await query.CountAsync();
            // PageIndex 3 with PageSize 20 skips 40 rows. PageIndex 1 or 0 gives 0 or less, and
            // Math.Max turns that into 0.
            var skipCount = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var items = await query.Skip(skipCount).Take(request.PageSize).ToListAsync();
            return new PagingResult<TemplateEntity>(request.PageIndex, request.PageSize, totalCount, items);
        }

        /// <summary>
        /// 获取指定的目录实体.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<CategoryEntity> GetTemplateCategoryById(int id)
        {
            // Id -1 is a virtual root. It is built in memory with ParentId -2 and FullPath "-1"
            // and never queried.
            if (id == -1)
            {
                return new CategoryEntity() { Id = -1, ParentId = -2, FullPath = ((-1).ToString()) };
            }

            // Only Type 0 categories are found, and null comes back when none matches.
            return await this.CurrentContext.Set<CategoryEntity>()
                .AsQueryable()
                .Where(e => e.Id == id && e.Type == 0)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// 更新目录.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task UpdateTemplateCategory(CategoryEntity entity)
        {
            // Every property is staged for writing except Id, CreateUser, CreateDate and Type,
            // which keep their stored values. The awaited completed task only makes the method
            // async.
            var target = this.Update(entity);
            target.Property(e => e.Id).IsModified = false;

            target.Property(e => e.CreateUser).IsModified = false;
            target.Property(e => e.CreateDate).IsModified = false;
            target.Property(e => e.Type).IsModified = false;

            await Task.CompletedTask;
        }

        /// <summary>
        /// 删除目录.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task DeleteCategory(CategoryEntity entity)
        {
            // The entity is staged for removal and logged. Deleting the row happens only when the
            // context is saved.
            this.Remove(entity);
            _logger.LogInformation(string.Format("delete 1 entity {0},identity = {1}", typeof(CategoryEntity), entity.Id));
            await Task.CompletedTask;
        }

        /// <summary>
        /// 更新目录等级.
        /// <remarks>allow change parent id</remarks>
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task UpdateCategoryHierarchy(CategoryEntity entity)
        {
            // Loads the Type 0 siblings under the entity's new parent, leaving the entity out and
            // sorting by Seq, so they can be numbered from 0 around its slot.
            var entities = await CurrentContext.Set<CategoryEntity>().AsQueryable()
                .Where(e => e.ParentId == entity.ParentId && e.Id != entity.Id && e.Type == 0)
                .OrderBy(e => e.Seq).ToListAsync();

            var sourceSeq = 0;
            entity.Seq = Math.Max(0, entity.Seq);
            // The requested slot is skipped while siblings are renumbered. Siblings A, B, C with
            // entity.Seq 1 become A=0, B=2, C=3, and sourceSeq ends at 4.
            foreach (var item in entities)
            {
                if (sourceSeq == entity.Seq)
                {
                    sourceSeq++;
                }

                item.Seq = sourceSeq++;
                // Each renumbered sibling has its Seq flagged so the new order is written on save.
                CurrentContext.Entry(item).Property(e => e.Seq).IsModified = true;
            }

            // A Seq past the end is pulled back to just after the last sibling. With three
            // siblings and Seq 10, the loop gives 0, 1, 2 and Seq becomes 3. With Seq 1, min(4, 1)
            // keeps 1.
            entity.Seq = Math.Min(sourceSeq, entity.Seq);
            // Any parent id below -1 is clamped to -1, the root.
            entity.ParentId = Math.Max(-1, entity.ParentId);

            // A root-level node's path is its own id, so Id 12 gets "/12". Under other parents
            // FullPath keeps its current value here but is still flagged below.
            if (entity.ParentId < 0)
            {
                // if parent is root , path is current node
                entity.FullPath = $"/{entity.Id.ToString()}";
            }

            // Only Seq, ParentId and FullPath are flagged on the moved entity, and no save happens
            // here.
            var target = CurrentContext.Entry(entity);

            target.Property(e => e.Seq).IsModified = true;
            target.Property(e => e.ParentId).IsModified = true;
            target.Property(e => e.FullPath).IsModified = true;
        }

        /// <summary>
        /// 更新目录结构.
        /// <remarks>分类节点移动后调用，更新目录结构</remarks>
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task UpdateCategoryStructure(CategoryEntity entity)
        {
            // A top-level node is its own root, so Id 7 with ParentId -1 gives 7. Otherwise its
            // parent is used, so ParentId 3 gives 3.
            var root = entity.ParentId < 0 ? entity.Id : entity.ParentId;

            // Loads every Type 0 category in memory with only Id, ParentId and FullPath, so the
            // tree can be walked without further queries.
            var entities = await CurrentContext.Set<CategoryEntity>()
                .AsQueryable()
                .Where(e => e.Type == 0)
                .Select(e => new CategoryEntity() { Id = e.Id, ParentId = e.ParentId, FullPath = e.FullPath })
                .ToListAsync();

            // targetNode is null when no Type 0 category has the root id. The moved entity's id,
            // that node and the whole list go to UpdateRecursive.
            var targetNode = entities.FirstOrDefault(e => e.Id == root);
            UpdateRecursive(entity.Id, targetNode, entities);
        }

        /// <summary>
        /// 获取目录路径.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<IList<int>> GetTemplateCategoryPath(int id)
        {
            var type = 0;
            // The stored FullPath of the Type 0 category is split into numbers.
            var path = (await EntityQuery<CategoryEntity>()
                .Where(e => e.Id == id && e.Type == type)
                .FirstOrDefaultAsync()).FullPath.SplitAndParseNumber();
            // The virtual root -1 is put first, so a path that parses to [3, 12] comes back as
            // [-1, 3, 12].
            path.Insert(0, -1);
            return path;
        }

        /// <summary>
        /// 获取指定文件.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [SuppressMessage("", "AsyncFixer03", Justification = "<pending>")]
        public async Task<TemplateFileEntity> GetTemplateFile(CacheRequest request)
        {
            // The client sends its cached hash as base64. A null or empty hash means it has no
            // cached copy.
            var inputHash = string.IsNullOrEmpty(request.Hash) ? null : Convert.FromBase64String(request.Hash);
            var noCahce = inputHash == null;
            var entity = await EntityQuery<TemplateFileEntity>()
                .Where(e => e.Id == request.Id)
                .Select(e => new TemplateFileEntity() { Id = e.Id, TemplateJson = e.TemplateJson, Hash = e.Hash, UpdateTime = e.UpdateTime })
                .FirstOrDefaultAsync();
            // It is a match only when the client sent a hash, a hash is stored, and the two byte
            // sequences are equal.
            var hashMatched = !noCahce && entity.Hash != null && inputHash.SequenceEqual(entity.Hash);
            // On a match the JSON body is blanked so it is not sent again, and Match tells the
            // caller to use its cached copy.
            entity.TemplateJson = hashMatched ? string.Empty : entity.TemplateJson;
            entity.Match = hashMatched;
            return entity;
        }

        /// <summary>
        /// 更新指定文件.
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        public Task UpdateTemplateFile(int uid, TemplateFileEntity entity)
        {
            // JSON, Hash and UpdateTime are all required. Missing any one throws before anything
            // is attached.
            if (string.IsNullOrEmpty(entity.TemplateJson) || entity.Hash == null || !entity.UpdateTime.HasValue)
            {
                throw new InvalidOperationException($"Entity({entity.GetType()}) update operation lacks the necessary information");
            }

            // Only the JSON, hash and update time columns are flagged, so other file columns such
            // as TemplateFile07 are left alone.
            var fileEntry = this.Attach(entity);
            fileEntry.Property(e => e.TemplateJson).IsModified = true;
            fileEntry.Property(e => e.Hash).IsModified = true;
            fileEntry.Property(e => e.UpdateTime).IsModified = true;

            // A stub template with the file's Id records who changed it and when, so the file and
            // its template share one key. DateTime.Now stamps local time.
            var templateEntity = new TemplateEntity()
            {
                Id = entity.Id,
                LastModDate = DateTime.Now,
                LastModUser = uid
            };
            // Only LastModDate and LastModUser are flagged, so the stub's empty fields do not
            // overwrite the stored template.
            var target = this.Attach(templateEntity);
            target.Property(e => e.LastModDate).IsModified = true;
            target.Property(e => e.LastModUser).IsModified = true;

            return Task.CompletedTask;
        }

        /// <summary>
        /// 获取模板原始模板文件.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<byte[]> GetExcelTemplate(int id)
        {
            // Only the TemplateFile07 bytes are selected. The result is null when no row has this
            // id or the column holds nothing.
            return (await CurrentContext.Set<TemplateFileEntity>()
                .AsQueryable()
                .Where(t => t.Id == id)
                .Select(t => new TemplateFileEntity()
                {
                    TemplateFile07 = t.TemplateFile07
                })
                .FirstOrDefaultAsync())?.TemplateFile07;
        }

        /// <summary>
        /// 获取所有的模板执行摘要.
        /// <remarks>用于统计前端.</remarks>
        /// </summary>
        /// <returns></returns>
        public async Task<IList<TemplateEntity>> GetTemplates()
        {
            // The list is not tracked, so edits to it are never saved. It covers every template,
            // sorted by Owner and then Seq.
            return await CurrentContext.Set<TemplateEntity>()
                .AsNoTracking()
                .OrderBy(e => e.Owner)
                .ThenBy(e => e.Seq)
                .Select(c => new TemplateEntity()
                {
                    Id = c.Id,
                    Owner = c.Owner,
                    Name = c.Name,
                    Seq = c.Seq,
                    Type = c.Type,
                    State = c.State,
                    Hide = c.Hide
                })
                .ToListAsync();
        }

        /// <summary>
        /// 获取指定id 的模板.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<TemplateEntity> GetTemplateById(int id)
        {
            // Returns the full entity with all mapped columns, or null when the id is not found.
            return await CurrentContext.Set<TemplateEntity>().AsQueryable().Where(t => t.Id == id).FirstOrDefaultAsync();
        }
    }
}
