/*
 * Handles users and the records tied to them: department links, permission links, photo and email
 * records. From a user's permission links it works out which templates, workflows, strategies and
 * categories the user can reach, and it counts workflow tasks and messages. Writes go through the
 * base helpers (Add, AddAsync, AddRange, Update, RemoveRange), and new keys come from generators
 * returned by CreateGenerator. No method here calls SaveChanges, so every write stays pending on
 * CurrentContext until the caller saves it. Reads run on CurrentContext or EntityQuery and mostly
 * project only the needed columns into fresh entity instances. Several lookups pair a min/max id
 * range with Contains, then attach child rows by sorting them once and slicing them per parent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public class UserRepository : RepositoryBase, IUserRepository
    {
        /// <summary>
        /// Used only by GetUserList, which resolves the resource-to-entity property mapping so that
        /// request filter and sort expressions can be turned into UserEntity members.
        /// </summary>
        private readonly IPropertyMappingContainer _mappingContainer;

        public UserRepository(ILogger<UserRepository> logger, IDbContextProvider provider, IPropertyMappingContainer mappingContainer) : base(logger, provider)
        {
            _mappingContainer = mappingContainer;
        }

        /// <summary>
        /// Stages the user row, one department link, and one permission link per entry in
        /// user.Permissions; each row gets its key from its own generator before it is added, so
        /// user.Id is known when the link rows are built.
        /// </summary>
        public async Task AddUser(UserEntity user)
        {
            var userGenerator = CreateGenerator<UserEntity>();
            var orgGenerator = CreateGenerator<UserOrgEntity>();
            user.Id = await userGenerator.NextAsync();
            await AddAsync(user);

            var userOrg = new UserOrgEntity
            {
                Id = 0,
                DeptId = user.DeptId,
                UserId = user.Id,
                CreateUser = user.CreateUser
            };
            userOrg.Id = await orgGenerator.NextAsync();
            await AddAsync(userOrg);

            // A null or empty Permissions array skips the link rows entirely, so a new user can
            // exist with no permissions.
            if (user.Permissions?.Any() == true)
            {
                // The generator is sized to the permission count. The Select is deferred, so
                // permissionGenerator.Next() runs once per element only when AddRange enumerates
                // the sequence.
                var permissionGenerator = CreateGenerator<UserPermissionEntity>(user.Permissions.Length);
                var entities = user.Permissions.Select(permission => new UserPermissionEntity
                {
                    Id = permissionGenerator.Next(),
                    PermissionId = permission,
                    UserId = user.Id,
                    CreateUser = user.CreateUser
                });

                AddRange(entities);
            }
        }

        /// <summary>
        /// Assigns a generated key to the attribute before adding it, so any Id the caller set is
        /// overwritten.
        /// </summary>
        public async Task AddUserAttribute(UserAttributeEntity entity)
        {
            var generator = CreateGenerator<UserAttributeEntity>();
            entity.Id = await generator.NextAsync();
            Add(entity);
        }

        /// <summary>
        /// Full update of the user that keeps some stored values: a null Password leaves the stored
        /// password as it is, and Signature and CreateDate are never written from here. It then
        /// moves or creates the department link and replaces all permission links.
        /// </summary>
        public async Task UpdateUser(UserEntity user)
        {
            var entry = Update(user);
            if (user.Password == null)
                entry.Property(e => e.Password).IsModified = false;
            entry.Property(e => e.Signature).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;

            // The department link is read from the database, not from the caller's object; if no
            // link row exists yet, one is created with a generated key.
            var userOrg = await CurrentContext.Set<UserOrgEntity>().Where(u => u.UserId == user.Id).FirstOrDefaultAsync();
            if (userOrg != null)
            {
                userOrg.DeptId = user.DeptId;
                Update(userOrg);
            }
            else
            {
                var generator = CreateGenerator<UserOrgEntity>();
                userOrg = new UserOrgEntity
                {
                    Id = 0,
                    DeptId = user.DeptId,
                    UserId = user.Id,
                    CreateUser = user.CreateUser,
                    CreateDate = DateTime.Now
                };
                userOrg.Id = await generator.NextAsync();
                await AddAsync(userOrg);
            }

            // Permission links are replaced, not merged. Every existing link for the user is
            // removed, and then one link is added per entry in user.Permissions. For example, an
            // existing {1,2} and a new [2,3] end as {2,3}, with new keys even for 2.
            var query = CurrentContext.Set<UserPermissionEntity>().Where(p => p.UserId == user.Id);
            RemoveRange(query);
            if (user.Permissions?.Any() == true)
            {
                var generator = CreateGenerator<UserPermissionEntity>(user.Permissions.Length);
                var permissions = user.Permissions.Select(permission => new UserPermissionEntity
                {
                    Id = generator.Next(),
                    PermissionId = permission,
                    UserId = user.Id,
                    CreateUser = user.CreateUser,
                    CreateDate = DateTime.Now
                });

                AddRange(permissions);
            }
        }

        /// <summary>
        /// With no patch action, the whole entity is marked for update. Otherwise the caller's
        /// action gets the raw entry and decides which properties or which state change, so the
        /// action alone controls what is written.
        /// </summary>
        public async Task PatchUser(UserEntity user, Action<EntityEntry<UserEntity>> patch)
        {
            if (patch == null)
            {
                Update(user);
            }
            else
            {
                var entry = CurrentContext.Entry(user);
                patch(entry);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns one page of users after applying the mapped filter, an optional department
        /// restriction and an optional sort. Total is counted before paging, and each user's
        /// permission ids are attached afterwards.
        /// </summary>
        public async Task<PagingResult<UserEntity>> GetUserList(UserPagingRequest request)
        {
            var users = CurrentContext.Set<UserEntity>().AsQueryable();
            var mapping = _mappingContainer.Resolve<Renvevio.Resources.UserResource, UserEntity>();
            // Filter and sort names are translated through the resolved mapping, so they refer to
            // resource properties rather than to entity column names.
            users = users.ApplyFilter(request.Filter, mapping);
            if (request.DeptIds?.Any() == true)
            {
                // Users are joined to their department links and kept only when a link's DeptId is
                // in request.DeptIds. Distinct stops a user with several matching links from
                // appearing more than once.
                var deptQuery = CurrentContext.Set<UserOrgEntity>().AsQueryable().Where(e => request.DeptIds.Contains(e.DeptId)).Select(e => new UserOrgEntity
                {
                    Id = e.Id,
                    UserId = e.UserId
                });
                var query = users.Join(deptQuery, e => e.Id, d => d.UserId, (u, d) => u);
                users = query.Distinct();
            }

            if (!string.IsNullOrEmpty(request.Sort))
            {
                users = users.ApplySort(request.Sort, mapping);
            }

            // The count runs on the filtered, unpaged query, so Total reflects every match and not
            // just this page.
            var total = await users.CountAsync();
            // The page offset is PageSize * (PageIndex - 1), so PageIndex starts at 1. For
            // example, PageSize 20 and PageIndex 3 skip 40 rows and take the next 20. Password and
            // other unlisted columns are left out of the projection.
            var list = await users.Skip(request.PageSize * (request.PageIndex - 1)).Take(request.PageSize).Select(e => new UserEntity
            {
                Id = e.Id,
                Name = e.Name,
                LoginName = e.LoginName,
                Mobile = e.Mobile,
                Email = e.Email,
                Avatar = e.Avatar,
                RoleId = e.RoleId,
                DeptId = e.DeptId,
                State = e.State,
                CreateUser = e.CreateUser,
                CreateDate = e.CreateDate
            }).ToListAsync();
            if (list.Any() == true)
            {
                // Permission links for the whole page are fetched in one query. A single id uses
                // plain equality. Several ids use a min/max range plus Contains, so the range
                // bounds the scan and Contains drops ids inside it that are not on the page. For
                // example, page ids 5, 7 and 9 give 5 <= UserId <= 9, and UserId 6 is excluded by
                // Contains.
                var min = list.Min(u => u.Id);
                var max = list.Max(u => u.Id);
                var permissions = await (max == min ?
                CurrentContext.Set<UserPermissionEntity>().Where(up => up.UserId == min).Select(e => new UserPermissionEntity
                {
                    UserId = e.UserId,
                    PermissionId = e.PermissionId
                }) :
                CurrentContext.Set<UserPermissionEntity>().Where(up => up.UserId <= max && up.UserId >= min && list.Select(u => u.Id).Contains(up.UserId)).Select(e => new UserPermissionEntity
                {
                    UserId = e.UserId,
                    PermissionId = e.PermissionId
                })).ToListAsync();
                // Links are grouped per user into arrays of permission ids. Users without links
                // keep whatever Permissions the projection left, which is the property's default.
                var query = permissions.GroupBy(up => up.UserId);
                var dict = query.ToDictionary(e => e.Key, e => e.Select(up => up.PermissionId).ToArray());
                list.ForEach(e =>
                {
                    if (dict.TryGetValue(e.Id, out var value))
                        e.Permissions = value;
                });
            }

            return new PagingResult<UserEntity>(request, total, list);
        }

        /// <summary>
        /// Soft-deletes one user. Its permission links, department links and Type 0 files are
        /// removed, and the user row is only flagged IsDeleted with Avatar cleared.
        /// </summary>
        public async Task DeleteUser(UserEntity entity)
        {
            var permissionQuery = CurrentContext.Set<UserPermissionEntity>().Where(p => p.UserId == entity.Id);
            var userOrgQuery = CurrentContext.Set<UserOrgEntity>().Where(d => d.UserId == entity.Id);
            var fileQuery = CurrentContext.Set<SmallFileEntity>().Where(e => e.Owner == entity.Id && e.Type == 0);
            // Only Id is projected into the stub entities handed to RemoveRange, since a key is
            // all that removal of these rows needs.
            RemoveRange(permissionQuery.Select(e => new UserPermissionEntity { Id = e.Id }));
            RemoveRange(userOrgQuery.Select(e => new UserOrgEntity { Id = e.Id }));
            RemoveRange(fileQuery.Select(e => new SmallFileEntity { Id = e.Id }));
            entity.IsDeleted = true;
            entity.Avatar = string.Empty;
            var entry = Update(entity);
            // Name, LoginName, Password, CreateUser and CreateDate are excluded, so the soft
            // delete keeps the identifying columns and only writes IsDeleted, Avatar and the other
            // mapped fields.
            entry.Property(e => e.Name).IsModified = false;
            entry.Property(e => e.LoginName).IsModified = false;
            entry.Property(e => e.Password).IsModified = false;
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;
            _logger.LogInformation($"delete 1 entity {typeof(UserEntity)},identity = {entity.Id}");
            await Task.CompletedTask;
        }

        /// <summary>
        /// The batch form of DeleteUser. Ids in the list that match no user simply produce no
        /// update, but they still appear in the log message.
        /// </summary>
        public async Task DeleteUserList(IList<int> list)
        {
            var permissionQuery = CurrentContext.Set<UserPermissionEntity>().Where(p => list.Contains(p.UserId));
            var userOrgQuery = CurrentContext.Set<UserOrgEntity>().Where(d => list.Contains(d.UserId));
            var entries = CurrentContext.Set<UserEntity>().Where(u => list.Contains(u.Id));
            var fileQuery = CurrentContext.Set<SmallFileEntity>().Where(e => list.Contains(e.Owner) && e.Type == 0);
            RemoveRange(permissionQuery.Select(e => new UserPermissionEntity { Id = e.Id }));
            RemoveRange(userOrgQuery.Select(e => new UserOrgEntity { Id = e.Id }));
            RemoveRange(fileQuery.Select(e => new SmallFileEntity { Id = e.Id }));
            // Enumerating this query loads every matched user as a tracked entity before it is
            // flagged; the same columns as in DeleteUser are excluded from the update.
            foreach (var entity in entries)
            {
                entity.IsDeleted = true;
                entity.Avatar = string.Empty;
                var entry = Update(entity);
                entry.Property(e => e.Name).IsModified = false;
                entry.Property(e => e.LoginName).IsModified = false;
                entry.Property(e => e.Password).IsModified = false;
                entry.Property(e => e.CreateUser).IsModified = false;
                entry.Property(e => e.CreateDate).IsModified = false;
            }

            _logger.LogInformation($"delete {list.Count} entity {typeof(UserEntity)},identity = {String.Join<int>(',', list)}");
            await Task.CompletedTask;
        }

        /// <summary>
        /// When the user has no department link, FirstOrDefault yields 0, and the second query then
        /// looks up department Id 0.
        /// </summary>
        public async Task<DepartmentEntity> GetUserDepartment(int uid)
        {
            var deptId = await CurrentContext.Set<UserOrgEntity>().Where(e => e.UserId == uid).Select(e => e.DeptId).FirstOrDefaultAsync();
            return await CurrentContext.Set<DepartmentEntity>().Where(d => d.Id == deptId).FirstOrDefaultAsync();
        }

        public async Task<IList<int>> GetUserPermissions(int uid)
        {
            return await CurrentContext.Set<UserPermissionEntity>().Where(e => e.UserId == uid).Select(e => e.PermissionId).ToListAsync();
        }

        /// <summary>
        /// Adds only the missing links. Existing links for all the given users are read in one
        /// query, and each user then gets the requested permissions they do not have yet. For
        /// example, permissions [1,2,3] for a user who already has 2 inserts 1 and 3. Except also
        /// removes duplicates from the request.
        /// </summary>
        public async Task AddPermissionToUsers(IList<int> uids, IList<int> permissions, int creator)
        {
            var entities = await CurrentContext.Set<UserPermissionEntity>().Where(p => uids.Contains(p.UserId)).Select(p => new UserPermissionEntity
            {
                Id = p.Id,
                PermissionId = p.PermissionId,
                UserId = p.UserId,
            }).ToListAsync();
            var now = DateTime.Now;
            foreach (var uid in uids)
            {
                var pids = permissions.Except(entities.Where(p => p.UserId == uid).Select(p => p.PermissionId)).ToList();
                // A generator is only created for users that need at least one new link, and it is
                // sized to that user's count. Every inserted row shares one CreateDate taken
                // before the loop.
                if (pids.Count >= 1)
                {
                    var permissionGenerator = CreateGenerator<UserPermissionEntity>(pids.Count);
                    var inserts = pids.Select(pid => new UserPermissionEntity
                    {
                        Id = permissionGenerator.Next(),
                        PermissionId = pid,
                        UserId = uid,
                        CreateUser = creator,
                        CreateDate = now
                    });

                    AddRange(inserts);
                }
            }
        }

        /// <summary>
        /// Returns the newest Type 0 file owned by the user, ordered by CreateDate, untracked, or
        /// null when there is none.
        /// </summary>
        public async Task<SmallFileEntity> GetUserPhotoById(int id)
        {
            return await CurrentContext.Set<SmallFileEntity>().AsNoTracking().Where(s => s.Type == 0 && s.Owner == id).OrderByDescending(s => s.CreateDate).FirstOrDefaultAsync();
        }

        /// <summary>
        /// An Id of 0 means a new photo, which gets a generated key and is added; any other Id
        /// updates the existing record.
        /// </summary>
        public async Task UpdateUserPhoto(SmallFileEntity entity)
        {
            if (entity.Id == 0)
            {
                var generator = CreateGenerator<SmallFileEntity>();
                entity.Id = await generator.NextAsync();
                Add(entity);
            }
            else
            {
                Update(entity);
            }

            // A stub user carrying only Id and Avatar is given to CurrentContext.Entry, and only
            // its Avatar property is flagged as modified. The user's other columns are therefore
            // not written from this stub, and Avatar is set to "1".
            var user = new UserEntity { Id = entity.Owner, Avatar = "1" };
            var entry = CurrentContext.Entry(user).Property(e => e.Avatar);
            entry.IsModified = true;
        }

        /// <summary>
        /// An Id of zero or below adds a new email record with a generated key. An existing record
        /// is not updated here, but the user's Email is still set to entity.Address.
        /// </summary>
        public async Task UpdateUserEmail(EmailEntity entity)
        {
            if (entity.Id <= 0)
            {
                var generator = CreateGenerator<EmailEntity>();
                entity.Id = await generator.NextAsync();
                Add(entity);
            }

            // As in UpdateUserPhoto, only Email is flagged as modified on a stub user keyed by
            // entity.Owner.
            var user = new UserEntity { Id = entity.Owner, Email = entity.Address };
            var entry = CurrentContext.Entry(user).Property(e => e.Email);
            entry.IsModified = true;
        }

        /// <summary>
        /// When a user moves department, it removes the user's permission links whose
        /// PermissionEntity belongs to the old department. The old department is read from the
        /// stored link row, so this must run before a changed link row is saved; otherwise the old
        /// and new ids match and nothing is removed.
        /// </summary>
        public async Task TryRemoveUserDepartmentPermission(UserEntity entity)
        {
            var oldDeptId = await CurrentContext.Set<UserOrgEntity>().Where(e => e.UserId == entity.Id).Select(e => e.DeptId).FirstOrDefaultAsync();
            // An oldDeptId of 0 means there is no link row, in which case nothing is removed.
            if (oldDeptId != 0 && entity.DeptId != oldDeptId)
            {
                var permissions = CurrentContext.Set<PermissionEntity>().AsQueryable();
                var userPermissions = CurrentContext.Set<UserPermissionEntity>().AsQueryable();
                // The query joins the user's links to their permissions and keeps those whose
                // permission DeptId is the old department; only the link Id is projected for
                // removal.
                var query = userPermissions.Join(permissions, u => u.PermissionId, p => p.Id, (u, p) => new { u, p }).Where(e => e.u.UserId == entity.Id && e.p.DeptId == oldDeptId).Select(e => new UserPermissionEntity { Id = e.u.Id });
                RemoveRange(query);
            }
        }

        /// <summary>
        /// Lists templates the user can reach: those matched by the optional predicate that pass
        /// the permission test below and own at least one MutableNameEntity. A user with no
        /// permission links gets an empty list at once.
        /// </summary>
        public async Task<IList<UserTemplate>> GetUserTemplate(int uid, Expression<Func<TemplateEntity, bool>> predicate)
        {
            var query = EntityQuery<TemplateEntity>(false);
            if (predicate != null)
            {
                query = query.Where(predicate);
            }

            var userPermission = await CurrentContext.Set<UserPermissionEntity>().Where(e => e.UserId == uid).Select(e => e.PermissionId).ToListAsync();
            if (!userPermission.Any())
                return new List<UserTemplate>(0);
            var templateIds = await CurrentContext.Set<TemplatePermissionEntity>().Where(e => userPermission.Contains(e.PermissionId)).Select(e => e.TemplateId).Distinct().ToListAsync();

            // A template passes if it is linked to one of the user's permissions and has any
            // permission row with View from 1 to 7, or if it has any permission row with Create
            // true. Both Any checks look at all permission rows of the template, not only the
            // user's.
            var r = from t in query
                    where ((templateIds.Contains(t.Id) && CurrentContext.Set<TemplatePermissionEntity>().Any(e => e.TemplateId == t.Id && e.View >= 1 && e.View <= 7))
                    || CurrentContext.Set<TemplatePermissionEntity>().Any(e => e.TemplateId == t.Id && e.Create == true))
                    && CurrentContext.Set<MutableNameEntity>().Any(e => e.Owner == t.Id)
                    select new UserTemplate
                    {
                        Id = t.Id,
                        Name = t.Name,
                        Type = t.Type
                    };

            return await r.ToListAsync();
        }

        /// <summary>
        /// Builds the user's quick-access list: templates whose permission rows grant FastCreate or
        /// FastView to one of the user's permissions. Templates bound to any workflow and templates
        /// whose State is false are left out, and Type is rewritten to say which operation the
        /// entry offers.
        /// </summary>
        public async Task<IList<UserTemplate>> GetUserQuickTemplate(int id)
        {
            var userPermission = await CurrentContext.Set<UserPermissionEntity>().Where(e => e.UserId == id).Select(e => e.PermissionId).ToListAsync();
            if (!userPermission.Any())
                return new List<UserTemplate>(0);
            var temps = await CurrentContext.Set<TemplatePermissionEntity>()
                .Where(e => userPermission.Contains(e.PermissionId) && (e.FastCreate == true || e.FastView == true)).Select(e => new TemplatePermissionEntity
                {
                    TemplateId = e.TemplateId,
                    FastCreate = e.FastCreate,
                    FastView = e.FastView
                })
                .ToListAsync();
            var fastCreateList = temps.Where(e => e.FastCreate == true).Select(e => e.TemplateId).Distinct().ToList();
            // A row counts toward fast view only when it does not also grant fast create. The same
            // template can still sit in both lists through different permissions, and the create
            // branch below is checked first.
            var fastViewList = temps.Where(e => e.FastCreate != true && e.FastView == true).Select(e => e.TemplateId).Distinct().ToList();

            var bindWorkflowTemplate = await CurrentContext.Set<WorkFlowEntity>().Select(e => e.TemplateId).Distinct().ToListAsync();
            if (bindWorkflowTemplate.Any())
            {
                // Any template used by a WorkFlowEntity is dropped from both lists. If both lists
                // then end empty, the template query is skipped.
                fastCreateList = fastCreateList.Except(bindWorkflowTemplate).ToList();
                fastViewList = fastViewList.Except(bindWorkflowTemplate).ToList();
            }
            if (!fastCreateList.Any() && !fastViewList.Any())
                return new List<UserTemplate>(0);
            var templates = await CurrentContext.Set<TemplateEntity>().Where(e => e.State && (fastCreateList.Contains(e.Id) || fastViewList.Contains(e.Id))).Select(e => new UserTemplate
            {
                Id = e.Id,
                Name = e.Name,
                Type = e.Type
            }).ToListAsync();
            foreach (var temp in templates)
            {
                // A template in the fast-create list, or of Report type, becomes Write, except
                // that a Type of 0 stays 0. A template only in the fast-view list becomes Read.
                if (fastCreateList.Contains(temp.Id) || temp.Type == (int)TemplateType.Report)
                {
                    temp.Type = temp.Type == 0 ? 0 : (int)TemplateOperationType.Write;
                    continue;
                }
                if (fastViewList.Contains(temp.Id))
                {
                    temp.Type = (int)TemplateOperationType.Read;
                    continue;
                }
                temp.Type = -1;
            }
            return templates;
        }

        /// <summary>
        /// Returns the categories named in the list together with all their ancestors, taken from
        /// Type 0 categories and ordered by ParentId then Seq. An empty list returns an empty
        /// result without querying.
        /// </summary>
        public async Task<IList<CategoryEntity>> GetUserTemplateCategorys(IList<int> list)
        {
            if (!list.Any())
            {
                return Enumerable.Empty<CategoryEntity>().ToList();
            }

            var categories = CurrentContext.Set<CategoryEntity>().AsQueryable();
            categories = categories.Where(e => e.Type == 0).OrderBy(e => e.ParentId).ThenBy(e => e.Seq);
            categories = categories.Select(e => new CategoryEntity
            {
                Id = e.Id,
                ParentId = e.ParentId,
                Type = e.Type,
                Seq = e.Seq,
                Name = e.Name,
                State = e.State,
                FullPath = e.FullPath
            });

            var categoryIds = new List<int>();
            // FullPath holds the ids along the path separated by '/'. Blank segments are dropped
            // and the rest parsed, so "/1/4/9/" contributes 1, 4 and 9. A segment that is not a
            // number makes Convert.ToInt32 throw.
            foreach (var fullPath in categories.Where(e => list.Contains(e.Id)).Select(e => e.FullPath))
            {
                categoryIds.AddRange(fullPath.Split('/').Where(e => !String.IsNullOrWhiteSpace(e)).Select(e => System.Convert.ToInt32(e)).ToList());
            }

            // categoryIds is captured by the query and read when ToListAsync runs, after the loop
            // has already filled it.
            categories = categories.Where(e => categoryIds.Distinct().Contains(e.Id));

            return await categories.ToListAsync();
        }

        /// <summary>
        /// Returns the workflows the user may start. Their template must not be a Report, must pass
        /// the optional predicate, and must grant Create through one of the user's permissions.
        /// Each workflow's batch-submit activity ids are attached as Nodes.
        /// </summary>
        public async Task<IList<WorkFlowEntity>> GetUserWorkFlow(int id, Expression<Func<TemplateEntity, bool>> predicate)
        {
            var templateQuery = CurrentContext.Set<TemplateEntity>().Where(e => e.Type != (int)TemplateType.Report);
            if (predicate != null)
            {
                templateQuery = templateQuery.Where(predicate);
            }

            // All Create permission rows are loaded once. The user's permission ids are
            // intersected with them in memory, and the template ids those permissions open follow
            // from that.
            var permissions = await CurrentContext.Set<TemplatePermissionEntity>().Where(e => e.Create == true).Select(e => new TemplatePermissionEntity
            {
                TemplateId = e.TemplateId,
                PermissionId = e.PermissionId,
                Create = e.Create
            }).ToListAsync();
            var permissionIds = permissions.Where(e => e.Create == true).Select(e => e.PermissionId).Distinct().ToList();
            var userPermissionIds = (await CurrentContext.Set<UserPermissionEntity>().Where(e => e.UserId == id).Select(e => e.PermissionId).Distinct().ToListAsync()).Intersect(permissionIds).Distinct().ToList();
            var templateIds = permissions.Where(e => userPermissionIds.Contains(e.PermissionId)).Select(e => e.TemplateId).ToList();

            // A workflow also has to be created by the user, or have a zero count. The count is
            // zero when the workflow's State is false or when it has no WorkFlowPermissionEntity
            // rows, because e.State sits inside the Count predicate.
            var query = from e in CurrentContext.Set<WorkFlowEntity>()
                        join t in templateQuery on e.TemplateId equals t.Id
                        where templateIds.Contains(e.TemplateId) && (e.CreateUser == id || CurrentContext.Set<WorkFlowPermissionEntity>().Count(a => e.Id == a.WorkFlowId && e.State) == 0)
                        select e;
            query = query.Select(e => new WorkFlowEntity
            {
                Id = e.Id,
                Name = e.Name,
                Owner = e.Owner,
                Seq = e.Seq,
                TemplateId = e.TemplateId,
                MobileIconId = 0
            });

            var workflows = await query.ToListAsync();
            if (workflows.Any() == true)
            {
                var minId = workflows.Min(e => e.Id);
                var maxId = workflows.Max(e => e.Id);
                var limits = workflows.Select(e => e.Id).ToList();
                // The same min/max plus Contains filter as in GetUserList, applied to the
                // activity's Owner, which holds the workflow id.
                var nodeQuery = maxId == minId ? CurrentContext.Set<WorkFlowActivityEntity>().Where(e => e.BatchSubmit == true && e.Owner == minId)
                : CurrentContext.Set<WorkFlowActivityEntity>().Where(e => e.BatchSubmit == true && e.Owner <= maxId && e.Owner >= minId && limits.Contains(e.Owner));
                // Sorting by Owner then Id groups each workflow's activities together. This lets
                // SkipWhile/TakeWhile below slice out one workflow's run without a dictionary. The
                // slicing depends on this ordering, and a workflow with no matching activity gets
                // an empty Nodes list.
                nodeQuery = nodeQuery.OrderBy(e => e.Owner).ThenBy(e => e.Id).Select(e => new WorkFlowActivityEntity
                {
                    Id = e.Id,
                    Owner = e.Owner
                });
                var values = await nodeQuery.ToListAsync();
                foreach (var entity in workflows)
                {
                    entity.Nodes = values.SkipWhile(e => e.Owner != entity.Id).TakeWhile(e => e.Owner == entity.Id).Select(e => e.Id).ToList();
                }
            }

            return workflows;
        }

        /// <summary>
        /// Returns the workflows behind the tasks that match the predicates, with their
        /// batch-submit activity ids as Nodes. When flowPredicate is given, tasks are restricted by
        /// their instance and prevPredicate is ignored. Otherwise prevPredicate restricts tasks by
        /// their previous task.
        /// </summary>
        public async Task<IList<WorkFlowEntity>> GetUserWorkFlowFromTask(int id, Expression<Func<WorkFlowTaskEntity, bool>> predicate, Expression<Func<WorkFlowTaskEntity, bool>> prevPredicate, Expression<Func<WorkFlowInstanceEntity, bool>> flowPredicate)
        {
            var query = EntityQuery<WorkFlowTaskEntity>(false);
            if (predicate != null)
            {
                query = query.Where(predicate);
            }

            if (flowPredicate != null)
            {
                var flows = EntityQuery<WorkFlowInstanceEntity>(false).Where(flowPredicate);
                query = query.Join(flows, t => t.InstanceId, s => s.Id, (t, s) => t);
            }
            else if (prevPredicate != null)
            {
                var prevTasks = EntityQuery<WorkFlowTaskEntity>(false).Where(prevPredicate);
                query = query.Join(prevTasks, t => t.PrevId, p => p.Id, (t, p) => t);
            }

            var workflowIds = await query.Select(e => e.WorkFlowId).Distinct().ToListAsync();
            var limits = workflowIds;
            // With no matching tasks it returns at once, which also keeps Min and Max from running
            // on an empty list and throwing.
            if (limits.Count <= 0)
                return new List<WorkFlowEntity>();
            var minId = limits.Min();
            var maxId = limits.Max();
            var workflowQuery = EntityQuery<WorkFlowEntity>(false);
            workflowQuery = maxId == minId ? workflowQuery.Where(e => e.Id == minId)
            : workflowQuery.Where(e => e.Id <= maxId && e.Id >= minId && limits.Contains(e.Id));
            workflowQuery = workflowQuery.Select(e => new WorkFlowEntity
            {
                Id = e.Id,
                Name = e.Name,
                Owner = e.Owner,
                Seq = e.Seq,
                TemplateId = e.TemplateId,
                MobileIconId = 0
            });
            var workflows = await workflowQuery.ToListAsync();
            if (workflows.Any() == true)
            {
                var nodeQuery = EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.BatchSubmit == true);
                // The minId and maxId bounds from the task query are reused for the activity
                // filter, and the rows are then ordered and sliced per workflow as in
                // GetUserWorkFlow.
                nodeQuery = maxId == minId ? nodeQuery.Where(e => e.Owner == minId)
                : nodeQuery.Where(e => e.Owner <= maxId && e.Owner >= minId && limits.Contains(e.Owner));

                nodeQuery = nodeQuery.OrderBy(e => e.Owner).ThenBy(e => e.Id).Select(e => new WorkFlowActivityEntity
                {
                    Id = e.Id,
                    Owner = e.Owner
                });
                var values = await nodeQuery.ToListAsync();
                foreach (var entity in workflows)
                {
                    entity.Nodes = values.SkipWhile(e => e.Owner != entity.Id).TakeWhile(e => e.Owner == entity.Id).Select(e => e.Id).ToList();
                }
            }

            return workflows;
        }

        /// <summary>
        /// Counts the user's workflow tasks into a dictionary keyed by "upcoming", "paused",
        /// "unread", "done", "unprocessed" and "myunfinished". The first four counts use the
        /// caller's predicate, and "done" is always 0.
        /// </summary>
        public async Task<object> GetUserWorkFlowStaticsAsync(int id, Expression<Func<WorkFlowTaskEntity, bool>> predicate)
        {
            var query = EntityQuery<WorkFlowTaskEntity>(false);
            if (predicate != null)
            {
                query = query.Where(predicate);
            }

            var stat = new Dictionary<string, int>();
            // ExecUser is matched as a comma-wrapped list of user ids. Id 7 becomes ",7,", which
            // matches ",3,7,12," but not ",17,".
            var suid = $",{id},";

            // Non-carbon-copy tasks the user is assigned to count as upcoming when they are
            // pending, or when they are paused with the user as DealUser. "unread" applies the
            // same test to carbon-copy tasks.
            stat["upcoming"] = await query.Where(e => e.Type != (int)WorkflowActivityType.CarbonCopy && e.ExecUser.Contains(suid) && (e.State == (int)WorkflowTaskState.Pending ||
            (e.State == (int)WorkflowTaskState.ProcessingPaused && e.DealUser == id))).CountAsync();

            stat["paused"] = await query.Where(e => e.Type != (int)WorkflowActivityType.CarbonCopy && e.ExecUser.Contains(suid) && e.State == 2 &&
            e.DealUser == id).CountAsync();

            stat["unread"] = await query.Where(e => e.Type == (int)WorkflowActivityType.CarbonCopy && e.ExecUser.Contains(suid) && (e.State == (int)WorkflowTaskState.Pending ||
            (e.State == (int)WorkflowTaskState.ProcessingPaused && e.DealUser == id))).CountAsync();

            Expression<Func<WorkFlowTaskEntity, bool>> donePredicate = e => e.State == (int)WorkflowTaskState.Finished && e.DealUser == id && e.ExecUser.Contains(suid);
            stat["done"] = 0;

            var nextTasks = EntityQuery<WorkFlowTaskEntity>(false).Where(e => e.Type != (int)WorkflowActivityType.CarbonCopy && e.State == (int)WorkflowTaskState.Pending);
            // Query is narrowed to tasks that are the previous task of some pending
            // non-carbon-copy task. "unprocessed" then counts those the user finished, and a task
            // with several such successors counts once per successor row of the join.
            query = query.Join(nextTasks, m => m.Id, p => p.PrevId, (m, p) => m);
            stat["unprocessed"] = await query.Where(donePredicate).CountAsync();

            var flowQuery = EntityQuery<WorkFlowInstanceEntity>(false);
            // Query is rebuilt without the caller's predicate. It counts tasks of Type 1 created
            // by the user in instances the user started whose Status is 0.
            query = EntityQuery<WorkFlowTaskEntity>(false).Join(flowQuery, t => t.InstanceId, e => e.Id, (t, e) => new { t, e }).Where(x => x.t.Type == 1 && x.t.CreateUser == id && x.e.StartUser == id && x.e.Status == 0).Select(x => x.t);
            stat["myunfinished"] = await query.CountAsync();

            return stat;
        }

        /// <summary>
        /// Monthly figures for the calendar month of date. They cover tasks created that month and
        /// instances started that month, and averages are given in hours rounded to one decimal.
        /// </summary>
        public async Task<object> GetUserWorkFlowMonthStaticsAsync(int id, DateTime date)
        {
            var query = EntityQuery<WorkFlowTaskEntity>(false).Where(e => e.CreateDate.Year == date.Year && e.CreateDate.Month == date.Month);
            var stat = new Dictionary<string, object>();

            var processed = await query.Where(e => e.State == (int)WorkflowTaskState.Finished && e.DealUser == id).Select(e => new WorkFlowTaskEntity
            {
                Id = e.Id,
                CreateDate = e.CreateDate,
                SubmitDate = e.SubmitDate
            }).ToListAsync();
            stat["processed"] = processed.Count;
            // Only finished tasks with a SubmitDate contribute to the average. Two tasks taking 2
            // h and 3 h give 2.5, and no qualifying task gives 0.
            var costs = processed.Where(e => e.SubmitDate.HasValue).Select(e => e.SubmitDate.Value.Ticks - e.CreateDate.Ticks);
            var average = costs.Any() ? (long)costs.Average() : 0L;
            stat["processedAvgcost"] = Math.Round(TimeSpan.FromTicks(average).TotalHours, 1);

            var nextTasks = EntityQuery<WorkFlowTaskEntity>(false).Where(e => e.Type != (int)WorkflowActivityType.CarbonCopy && e.State == (int)WorkflowTaskState.Pending);
            // Counts the month's tasks handled by the user that precede a pending non-carbon-copy
            // task. The join yields one row per successor, so a task with two successors counts
            // twice.
            query = query.Join(nextTasks, m => m.Id, p => p.PrevId, (m, p) => m);
            stat["unprocessedNext"] = await query.Where(e => e.DealUser == id).CountAsync();

            var flows = await EntityQuery<WorkFlowInstanceEntity>(false).Where(e => e.StartDate.Year == date.Year && e.StartDate.Month == date.Month && e.StartUser == id).Select(e => new WorkFlowInstanceEntity
            {
                Id = e.Id,
                Status = e.Status,
                StartDate = e.StartDate,
                EndDate = e.EndDate
            }).ToListAsync();
            stat["activated"] = flows.Count;
            stat["unfinished"] = flows.Count(e => e.Status == 0);
            // The finished average covers instances with a non-zero Status and an EndDate,
            // measured from StartDate to EndDate.
            costs = flows.Where(e => e.Status != 0 && e.EndDate.HasValue).Select(e => e.EndDate.Value.Ticks - e.StartDate.Ticks);
            average = costs.Any() ? (long)costs.Average() : 0L;
            stat["finishedAvgcost"] = Math.Round(TimeSpan.FromTicks(average).TotalHours, 1);

            return stat;
        }

        /// <summary>
        /// Counts the tasks the user finished per month, ordered by month. Grouping is by month
        /// number alone, so the same month in different years lands in one bucket.
        /// </summary>
        public async Task<List<WorkFlowTaskStatics>> GetUserWorkFlowChartStaticsAsync(int id, Expression<Func<WorkFlowTaskEntity, bool>> predicate)
        {
            var query = EntityQuery<WorkFlowTaskEntity>(false);
            if (predicate != null)
            {
                query = query.Where(predicate);
            }

            return await query.Where(e => e.DealUser == id && e.State == (int)WorkflowTaskState.Finished).Select(e => new WorkFlowTaskStatics
            {
                Id = e.Id,
                Year = e.CreateDate.Year,
                Month = e.CreateDate.Month
            }).GroupBy(e => e.Month).Select(e => new WorkFlowTaskStatics
            {
                Month = e.Key,
                Count = e.Count()
            }).OrderBy(e => e.Month).ToListAsync();
        }

        /// <summary>
        /// Same ancestor expansion as GetUserTemplateCategorys, restricted to workflow categories.
        /// </summary>
        public async Task<IList<CategoryEntity>> GetUserWorkFlowCategorys(IList<int> list)
        {
            if (!list.Any())
            {
                return Enumerable.Empty<CategoryEntity>().ToList();
            }

            var categories = CurrentContext.Set<CategoryEntity>().AsQueryable();
            categories = categories.Where(e => e.Type == (int)CategoryType.WorkFlow).OrderBy(e => e.ParentId).ThenBy(e => e.Seq);
            categories = categories.Select(e => new CategoryEntity
            {
                Id = e.Id,
                ParentId = e.ParentId,
                Seq = e.Seq,
                Name = e.Name,
                State = e.State,
                FullPath = e.FullPath
            });

            var categoryIds = new List<int>();
            foreach (var fullPath in categories.Where(e => list.Contains(e.Id)).Select(e => e.FullPath))
            {
                categoryIds.AddRange(fullPath.Split('/').Where(e => !String.IsNullOrWhiteSpace(e)).Select(e => Convert.ToInt32(e)).ToList());
            }

            categories = categories.Where(e => categoryIds.Distinct().Contains(e.Id));
            return await categories.ToListAsync();
        }

        /// <summary>
        /// Reads who filled a report row. It finds the first data sheet matching the predicate,
        /// selects the Id, FillUid and FillOid columns for reportId, and returns (FillUid,
        /// FillOid). It returns (0, 0) when there is no sheet, no row, or a DBNull value.
        /// </summary>
        public async Task<(int, int)> CheckTemplateReportConflict(Expression<Func<DataSheetEntity, bool>> predicate, int reportId)
        {
            var sheet = await EntityQuery<DataSheetEntity>(false).Where(predicate).Select(e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            }).FirstOrDefaultAsync();
            if (sheet == null)
            {
                return (0, 0);
            }

            var provider = DbContextProvider;
            // The column array fixes the result order, so row[1] is FillUid and row[2] is FillOid;
            // reordering the array means changing the indexes below.
            var selectContext = provider.GetService<ISqlExpressionBuilder>().SelectMasterRows(sheet, new[] { DefinedColumn.Id, DefinedColumn.FillUid, DefinedColumn.FillOid }, reportId, 1);
            var command = provider.GetService<IInnerService<ISqlGeneratorFactory>>().Service.CreateExtQueryGenerator().GetCommand(selectContext.SelectExpression);
            var parameterObject = provider.CreateParameterObject(selectContext.ParameterValues);
            var dataTable = new DataTable();
            // The reader is disposed after DataTable.Load has copied the rows, and only the first
            // row is used.
            using (var reader = await command.ExecuteReaderAsync(parameterObject))
            {
                dataTable.Load(reader.DbDataReader);
            }

            var fillUid = 0;
            var fillOid = 0;
            if (dataTable.Rows.Count > 0)
            {
                var row = dataTable.Rows[0];
                fillUid = row[1] is DBNull ? 0 : Convert.ToInt32(row[1]);
                fillOid = row[2] is DBNull ? 0 : Convert.ToInt32(row[2]);
            }

            return (fillUid, fillOid);
        }

        /// <summary>
        /// Decides modify, delete and view rights on a report filled by fillUid in department
        /// fillOid, and returns them in that order. Each right is granted by an All entry, or by
        /// the filler's department falling inside the granted departments, or by a Self entry when
        /// the filler is uid.
        /// </summary>
        public async Task<Tuple<bool, bool, bool>> GetUserTemplateReportPermission(IList<TemplatePermissionEntity> permissions, int uid, int fillUid, int fillOid)
        {
            var all = new List<DepartmentEntity> { };
            // The department tree is loaded only if some entry grants ThisDeptAndSub on any right,
            // and it holds only departments whose State is true. Inactive departments and their
            // subtrees are not reached through it.
            if (permissions.Any(e => e.View == (int)PermissionType.ThisDeptAndSub) || permissions.Any(e => e.Modify == (int)PermissionType.ThisDeptAndSub) || permissions.Any(e => e.Delete == (int)PermissionType.ThisDeptAndSub))
            {
                var departmentQuery = CurrentContext.Set<DepartmentEntity>().AsQueryable();
                departmentQuery = departmentQuery.Where(e => e.State == true);
                departmentQuery = departmentQuery.Select(e => new DepartmentEntity
                {
                    Id = e.Id,
                    ParentId = e.ParentId
                });
                all = await departmentQuery.ToListAsync();
            }

            var recursionPassedOrg = new HashSet<int>(all.Count);
            var permit = new bool[3];
            // The order Modify, Delete, View sets the index of each result in permit and in the
            // returned tuple.
            var permissionKeys = new Func<TemplatePermissionEntity, int>[] {
                e => e.Modify,
                e => e.Delete,
                e => e.View
                };
            var owner = new List<int>();
            var op = new List<int>();
            for (var i = 0; i < permissionKeys.Length; i++)
            {
                var flag = false;
                var key = permissionKeys[i];
                if (owner.Any())
                {
                    owner.Clear();
                }

                if (op.Any())
                {
                    op.Clear();
                }

                // Entries are walked in order of the current right's value, and the walk stops at
                // the first All. ThisDept adds the entry's department, ThisDeptAndSub adds the
                // department and all its descendants, and Self adds uid once.
                foreach (var p in permissions.OrderBy(key))
                {
                    switch ((PermissionType)key(p))
                    {
                        case PermissionType.All:
                            flag = true;
                            break;
                        case PermissionType.ThisDept:
                            {
                                owner.Add(p.DeptId);
                                break;
                            }
                        case PermissionType.ThisDeptAndSub:
                            {
                                // The visited set is reset for each entry, so overlapping subtrees
                                // can add the same department twice; the result is only used with
                                // Contains, so duplicates do no harm.
                                recursionPassedOrg.Clear();
                                RecursionInto(all, p.DeptId, owner, recursionPassedOrg);
                                break;
                            }
                        case PermissionType.Self:
                            {
                                if (!op.Any())
                                {
                                    op.Add(uid);
                                }

                                break;
                            }
                        case PermissionType.None:
                        default:
                            break;
                    }

                    if (flag)
                    {
                        break;
                    }
                }

                if (flag)
                {
                    permit[i] = true;
                }
                else
                {
                    // The three branches amount to one rule: the filler's department is among the
                    // granted departments, or a Self entry exists and fillUid is uid. For example,
                    // ThisDept on department 4 with fillOid 4 grants the right.
                    if (op.Any() && owner.Any())
                    {
                        flag = owner.Contains(fillOid) || op.Contains(fillUid);
                    }
                    else if (owner.Any())
                    {
                        flag = owner.Contains(fillOid);
                    }
                    else if (op.Any())
                    {
                        flag = op.Contains(fillUid);
                    }

                    permit[i] = flag;
                }
            }

            return new Tuple<bool, bool, bool>(permit[0], permit[1], permit[2]);
        }

        /// <summary>
        /// Strategies shown on the front end: those a permission of the user's links with
        /// FrontDisplay set (the flag is kept on the link, tb_sys_strategy_permission).
        /// </summary>
        public async Task<IList<StrategyEntity>> GetUserStrategy(int id, Expression<Func<StrategyEntity, bool>> predicate)
        {
            // With no permission links, strategyIds is empty and the query below returns nothing.
            var query = EntityQuery<StrategyEntity>(false);
            if (predicate != null)
            {
                query = query.Where(predicate);
            }

            var userPermission = await CurrentContext.Set<UserPermissionEntity>().Where(e => e.UserId == id).Select(e => e.PermissionId).ToListAsync();
            var strategyIds = await CurrentContext.Set<StrategyPermissionEntity>().Where(e => userPermission.Contains(e.PermissionId) && e.FrontDisplay).Select(e => e.StrategyId).Distinct().ToListAsync();

            var r = from s in query
                    where strategyIds.Contains(s.Id)
                    select s;
            return await r.ToListAsync();
        }

        /// <summary>
        /// Same ancestor expansion as the other category methods, but it takes categories of every
        /// Type and leaves Type and State out of the projection.
        /// </summary>
        public async Task<IList<CategoryEntity>> GetUserStrategyCategorys(List<int> list)
        {
            if (!list.Any())
            {
                return Enumerable.Empty<CategoryEntity>().ToList();
            }

            var categories = CurrentContext.Set<CategoryEntity>().AsQueryable();
            categories = categories.OrderBy(e => e.ParentId).ThenBy(e => e.Seq);
            categories = categories.Select(e => new CategoryEntity
            {
                Id = e.Id,
                ParentId = e.ParentId,
                Seq = e.Seq,
                Name = e.Name,
                FullPath = e.FullPath
            });

            var categoryIds = new List<int>();
            foreach (var fullPath in categories.Where(e => list.Contains(e.Id)).Select(e => e.FullPath))
            {
                categoryIds.AddRange(fullPath.Split('/').Where(e => !String.IsNullOrWhiteSpace(e)).Select(e => Convert.ToInt32(e)).ToList());
            }

            categories = categories.Where(e => categoryIds.Distinct().Contains(e.Id));
            return await categories.ToListAsync();
        }

        /// <summary>
        /// Returns a JSON object that holds "permit" only for the workflow type with a non-empty
        /// list. The template type and any other type return an empty object.
        /// </summary>
        public async Task<object> GetTargetPermissionAsync(int uid, int type, ICollection<string> list)
        {
            var stat = new JObject();
            var query = EntityQuery<UserPermissionEntity>(false).Where(e => e.UserId == uid);

            switch (type)
            {
                case (int)ConcretePermission.Template:
                    break;
                case (int)ConcretePermission.Workflow:
                    {
                        if (list?.Count > 0)
                        {
                            // Only the first entry is parsed. If parsing fails, workflowId stays
                            // 0.
                            Int32.TryParse(list.First(), out var workflowId);
                            var permissions = EntityQuery<WorkFlowPermissionEntity>(false);
                            var query1 = query;
                            // Permit is true when any WorkFlowPermissionEntity for the workflow
                            // shares a PermissionId with one of the user's permission links.
                            var query2 = from e in permissions
                                         join u in query1 on e.PermissionId equals u.PermissionId
                                         where e.WorkFlowId == workflowId
                                         select 1;
                            stat["permit"] = await query2.AnyAsync();
                        }
                        break;
                    }
                default:
                    break;
            }

            return stat;
        }

        /// <summary>
        /// The "upcoming" count uses the same rule as in GetUserWorkFlowStaticsAsync, with no extra
        /// predicate. Warning and message counts are messages of each type addressed to the user
        /// with Status 0.
        /// </summary>
        public async Task<object> GetUserNotificationStaticsAsync(int id)
        {
            var stat = new Dictionary<string, int>();
            var taskQuery = EntityQuery<WorkFlowTaskEntity>(false);
            var suid = $",{id},";
            stat["upcoming"] = await taskQuery.Where(e => e.Type != (int)WorkflowActivityType.CarbonCopy && e.ExecUser.Contains(suid) && (e.State == (int)WorkflowTaskState.Pending ||
            (e.State == (int)WorkflowTaskState.ProcessingPaused && e.DealUser == id))).CountAsync();

            var msgQuery = EntityQuery<MessageEntity>(false);
            stat["warning"] = await msgQuery.Where(e => e.Type == (int)MessageType.Warning && e.Status == 0 && e.Receiver == id).CountAsync();
            stat["message"] = await msgQuery.Where(e => e.Type == (int)MessageType.Message && e.Status == 0 && e.Receiver == id).CountAsync();
            return stat;
        }

        /// <summary>
        /// Registers a user the way AddUser does, but takes department and role from the login
        /// provider. It links the user to every permission defined for that department and role,
        /// and when none exists it first creates one such permission.
        /// </summary>
        public async Task RegisterUser(UserEntity user, LoginProviderEntity login)
        {
            var userGenerator = CreateGenerator<UserEntity>();
            var orgGenerator = CreateGenerator<UserOrgEntity>();
            user.Id = await userGenerator.NextAsync();
            await AddAsync(user);
            // DeptId and RoleId are set after the user has been passed to AddAsync; the department
            // link and the permission lookup below both read these new values.
            user.DeptId = login.DeptId;
            user.RoleId = login.RoleId;

            var userOrg = new UserOrgEntity
            {
                Id = 0,
                DeptId = user.DeptId,
                UserId = user.Id,
                CreateUser = user.CreateUser
            };
            userOrg.Id = await orgGenerator.NextAsync();
            await AddAsync(userOrg);
            var permission = await GetEntityListAsync<PermissionEntity>(e => e.DeptId == user.DeptId && e.RoleId == user.RoleId);
            if (!permission.Any())
            {
                var generator = CreateGenerator<PermissionEntity>();
                var item = new PermissionEntity
                {
                    DeptId = login.DeptId,
                    RoleId = login.RoleId,
                    CreateUser = user.CreateUser,
                    CreateDate = user.CreateDate
                };
                item.Id = await generator.NextAsync();
                await AddAsync(item);
                // The newly created permission is added to the list, so the user is always linked
                // to at least one permission.
                permission.Add(item);
            }

            user.Permissions = permission.Select(e => e.Id).ToArray();
            if (user.Permissions?.Any() == true)
            {
                var permissionGenerator = CreateGenerator<UserPermissionEntity>(user.Permissions.Length);
                var permissions = user.Permissions.Select(e => new UserPermissionEntity
                {
                    Id = permissionGenerator.Next(),
                    PermissionId = e,
                    UserId = user.Id,
                    CreateUser = user.CreateUser
                });

                AddRange(permissions);
            }
        }

        /// <summary>
        /// Walks the department tree depth-first from id, adding id and every descendant to list. A
        /// department already in recursionPassedOrg is skipped, which stops cycles in the ParentId
        /// links and repeat visits.
        /// </summary>
        private static void RecursionInto(List<DepartmentEntity> allDepartments, int id, List<int> list, HashSet<int> recursionPassedOrg)
        {
            if (!recursionPassedOrg.Add(id))
            {
                return;
            }

            list.Add(id);
            // Children are found by scanning the whole list for each visited node, so the cost
            // grows with the number of departments times the number of nodes reached.
            foreach (var department in allDepartments.Where(e => e.ParentId == id))
            {
                RecursionInto(allDepartments, department.Id, list, recursionPassedOrg);
            }
        }
    }
}
