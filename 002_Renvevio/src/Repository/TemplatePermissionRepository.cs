/*
 * Stages reads and writes of template permission rows through an Entity Framework context supplied
 * by the base repository. Queries join or project these rows, copy them from one permission or
 * template onto others, and apply per-row add, modify and delete states. Role-and-department
 * groups are expanded into one row per matching permission. Whenever rows are removed,
 * CommandReference groups their ids by ViewFilterId, and RemovePermissonCommandsAsync drops each
 * referenced permission-type command that no other row still uses. Ids for new rows and commands
 * come from generators made by CreateGenerator, sized in advance by counting what will be created.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Data;
using System;
using Renvevio.Request;
using Renvevio.Interfaces;
using Renvevio.DomainModels;

namespace Renvevio.Repository
{
    /// <summary>
    /// 权限模板仓储
    /// </summary>
    public class TemplatePermissionRepository : RepositoryBase, ITemplatePermissionRepository
    {
        /// <summary>
        /// Only forwards the logger and context provider to RepositoryBase, which supplies
        /// CurrentContext, _logger and the staging helpers used below.
        /// </summary>
        public TemplatePermissionRepository(ILogger<TemplatePermissionRepository> logger,IDbContextProvider provider) : base(logger,provider)
        {
        }

        /// <summary>
        /// 获取完整的权限信息
        /// </summary>
        /// <returns></returns>
        public async Task<IList<TemplatePermissionEntity>> GetTemplatePermissionAsync(Expression<Func<UserPermissionEntity, bool>> expression, Expression<Func<TemplatePermissionEntity, bool>> predicate)
        {
            // Untracked because the rows are only read and projected, never written back.
            var templates = CurrentContext.Set<TemplatePermissionEntity>().AsNoTracking();
            // A null predicate means every template permission row takes part in the join.
            if (predicate != null)
            {
                templates = templates.Where(predicate);
            }
            // Unlike predicate, expression has no null check and is always applied.
            var permissions = CurrentContext.Set<UserPermissionEntity>().AsNoTracking().Where(expression);
            // The inner join keeps only template rows whose PermissionId appears among the
            // matching user permissions. It yields one row per matching pair, so two
            // user-permission rows with the same PermissionId return the template row twice.
            var query = templates.Join(permissions, p => p.PermissionId, e => e.PermissionId, (p, e) => p);

            //尽量减少重要数据以外的查询
            query = query.Select(e => new TemplatePermissionEntity()
            {
                Modify = e.Modify,
                Delete = e.Delete,
                View = e.View,
                Create = e.Create,
                FastCreate = e.FastCreate,
                FastView = e.FastView,
                Check = e.Check,
                Uncheck = e.Uncheck,
                Voided = e.Voided,
                Lock = e.Lock,
                Unlock = e.Unlock,
                Print = e.Print,
                Export = e.Export,
                Import = e.Import,
                DownLoad = e.DownLoad,
                Notice = e.Notice,
                DisableField = e.DisableField,
                HiddenField = e.HiddenField,
                DynamicStyle = e.DynamicStyle,
                DeptId = e.DeptId,
            });

            // The projection omits Id, TemplateId, PermissionId and ViewFilterId, so the returned
            // objects carry their defaults for those members.
            return await query.ToListAsync();
        }

        /// <summary>
        /// 根据集合依次修改权限模板状态
        /// </summary>
        /// <param name="list"></param>
        public async Task UpdateTemplatePermissionAsync(IList<TemplatePermissionEntity> list)
        {
            //根据集合添加
            var createCount = (from e in list where e.RowState == (int)DataRowState.Added && e.Id == 0 select e).Count();

            // Sized to the Added rows with Id 0. For example, 3 such rows reserve 3 ids, which the
            // Added branch below draws one at a time.
            var idGenerator = CreateGenerator<TemplatePermissionEntity>(createCount);

            //获取可能匹配需要更新的模板
            ICollection<TemplatePermissionEntity> updateEntities = Array.Empty<TemplatePermissionEntity>();
            // Only Modified rows with a positive Id are looked up. They are fetched in one query,
            // and the copies are tracked so their property changes are picked up by the context.
            var updateList = (from e in list where e.RowState == (int)DataRowState.Modified && e.Id > 0 select e.Id).ToList();
            // Skips the query when nothing is modified, leaving updateEntities as the empty array.
            if (updateList.Any())
            {
                updateEntities = await CurrentContext.Set<TemplatePermissionEntity>().Where(e => updateList.Contains(e.Id)).ToListAsync();
            }

            // Each row is handled by its RowState; any state other than Added, Modified or Deleted
            // is ignored.
            foreach (var entity in list)
            {
                switch (entity.RowState)
                {
                    case (int)DataRowState.Added:
                        // An Added row that already has an Id is skipped and takes no id from the
                        // generator.
                        if (entity.Id == 0)
                        {
                            entity.Id = await idGenerator.NextAsync();
                            Add(entity);
                        }
                        break;
                    case (int)DataRowState.Modified:
                        // A Modified row whose Id was not found in the database has no
                        // updateEntity and is silently skipped.
                        if (entity.Id > 0)
                        {
                            var updateEntity = updateEntities.FirstOrDefault(e => e.Id == entity.Id);
                            //更新只改变权限，不改变类型
                            if (updateEntity != null)
                            {
                                // Only these nine flags are copied. FastCreate, FastView, Check,
                                // Uncheck, Voided, DownLoad, Notice, the field strings and
                                // ViewFilterId keep their stored values.
                                updateEntity.View = entity.View;
                                updateEntity.Modify = entity.Modify;
                                updateEntity.Delete = entity.Delete;
                                updateEntity.Create = entity.Create;
                                updateEntity.Print = entity.Print;
                                updateEntity.Import = entity.Import;
                                updateEntity.Export = entity.Export;
                                updateEntity.Lock = entity.Lock;
                                updateEntity.Unlock = entity.Unlock;
                            }
                        }
                        break;
                    case (int)DataRowState.Deleted:
                        if (entity.Id > 0)
                        {
                            // The caller's own instance is removed, not a loaded copy, so it must
                            // carry the key of an existing row.
                            Remove(entity);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary> 复制权限模板 </summary>
        public async Task DuplicatePermissionAsync(int from, IEnumerable<int> to)
        {
            // Drops the source itself and duplicate targets. For example, from 4 and to {4, 7, 7,
            // 9} gives targets [7, 9].
            var list = to.Where(e => e != from).Distinct().ToList();
            if (!list.Any())
            {
                return;
            }
            // Source rows whose View equals PermissionType.None are not copied.
            int condition = (int)PermissionType.None;
            var sourceEntities = await CurrentContext.Set<TemplatePermissionEntity>().AsNoTracking().
                Where(e => e.PermissionId == from && e.View != condition).ToListAsync();

            // Nothing is deleted when the source has no copyable rows, so the targets keep their
            // current rows.
            if (!sourceEntities.Any())
            {
                return;
            }

            // Every existing row of each target permission is loaded as a stub of Id and
            // ViewFilterId only, for any template. They are replaced wholesale rather than merged.
            var deleteEntities = await CurrentContext.Set<TemplatePermissionEntity>().Where(e => list.Contains(e.PermissionId))
                .Select(e => new TemplatePermissionEntity()
                {
                    Id = e.Id,
                    ViewFilterId = e.ViewFilterId
                }).ToListAsync();

            if (deleteEntities.Any())
            {
                // The rows are staged for removal first. Then the view-filter commands they point
                // to are removed unless some row outside this set still uses them.
                RemoveRange(deleteEntities);

                //检索需要删除的引用索引
                var commandref = CommandReference(deleteEntities,e=>e.ViewFilterId);

                await RemovePermissonCommandsAsync(commandref);
                // Logs the count and the removed entities joined with commas, using the entity's
                // string form.
                _logger.LogInformation($"delete {deleteEntities.Count} entity {typeof(TemplatePermissionEntity)} ,identity = {string.Join<TemplatePermissionEntity>(',', deleteEntities)}");
            }

            // One new row per source row per target. For example, 3 source rows and 2 targets need
            // 6 ids.
            var count = sourceEntities.Count * list.Count;
            var idGenerator = CreateGenerator<TemplatePermissionEntity>(count);

            foreach (var permission in list)
            {
                // Each copy keeps the source TemplateId and DeptId, takes the target PermissionId
                // and gets a fresh id. Its field strings are emptied and ViewFilterId is set to 0,
                // so no filter command is shared with the source. Notice is not set.
                AddRange(sourceEntities.Select(e =>
                {
                    var entity = new TemplatePermissionEntity()
                    {
                        Id = idGenerator.Next(),
                        TemplateId = e.TemplateId,
                        PermissionId = permission,
                        DeptId = e.DeptId,
                        Modify = e.Modify,
                        Delete = e.Delete,
                        View = e.View,
                        Create = e.Create,
                        FastCreate = e.FastCreate,
                        FastView = e.FastView,
                        Check = e.Check,
                        Uncheck = e.Uncheck,
                        Voided = e.Voided,
                        Lock = e.Lock,
                        Unlock = e.Unlock,
                        Print = e.Print,
                        Export = e.Export,
                        Import = e.Import,
                        DownLoad = e.DownLoad,
                        DisableField = string.Empty,
                        HiddenField = string.Empty,
                        DynamicStyle = string.Empty,
                        ViewFilterId = 0,
                    };

                    return entity;
                }));
            }
        }

        /// <summary> 复制权限模板 </summary>
        public async Task DuplicateTemplatePermissionAsync(int from, IEnumerable<int> to)
        {
            // Same filtering as DuplicatePermissionAsync, but the ids here are template ids.
            var list = to.Where(e => e != from).Distinct().ToList();
            if (!list.Any())
            {
                return;
            }
            int condition = (int)PermissionType.None;
            // Copies all non-None rows of the source template, across every permission.
            var sourceEntities = await CurrentContext.Set<TemplatePermissionEntity>().AsNoTracking().
                Where(e => e.TemplateId == from && e.View != condition).ToListAsync();

            if (!sourceEntities.Any())
            {
                return;
            }

            // Every row of each target template is removed before the copies are added, whatever
            // its permission.
            var deleteEntities = await CurrentContext.Set<TemplatePermissionEntity>().Where(e => list.Contains(e.TemplateId))
                .Select(e => new TemplatePermissionEntity()
                {
                    Id = e.Id,
                    ViewFilterId = e.ViewFilterId
                }).ToListAsync();

            if (deleteEntities.Any())
            {
                RemoveRange(deleteEntities);

                //检索需要删除的引用索引
                var commandref = CommandReference(deleteEntities,e=>e.ViewFilterId);

                await RemovePermissonCommandsAsync(commandref);
                _logger.LogInformation($"delete {deleteEntities.Count} entity {typeof(TemplatePermissionEntity)} ,identity = {string.Join<TemplatePermissionEntity>(',', deleteEntities)}");
            }

            // For example, 5 source rows copied to 3 templates reserve 15 ids.
            var count = sourceEntities.Count * list.Count;
            var idGenerator = CreateGenerator<TemplatePermissionEntity>(count);

            foreach (var templateId in list)
            {
                // Each copy keeps the source PermissionId and DeptId and takes the target
                // TemplateId. As in the other copy method, filters and field strings are cleared.
                AddRange(sourceEntities.Select(e =>
                {
                    var entity = new TemplatePermissionEntity()
                    {
                        Id = idGenerator.Next(),
                        TemplateId = templateId,
                        PermissionId = e.PermissionId,
                        DeptId = e.DeptId,
                        Modify = e.Modify,
                        Delete = e.Delete,
                        View = e.View,
                        Create = e.Create,
                        FastCreate = e.FastCreate,
                        FastView = e.FastView,
                        Check = e.Check,
                        Uncheck = e.Uncheck,
                        Voided = e.Voided,
                        Lock = e.Lock,
                        Unlock = e.Unlock,
                        Print = e.Print,
                        Export = e.Export,
                        Import = e.Import,
                        DownLoad = e.DownLoad,
                        DisableField = string.Empty,
                        HiddenField = string.Empty,
                        DynamicStyle = string.Empty,
                        ViewFilterId = 0,
                    };

                    return entity;
                }));
            }
        }

        /// <summary>
        /// 删除过滤条件缓存
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public async Task DeleteTemplatePermissionAsync(Expression<Func<TemplatePermissionEntity, bool>> predicate,Expression<Func<PermissionEntity,bool>> permission)
        {
            // With no permission filter, rows matching predicate are taken directly. Otherwise
            // they are inner-joined to PermissionEntity on PermissionId, so only rows whose
            // permission passes the filter are deleted. Either way only Id and ViewFilterId are
            // loaded.
            var cacheQuery = permission == null ? 
                CurrentContext.Set<TemplatePermissionEntity>().Where(predicate).Select(e => new TemplatePermissionEntity(){Id= e.Id,ViewFilterId= e.ViewFilterId})
                : CurrentContext.Set<TemplatePermissionEntity>().Where(predicate).Join(CurrentContext.Set<PermissionEntity>().Where(permission),t=>t.PermissionId,p=>p.Id, (t, p) => new TemplatePermissionEntity() { Id = t.Id, ViewFilterId = t.ViewFilterId });
            
            var cacheList = await cacheQuery.ToListAsync();

            // Returns without touching commands when no row matches.
            if (!cacheList.Any())
            {
                return;
            }

            RemoveRange(cacheList);

            // Groups the removed ids by filter id, so each command is checked once against all
            // rows being removed with it.
            var commandref = CommandReference(cacheList,e=>e.ViewFilterId);
            
            await RemovePermissonCommandsAsync(commandref);
        }

        /// <summary>
        /// Each input row acts as a group: one set of settings for a role and template, to be
        /// applied to every department in its DeptGroup. Rows with an empty or null DeptGroup are
        /// ignored in every branch. Deletions run first, then modifications, then additions,
        /// because unmatched modifications are moved into the additions.
        /// </summary>
        public async Task UpdateComposePermissionAsync(IList<TemplatePermissionEntity> list)
        {
            //动态授权模式下添加权限的特殊处理
            var condition1 = list.Where(e => e.RowState == (int)DataRowState.Added && e.DeptGroup?.Count > 0)
                .OrderBy(e => e.TemplateId).ThenBy(e => e.RoleId).ToList();
            // Sorting by TemplateId then RoleId makes First() below return the lowest TemplateId.
            // That template is used for every group in the branch.
            var condition2 = list.Where(e => e.RowState == (int)DataRowState.Modified && e.DeptGroup?.Count > 0)
                .OrderBy(e => e.TemplateId).ThenBy(e => e.RoleId).ToList();
            var condition3 = list.Where(e => e.RowState == (int)DataRowState.Deleted && e.DeptGroup?.Count > 0)
                .OrderBy(e => e.TemplateId).ThenBy(e => e.RoleId).ToList();

            var rolesdb = new List<int>();
            // Union already removes duplicates, so the Distinct below changes nothing for these
            // role ids.
            rolesdb.AddRange(condition1.Select(e=>e.RoleId).Union(condition2.Select(e=>e.RoleId)).Union(condition3.Select(e=>e.RoleId)));

            //检索角色权限集合
            var roles = rolesdb.Distinct().ToList();

            //构建数据库缓存权限
            if (!roles.Any()) return;

            // New groups always get a new filter command when they carry one; any ViewFilterId
            // sent with them is discarded.
            condition1.ForEach(e => e.ViewFilterId = 0);

            //缓存，如果存在多个条件，不能复用同一缓存条件对象，否则可能导致无效的缓存条件
            var screenCounter = condition1.Count(e => e.ViewFilterId == 0 && e.ViewFilterCommand != null) + condition2.Count(e => e.ViewFilterId == 0 && e.ViewFilterCommand != null);
            // Counts groups that will allocate a command here: every new group with a command,
            // plus modified groups with ViewFilterId 0 and a command.
            var idGenerator = CreateGenerator<CommandEntity>(screenCounter);

            // Loads each permission of the involved roles as Id, RoleId and DeptId. Groups are
            // matched to permissions by role and department from this list.
            var permissions = await CurrentContext.Set<PermissionEntity>().AsNoTracking().Where(e => roles.Contains(e.RoleId.Value)).Select(e => new PermissionEntity()
            {
                Id = e.Id,
                RoleId = e.RoleId,
                DeptId = e.DeptId
            }).ToListAsync();

            if (condition3.Any())
            {
                var currentList = new List<int>();
                condition3.Aggregate(currentList, (current, entity) =>
                {
                    // A permission with a null DeptId is compared as department 0.
                    current.AddRange(permissions.Where(e => e.RoleId == entity.RoleId && entity.DeptGroup?.Contains(e.DeptId.GetValueOrDefault()) == true).Select(e => e.Id));
                    return current;
                });

                //检索当前模板使用中的权限
                if (currentList.Any())
                {
                    // All deleted groups are resolved against this one template, the lowest
                    // TemplateId among them.
                    var templateId = condition3.First().TemplateId;
                    var removeList = await CurrentContext.Set<TemplatePermissionEntity>().Where(e => e.TemplateId == templateId && currentList.Contains(e.PermissionId)).
                        Select(e => new TemplatePermissionEntity()
                        {
                            Id = e.Id,
                            ViewFilterId = e.ViewFilterId
                        }).ToListAsync();

                    if (removeList.Any())
                    {
                        RemoveRange(removeList);

                        // Only commands whose rows are all in removeList are dropped, as checked
                        // in RemovePermissonCommandsAsync.
                        var commandrefs = CommandReference(removeList, e => e.ViewFilterId);

                        await RemovePermissonCommandsAsync(commandrefs);
                    }
                }
            }

            if (condition2.Any())
            {
                // Maps each permission id to the group that should overwrite it. If two groups map
                // to the same permission, the later one wins.
                var kvs = new Dictionary<int, TemplatePermissionEntity>();
                foreach (var group in condition2.Where(e => e.DeptGroup?.Count > 0))
                {
                    foreach (var dept in group.DeptGroup)
                    {
                        var matchedPermission = permissions.FirstOrDefault(e => e.RoleId == group.RoleId && e.DeptId == dept);
                        if (matchedPermission != null)
                        {
                            // For example, role 5 with DeptGroup {10, 20} and permissions 42 (dept
                            // 10) and 43 (dept 20) gives entries 42 and 43, both pointing at that
                            // group.
                            kvs[matchedPermission.Id] = group;
                        }
                    }

                }

                var templateId = condition2.First().TemplateId;
                var updateList = new List<int>(kvs.Keys);
                // Loads tracked rows of the first group's template for those permissions, so the
                // assignments below are saved as updates.
                var allList = await CurrentContext.Set<TemplatePermissionEntity>().Where(e => e.TemplateId == templateId && updateList.Contains(e.PermissionId)).ToListAsync();

                var commands = new HashSet<int>();
                foreach (var entity in allList)
                {
                    // The TryGetValue check is false for a second row with the same PermissionId,
                    // because the first match removes the key.
                    if (kvs.TryGetValue(entity.PermissionId, out var group) && group != null)
                    {
                        // This changes the caller's DeptGroup list. Departments that already have
                        // a row are taken out, so only the departments still missing remain for
                        // the add step.
                        group.DeptGroup?.Remove(entity.DeptId);
                        kvs.Remove(entity.PermissionId);

                        entity.Modify = group.Modify;
                        entity.Delete = group.Delete;
                        entity.View = group.View;
                        entity.Create = group.Create;
                        entity.FastCreate = group.FastCreate;
                        entity.FastView = group.FastView;
                        entity.Check = group.Check;
                        entity.Uncheck = group.Uncheck;
                        entity.Voided = group.Voided;
                        entity.Lock = group.Lock;
                        entity.Unlock = group.Unlock;
                        entity.Print = group.Print;
                        entity.Export = group.Export;
                        entity.Import = group.Import;
                        entity.Notice = group.Notice;
                        entity.DownLoad = group.DownLoad;
                        entity.DisableField = group.DisableField ?? string.Empty;
                        entity.HiddenField = group.HiddenField ?? string.Empty;
                        entity.DynamicStyle = group.DynamicStyle ?? string.Empty;

                        //每个模板权限拥有不同的条件
                        if (group.ViewFilterCommand != null)
                        {
                            var command = group.ViewFilterCommand;
                            if (entity.ViewFilterId > 0)
                            {
                                // The command is written once per filter id, and only when the row
                                // already uses the group's filter. A row pointing at a different
                                // filter keeps that filter untouched.
                                if (entity.ViewFilterId == group.ViewFilterId && commands.Add(group.ViewFilterId))
                                {
                                    command.Id = group.ViewFilterId;
                                    Update(command);
                                }
                            }
                            else
                            {
                                // The first row without a filter allocates a command for the
                                // group, and later rows of that group reuse it. For example, two
                                // unfiltered rows of one group share the same new id.
                                if (group.ViewFilterId <= 0)
                                {
                                    group.ViewFilterId = command.Id = await idGenerator.NextAsync();
                                    Add(command);
                                }

                                entity.ViewFilterId = command.Id;
                            }
                        }
                    }
                }

                // Entries left in kvs are permissions with no row in this template yet.
                if (kvs.Values.Any())
                {
                    // Distinct stops a group mapped from several permissions from being added
                    // twice. Groups are re-marked Added, and only those still holding departments
                    // are kept. They keep their ViewFilterId, so a filter allocated above is
                    // shared rather than duplicated.
                    condition1.AddRange(kvs.Values.Distinct().Where(e=>e.DeptGroup?.Count>0).Select(e=>{e.RowState = (int)DataRowState.Added;return e;}));
                }
            }

            //对切换引用数据的权限统一的特殊处理
            if (condition1.Any())
            {
                //总的记录数
                var total = condition1.Select(e => e.DeptGroup.Count).Sum();
                // Reserves one id per listed department, duplicates included. For example,
                // DeptGroup {10, 20, 20} reserves 3 ids, while the Distinct below creates at most
                // 2 rows.
                var templateIdGenerator = CreateGenerator<TemplatePermissionEntity>(total);
                foreach (var group in condition1)
                {
                    //每个模板权限拥有不同的条件
                    if (group.ViewFilterCommand != null && group.ViewFilterId == 0)
                    {
                        // Only groups with ViewFilterId 0 get a fresh command; groups carried over
                        // from the modify step keep theirs.
                        var command = group.ViewFilterCommand;
                        group.ViewFilterId = command.Id = await idGenerator.NextAsync();
                        Add(command);
                    }
                    else if (group.ViewFilterCommand == null)
                    {
                        // A group with no command is set to 0 here. Rows it creates therefore have
                        // no filter.
                        group.ViewFilterId = 0;
                    }

                    // A department with no permission for the group's role is skipped and uses no
                    // id.
                    foreach (var dept in group.DeptGroup.Distinct())
                    {
                        var permission = permissions.FirstOrDefault(e => e.RoleId == group.RoleId && e.DeptId == dept);

                        if (permission != null)
                        {
                            var entity = new TemplatePermissionEntity()
                            {
                                Id = await templateIdGenerator.NextAsync(),
                                TemplateId = group.TemplateId,
                                PermissionId = permission.Id,
                                DeptId = permission.DeptId.Value,
                                Modify = group.Modify,
                                Delete = group.Delete,
                                View = group.View,
                                ViewFilterId = group.ViewFilterId,
                                Create = group.Create,
                                FastCreate = group.FastCreate,
                                FastView = group.FastView,
                                Check = group.Check,
                                Uncheck = group.Uncheck,
                                Voided = group.Voided,
                                Lock = group.Lock,
                                Unlock = group.Unlock,
                                Print = group.Print,
                                Export = group.Export,
                                Import = group.Import,
                                Notice = group.Notice,
                                DownLoad = group.DownLoad,
                                DisableField = group.DisableField ?? string.Empty,
                                HiddenField = group.HiddenField ?? string.Empty,
                                DynamicStyle = group.DynamicStyle ?? string.Empty
                            };

                            // Every row of a group gets the same ViewFilterId, so a group's rows
                            // share one command.
                            Add(entity);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取当前授权策略
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public async Task<IList<TemplatePermissionEntity>> GetComposePermissionAsync(Expression<Func<TemplatePermissionEntity, bool>> predicate)
        {
            // No AsNoTracking here, so the returned rows are tracked. They come back ordered by
            // PermissionId.
            var templatePermissions = await CurrentContext.Set<TemplatePermissionEntity>().
                Where(predicate).OrderBy(e => e.PermissionId).ToListAsync();

            return templatePermissions;
        }

        /// <summary>
        /// 分页查询权限模板
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<PagingResult<TemplatePermissionEntity>> GetPermissionTemplateListAsync(TemplatePermissionPagingRequest request)
        {
            // request.Id is matched against PermissionId. Ordering by TemplateId keeps Skip/Take
            // pages stable.
            var query = CurrentContext.Set<TemplatePermissionEntity>().AsNoTracking().Where(e => e.PermissionId == request.Id)
                .OrderBy(e => e.TemplateId).Select(e => new TemplatePermissionEntity()
                {
                    Id = e.Id,
                    TemplateId = e.TemplateId,
                    View = e.View,
                    Modify = e.Modify,
                    Delete = e.Delete,
                    Create = e.Create,
                    FastCreate = e.FastCreate,
                    FastView = e.FastView,
                    Print = e.Print,
                    Export = e.Export,
                    Import = e.Import,
                    Check = e.Check,
                    Uncheck = e.Uncheck,
                    Voided = e.Voided,
                    Lock = e.Lock,
                    Unlock = e.Unlock
                });


            // Counts all matching rows before paging, so total does not depend on the page.
            var total = await query.CountAsync();

            // PageIndex is 1-based. For example, PageIndex 3 and PageSize 20 skip 40 rows. An
            // index of 0 or below is clamped to the first page.
            int index = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            var data = await query.Skip(index).Take(request.PageSize).ToListAsync();

            // Names are resolved only for the templates on this page, in a single query.
            var templateIds = data.Select(e => e.TemplateId).ToList();

            if (templateIds.Any())
            {
                var templates = await CurrentContext.Set<TemplateEntity>().Where(e => templateIds.Contains(e.Id)).
                 Select(e => new TemplateEntity()
                 {
                     Id = e.Id,
                     Name = e.Name
                 }).ToListAsync();

                foreach (var entity in data)
                {
                    // A template with no name row gets an empty name rather than null.
                    entity.TemplateName = templates.FirstOrDefault(e => e.Id == entity.TemplateId)?.Name ?? string.Empty;
                }
            }

            // The unclamped request.PageIndex is returned as given.
            return new PagingResult<TemplatePermissionEntity>(request.PageIndex, request.PageSize, total, data);
        }

        /// <summary>
        /// 根据删除命令检索引用
        /// </summary>
        /// <param name="permissions"></param>
        /// <returns></returns>
        IReadOnlyDictionary<int,IReadOnlyList<int>> CommandReference(IEnumerable<TemplatePermissionEntity> permissions,Func<TemplatePermissionEntity,int> selector)
        {
            // Builds a map from filter id to the entity ids that reference it. Pairs are
            // de-duplicated and sorted by filter id, so equal keys arrive consecutively.
            var dic = new Dictionary<int,IReadOnlyList<int>>();
            var current = new List<int>();
            // The int.MinValue start makes the first pair always open a new chunk.
            var chunk = int.MinValue;
            foreach(var permission in permissions.Select(e => new KeyValuePair<int,int>(selector(e), e.Id)).Distinct().OrderBy(e => e.Key))
            {
                // When the key changes, the finished list is stored and a new one begun. For
                // example, pairs (0,7), (5,1), (5,2), (9,3) give {0:[7], 5:[1,2], 9:[3]}. Rows
                // without a filter therefore appear under key 0.
                if(chunk < 0 || chunk != permission.Key)
                {
                    if(current.Any())
                    {
                        dic[chunk] = current;
                        current = new List<int>();
                    }

                    chunk = permission.Key;
                }

                current.Add(permission.Value);
            }

            // Stores the last chunk, which no later key change would flush.
            if(current.Any())
            {
                dic[chunk] = current;
            }

            return dic;
        }

        /// <summary>
        /// 删除引用的命令
        /// </summary>
        /// <param name="commandrefs"></param>
        /// <returns></returns>
        async Task RemovePermissonCommandsAsync(IReadOnlyDictionary<int,IReadOnlyList<int>> commandrefs)
        {
            int commandType = (int)SelfCommandType.Permission;

            // Each filter id is handled on its own; keys with no ids are skipped.
            foreach(var pair in commandrefs.Where(e=>e.Value.Any()))
            {
                //之后出现相同引用时不删除
                if(await CheckConflictAsync<TemplatePermissionEntity>(e => e.ViewFilterId == pair.Key && !pair.Value.Contains(e.Id)))
                {
                    continue;
                }

                // Only commands of the Permission type are removed. A key such as 0 with no
                // matching command is left alone.
                if(await CheckConflictAsync<CommandEntity>(e=>e.Id == pair.Key && e.Type == commandType))
                {
                    // Removes through a stub carrying only the key, so the command is not loaded.
                    Remove(new CommandEntity() { Id = pair.Key });
                }
            }
        }

        /// <summary>
        /// Compares the role, the permission flags and ViewFilterId. A null field string equals an
        /// empty one. Id, TemplateId, PermissionId, DeptId, Notice and DownLoad are not compared.
        /// </summary>
        internal static bool EqualsTemplatePermission(TemplatePermissionEntity left,TemplatePermissionEntity right)
        {
             return left.RoleId == right.RoleId && left.Modify == right.Modify && left.Delete == right.Delete &&
                left.View == right.View && left.Create == right.Create && left.FastCreate == right.FastCreate && left.FastView == right.FastView && left.Check == right.Check &&
                left.Uncheck == right.Uncheck && left.Voided == right.Voided && left.Lock == right.Lock && left.Unlock == right.Unlock &&
                left.Print == right.Print && left.Export == right.Export && left.Import == right.Import && left.ViewFilterId == right.ViewFilterId &&
                (left.DisableField == right.DisableField || (string.IsNullOrEmpty(left.DisableField) && string.IsNullOrEmpty(right.DisableField))) &&
                (left.HiddenField == right.HiddenField || (string.IsNullOrEmpty(left.HiddenField) && string.IsNullOrEmpty(right.HiddenField))) &&
                (left.DynamicStyle == right.DynamicStyle || (string.IsNullOrEmpty(left.DynamicStyle) && string.IsNullOrEmpty(right.DynamicStyle)));
        }
    }
}
