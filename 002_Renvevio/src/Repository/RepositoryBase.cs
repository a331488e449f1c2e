/*
 * Wraps an Entity Framework Core DbContext, taken from IDbContextProvider on every access, with
 * query, add, remove, attach, find and update helpers. It also loads data sheets together with
 * their fields using two queries and splits the ordered field list among the sheets. Other helpers
 * renumber sequence values inside a list, build category trees breadth-first, strip a few HTML
 * fragments, and stamp and truncate log entries. Every change is only staged in the context until
 * SaveAsync runs, and SaveAsync returns -1 instead of throwing when saving fails. The generator
 * factory, localizer and SQL syntax tree service are resolved on first use and then cached per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;


namespace Renvevio.Repository
{
    public class RepositoryBase : IRepositoryBase
    {
        /// <summary>
        /// Matches five exact, case-sensitive tokens used by RemoveHtmlLabel, so "&lt;P&gt;" or
        /// "&lt;br&gt;" pass through unchanged.
        /// </summary>
        private Regex _htmlRegex = new Regex("<p>|</p>|&lt;|&gt;|&nbsp;");
        /// <summary>
        /// Lazy so the factory is fetched from the context only when the first generator is
        /// created; after that the same factory instance is reused for this repository's lifetime,
        /// even if the provider later exposes another context.
        /// </summary>
        private Lazy<ISequenceValueGeneratorFactory> _generatorFactory;

        protected readonly ILogger _logger;

        private IStringLocalizer _stringLocalizer;
        private ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;

        public RepositoryBase(ILogger<RepositoryBase> logger, IDbContextProvider provider)
        {
            _logger = logger;
            DbContextProvider = provider;
            _generatorFactory = new Lazy<ISequenceValueGeneratorFactory>(() => CurrentContext.GetService<ISequenceValueGeneratorFactory>());
        }

        protected ILogger Logger => _logger;

        protected IDbContextProvider DbContextProvider { get; }

        /// <summary>
        /// Read through the provider on each access, so every helper acts on whichever context the
        /// provider holds at call time.
        /// </summary>
        protected DbContext CurrentContext => DbContextProvider.Context;

        /// <summary>
        /// Resolved on first read and cached; if the provider returns null, the next read asks
        /// again.
        /// </summary>
        protected IStringLocalizer Localizer => (_stringLocalizer ?? (_stringLocalizer = DbContextProvider.GetService<IStringLocalizer>()));

        protected ISqlAbstractSyntaxTree SqlAbstractSyntaxTree => (_sqlAbstractSyntaxTree ?? (_sqlAbstractSyntaxTree = DbContextProvider.GetService<ISqlAbstractSyntaxTree>()));

        /// <summary>
        /// 获得指定的实体DbSet查询接口
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <returns></returns>
        protected IQueryable<TEntity> EntityQuery<TEntity>(bool tracking = true) where TEntity : class
        {
            DbSet<TEntity> set = CurrentContext.Set<TEntity>();
            Check.NotNull(set, nameof(set));
            // Untracked results are not watched by the context, so edits to them are not saved
            // unless they are attached or updated later.
            if (!tracking)
            {
                return set.AsNoTracking();
            }
            return set.AsQueryable();
        }

        /// <summary>
        /// 提交所有更改
        /// </summary>
        public async Task<int> SaveAsync()
        {
            // Returns the number of affected rows. On any exception it lets the sequence generator
            // factory try to handle the error, logs it and returns -1, so callers must test for -1
            // rather than catch.
            try
            {
                return await CurrentContext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Resolves the factory from the context directly instead of through the cached
                // Lazy field.
                await CurrentContext.GetService<ISequenceValueGeneratorFactory>().TryResolveError(ex);
                _logger.LogError(ex, "Save work of changes failded!");
            }
            return -1;
        }
        public IValueGenerator<int> CreateGenerator<T>(int num = 1) where T : class
        {
            // Passes num and the logger to the cached factory; the first call triggers resolution
            // of the factory.
            return _generatorFactory.Value.Create<T>(num, _logger);
        }

        public IValueGenerator<int> CreateGenerator(GeneratorIdentity identity, int num)
        {
            return _generatorFactory.Value.Create(identity, num, _logger);
        }

        /// <summary>
        /// Runs untracked; a null predicate makes any row of the table count, so an empty table is
        /// the only way to get false.
        /// </summary>
        public async Task<bool> CheckConflictAsync<TEntity>(Expression<Func<TEntity, bool>> predicate) where TEntity : class
        {
            var query = this.EntityQuery<TEntity>(false);
            if (predicate != null)
            {
                query = query.Where(predicate);
            }
            return await query.AnyAsync();
        }

        public async Task<TEntity> GetEntityAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, TEntity>> selector = null, bool tracking = false) where TEntity : class
        {
            // The predicate is required, while the list variant below accepts null.
            var predicate1 = predicate ?? throw new ArgumentNullException(nameof(predicate));

            // No ordering is applied, so when several rows match, the row returned by
            // FirstOrDefault is left to the database; null is returned when none match.
            var query = this.EntityQuery<TEntity>(tracking).Where(predicate1);
            if (selector != null)
            {
                query = query.Select(selector);
            }
            return await query.FirstOrDefaultAsync();
        }

        public async Task<IList<TEntity>> GetEntityListAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, TEntity>> selector = null, bool tracking = false) where TEntity : class
        {
            // A null predicate returns every row of the set, optionally projected by the selector.
            var query = this.EntityQuery<TEntity>(tracking);
            if (predicate != null)
            {
                query = query.Where(predicate);
            }
            if (selector != null)
            {
                query = query.Select(selector);
            }
            return await query.ToListAsync();
        }

        public async Task AddEntityAsync<TEntity>(TEntity entity) where TEntity : class
        {
            var entity1 = entity ?? throw new ArgumentNullException(nameof(entity));
            // Only stages the entity as Added; it reaches the database at the next SaveAsync.
            await CurrentContext.AddAsync(entity1);
        }

        public async Task DeleteEntityAsync<TEntity>(TEntity entity) where TEntity : class
        {
            var entity1 = entity ?? throw new ArgumentNullException(nameof(entity));
            CurrentContext.Remove(entity1);
            // Remove is synchronous; the completed task is awaited only to satisfy the async
            // signature.
            await Task.CompletedTask;
        }

        public async Task<IList<DataSheetEntity>> GetTemplateSheetAndFieldsAsync(Expression<Func<DataSheetEntity, bool>> predicate, Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = null, Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = null, bool ignoreFilters = false)
        {
            // Where throws ArgumentNullException for a null predicate. Sheets are ordered by Id so
            // their order matches the Owner order of the fields loaded below.
            IQueryable<DataSheetEntity> sq = CurrentContext.Set<DataSheetEntity>().AsNoTracking().Where(predicate).OrderBy(s => s.Id).ThenBy(e => e.Seq);
            if (sheetSelector != null)
            {
                sq = sq.Select(sheetSelector);
            }
            var datasheet = await sq.ToListAsync();
            // With no sheets the field query is skipped entirely and the empty list is returned.
            if (!datasheet.Any())
            {
                return datasheet;
            }

            var dslimit = datasheet.Select(e => e.Id).ToList();
            var fq = CurrentContext.Set<DataFieldEntity>().AsNoTracking();
            // ignoreFilters affects only the field query; the sheet query above always keeps the
            // context's global query filters.
            if (ignoreFilters)
            {
                fq = fq.IgnoreQueryFilters();
            }

            // The ordering by Owner then Seq keeps each sheet's fields contiguous for the split
            // below; without a selector the whole fields come back.
            fq = fq.OrderBy(e => e.Owner).ThenBy(e => e.Seq)
                .Where(e => dslimit.Contains(e.Owner));
            // Without a selector full field entities are loaded; with one only the projected
            // columns are filled.
            fq = fieldSelector != null ? fq.Select(fieldSelector) : fq;

            var fields = await fq.ToListAsync();
            var hasField = fields.Any();
            foreach (var sheet in datasheet)
            {
                // Each sheet rescans the field list from the start. Example: owners [3,3,5]; for
                // sheet 5 SkipWhile passes the two owner-3 fields and TakeWhile keeps one. A sheet
                // with no fields skips the whole list and gets an empty list.
                sheet.Children = hasField ? fields.SkipWhile(e => e.Owner != sheet.Id).TakeWhile(e => e.Owner == sheet.Id).ToList() : Enumerable.Empty<DataFieldEntity>().ToList();
            }
            return datasheet;
        }

        /// <summary>
        /// Each string is handed to SplitAndParseNumber, keeping values above zero, and those
        /// numbers are treated as field ids. The sheets owning the matching fields are loaded with
        /// slim selectors, with each sheet's fields as Children. An empty list is returned for no
        /// input, no positive numbers or no matching field.
        /// </summary>
        public async Task<IList<DataSheetEntity>> GetSheetAndFieldsAsync(params string[] s)
        {
            if (s != null && s.Length > 0)
            {
                Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name };
                Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name };
                //获得    Limit条件
                var lla = new List<int>();
                foreach (var limit in s)
                {
                    var lls = limit.SplitAndParseNumber(e => e > 0);
                    if (lls.Any())
                    {
                        lla.AddRange(lls);
                    }
                }
                // Sorted and distinct, so First and Last are the minimum and maximum ids used as
                // range bounds.
                var llb = lla.OrderBy(e => e).Distinct().ToList();
                if (llb.Any())
                {
                    //获得TDataField限定最小id和最大id的Sheet集合
                    var fq = CurrentContext.Set<DataFieldEntity>().AsNoTracking();
                    fq = fq.OrderBy(e => e.Owner).ThenBy(e => e.Seq);
                    // Tests the count before Distinct, so input such as "7,7" takes the range
                    // branch, which selects the same rows.
                    if (lla.Count == 1)
                    {
                        fq = fq.Where(e => e.Id == llb.First());
                    }
                    else
                    {
                        // The range bounds narrow the scan, and Contains keeps only the listed ids
                        // inside it.
                        fq = fq.Where(e => e.Id >= llb.First() && e.Id <= llb.Last() && llb.Contains(e.Id));
                    }

                    // Fields are read ignoring global query filters, but the sheets below are not,
                    // so fields whose sheet is filtered out are dropped from the result.
                    var fields = await fq.Select(fieldSelector).IgnoreQueryFilters().ToListAsync();
                    if (fields.Any())
                    {
                        // The list is reused to hold the distinct owning sheet ids in ascending
                        // order.
                        llb.Clear();
                        llb.AddRange(fields.Select(e => e.Owner).Distinct().OrderBy(e => e));
                        //获得TDataSheet
                        var sq = CurrentContext.Set<DataSheetEntity>().AsNoTracking();
                        sq = sq.Where(e => e.Id >= llb.First() && e.Id <= llb.Last());
                        // With a single owner the range from First to Last already pins one id, so
                        // the Contains test is added only for two or more.
                        if (llb.Count > 1)
                        {
                            sq = sq.Where(e => llb.Contains(e.Id));
                        }
                        sq = sq.OrderBy(e => e.Id).ThenBy(e => e.Seq).Select(sheetSelector);

                        var datasheet = await sq.ToListAsync();
                        foreach (var sheet in datasheet)
                        {
                            // Fields were ordered by Owner then Seq, so each sheet's fields form
                            // one contiguous run.
                            sheet.Children = fields.SkipWhile(e => e.Owner != sheet.Id).TakeWhile(e => e.Owner == sheet.Id).ToList();
                        }
                        return datasheet;
                    }
                }
            }
            return Enumerable.Empty<DataSheetEntity>().ToList();
        }

        /// <summary>
        /// Moves an item to the position given by entity's seq value by rewriting seq values; the
        /// list object itself is not reordered. It assumes the list is ordered by seq and that seq
        /// is an int property, since the casts below would fail otherwise. action is called once
        /// for every item whose seq is written.
        /// </summary>
        public void UpdateEntitySeq<T>(T entity, List<T> list, PropertyInfo key, PropertyInfo seq, Action<T> action) where T : class
        {
            var v1 = Expression.Constant(key.GetValue(entity));
            var v2 = Expression.Constant(seq.GetValue(entity));

            // Define an expression for the left side of the equality comparison
            var e1 = Expression.Parameter(typeof(T), "e");
            var e2 = Expression.Property(e1, key);
            // Compiles a predicate comparing an item's key with entity's key, used to find the
            // item's current index and to skip it while shifting others.
            var precate = Expression.Lambda<Func<T, bool>>(Expression.Equal(e2, v1), e1).Compile();

            var index = list.FindIndex(e => precate(e));
            if (index != -1)
            {
                var _entity = list.ElementAt(index);
                // The target is clamped to 0..Count-1; the seq is read from entity, but the list
                // element with the same key is the object that gets written.
                var seqv = Math.Min(list.Count - 1, Math.Max(0, (int)v2.Value));
                var min = Math.Min(index, seqv);
                var max = Math.Max(index, seqv);
                // sign is +1 when moving toward the front, so the items passed over shift back by
                // one, and -1 when moving toward the end. Example: four items with seq 0..3, item
                // at 3 moved to 1 gives items 1 and 2 seq 2 and 3, and the moved item seq 1.
                var sign = Math.Sign(index - seqv);
                for (int i = min; i <= max; i++)
                {
                    var _e = list[i];
                    if (!precate(_e))
                    {
                        seq.SetValue(_e, i + sign);
                        action(_e);
                    }
                }
                seq.SetValue(_entity, seqv);
                action(_entity);
                // Items before the moved range are rewritten to their index until one already
                // holds a seq at or below its index; this closes gaps and stops early when the
                // order is consistent.
                for (int i = min - 1; i >= 0; i--)
                {
                    var _e = list[i];
                    if ((int)seq.GetValue(_e) <= i)
                    {
                        break;
                    }
                    seq.SetValue(_e, i);
                    action(_e);
                }
                // The same repair runs after the range, stopping at the first item whose seq is
                // already at or above its index.
                for (int i = max + 1; i < list.Count; i++)
                {
                    var _e = list[i];
                    if ((int)seq.GetValue(_e) >= i)
                    {
                        break;
                    }
                    seq.SetValue(_e, i);
                    action(_e);
                }
            }
        }

        /// <summary>
        /// Roots are the entries with ParentId -1, ordered by Seq, and children are attached
        /// breadth-first. The numbers set lets each id be placed once, so duplicate ids keep only
        /// their first occurrence and cycles cannot loop forever. Entries whose parent chain never
        /// reaches a root are left out of the result.
        /// </summary>
        public IList<CategoryEntity> BuildCategoryTree(IList<CategoryEntity> entities)
        {
            var numbers = new HashSet<int>(entities.Count);
            var results = new List<CategoryEntity>(entities.Count);
            var queue = new Queue<CategoryEntity>(entities.Count);
            // numbers.Add runs inside the filter before OrderBy, so it both tests and records the
            // id.
            foreach (var item in entities.Where(e => e.ParentId == -1 && numbers.Add(e.Id)).OrderBy(e => e.Seq))
            {
                queue.Enqueue(item);
                results.Add(item);
            }
            while (queue.Any())
            {
                var current = queue.Dequeue();
                // Replaces any existing Children list and scans the whole input for each node, so
                // the cost grows with the square of the entry count.
                current.Children = new List<CategoryEntity>(entities.Where(e => e.ParentId == current.Id && numbers.Add(e.Id)).OrderBy(e => e.Seq));
                // Aggregate is used as a loop to enqueue each child, threading the queue through
                // as its seed.
                current.Children.Aggregate(queue, (q, e) => { q.Enqueue(e); return q; });
            }
            return results;
        }

        /*
          DataSheet
         */
        public async Task<IList<DataSheetEntity>> GetTemplateSheetAndFields(Expression<Func<DataSheetEntity, bool>> predicate, Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = null, Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = null, bool ignoreFilters = false)
        {
            IQueryable<DataSheetEntity> sq = CurrentContext.Set<DataSheetEntity>().AsNoTracking().Where(predicate).OrderBy(s => s.Id).ThenBy(e => e.Seq);
            if (sheetSelector != null)
            {
                sq = sq.Select(sheetSelector);
            }
            var datasheet = await sq.ToListAsync();
            // Unlike GetTemplateSheetAndFieldsAsync, a null field selector here returns the sheets
            // without loading fields, leaving Children as the projection left it.
            if (fieldSelector == null || !datasheet.Any())
            {
                return datasheet;
            }
            var dslimit = datasheet.Select(e => e.Id).ToList();
            var fq = CurrentContext.Set<DataFieldEntity>().AsNoTracking();
            if (ignoreFilters)
            {
                fq = fq.IgnoreQueryFilters();
            }
            // Ordering by Owner then Seq keeps each sheet's fields contiguous for the
            // SkipWhile/TakeWhile split below.
            fq = fq.OrderBy(e => e.Owner).ThenBy(e => e.Seq)
                .Where(e => dslimit.Contains(e.Owner))
                .Select(fieldSelector);

            var fields = await fq.ToListAsync();
            var hasField = fields.Any();
            foreach (var sheet in datasheet)
            {
                sheet.Children = hasField
                    ? fields.SkipWhile(e => e.Owner != sheet.Id).TakeWhile(e => e.Owner == sheet.Id).ToList()
                    : Enumerable.Empty<DataFieldEntity>().ToList();
            }
            return datasheet;
        }

        /// <summary>
        /// 检测用户设计是否权限。
        /// </summary>
        /// <param name="uid">用户的uid</param>
        /// <returns>返回检测设计是否成功</returns>
        public Task<bool> CheckDesignerPermissionAsync(int uid)
        {
            return CurrentContext.CheckDesignerPermissionAsync(uid);
        }

        /// <summary>
        /// 检测用户管理是否权限。
        /// </summary>
        /// <param name="uid">用户的uid</param>
        /// <returns>返回检测管理是否成功</returns>
        public Task<bool> CheckAdministratorPermissionAsync(int uid)
        {
            return CurrentContext.CheckAdministratorPermissionAsync(uid);
        }

        /// <summary>
        /// 检测当前用户管理是否权限。
        /// </summary>
        /// <param name="uid">当前用户的uid</param>
        /// <returns>返回检测管理是否成功</returns>
        public Task<bool> CheckAdministratorPermissionAsync(IReadOnlyList<int> uid)
        {
            return CurrentContext.CheckAdministratorPermissionAsync(uid);
        }

        public async Task<string> GetCredentialUser(CredentialEntity entity)
        {
            // Returns the user's name, or null when no user has the credential's UserId.
            return await CurrentContext.Set<UserEntity>().AsNoTracking().Where(e => e.Id == entity.UserId).Select(e => e.Name).FirstOrDefaultAsync();
        }

        /// <summary>
        /// For each source whose TableId matches a sheet, copies the sheet's TableName and Name
        /// onto the source and onto every relation that references that table. Sources with no
        /// matching sheet keep their values, and a null relations argument skips the relation
        /// update.
        /// </summary>
        protected void SyncUpdateTableName(IList<DataSheetEntity> datasheets, IEnumerable<TableSourceEntity> sources,
            IEnumerable<TableRelationEntity> relations)
        {
            foreach (var source in sources)
            {
                var m = datasheets.FirstOrDefault(e => e.Id == source.TableId);
                if (m != null)
                {
                    source.TableName = m.TableName;
                    source.NativeName = m.Name;
                    if (relations != null)
                    {
                        // All with a lambda that always returns true is used as a loop for its
                        // side effects; returning false would stop at that relation.
                        relations.Where(e => e.LeftTableId == source.TableId || e.RightTableId == source.TableId).All(e =>
                        {
                            // When a relation joins a table to itself, both sides are
                            // updated.
                            if (e.LeftTableId == source.TableId)
                            {
                                e.LeftTableName = source.TableName;
                                e.LeftNativeName = source.NativeName;
                            }
                            if (e.RightTableId == source.TableId)
                            {
                                e.RightTableName = source.TableName;
                                e.RightNativeName = source.NativeName;
                            }
                            return true;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Replaces &amp;nbsp;, &amp;gt; and &amp;lt; with their characters and removes &lt;p&gt;
        /// and &lt;/p&gt;; null or whitespace input is returned unchanged.
        /// </summary>
        protected string RemoveHtmlLabel(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return s;
            }
            var matchCollection = _htmlRegex.Matches(s);
            if (matchCollection.Count > 0)
            {
                var sb = new StringBuilder(s);
                // Matches are applied from last to first so the stored indexes stay valid while
                // earlier text changes length. Example: "<p>a&nbsp;b</p>" loses </p> at 10, turns
                // &nbsp; at 4 into a space, then loses <p> at 0, giving "a b".
                for (var i = matchCollection.Count - 1; i >= 0; i--)
                {
                    // The pattern has no groups, so each match has a single capture equal to the
                    // match.
                    var capture = matchCollection[i].Captures.FirstOrDefault();
                    if (capture != null && capture.Value != null && capture.Length >= 1)
                    {
                        switch (capture.Value)
                        {
                            case "&nbsp;":
                                // &nbsp; becomes a space, &gt; and &lt; become their characters,
                                // and <p> and </p> are removed.
                                sb.Replace(capture.Value, " ", capture.Index, capture.Length);
                                break;
                            case "&gt;":
                                sb.Replace(capture.Value, ">", capture.Index, capture.Length);
                                break;
                            case "&lt;":
                                sb.Replace(capture.Value, "<", capture.Index, capture.Length);
                                break;
                            default:
                                sb.Remove(capture.Index, capture.Length);
                                break;
                        }
                    }
                }
                return sb.ToString();
            }
            return s;
        }

        public Task AddSystemLog(IEnumerable<LogEntity> logEntities, object profile = null)
        {
            // One UTC timestamp is shared by every entry in the batch.
            var now = DateTime.UtcNow;
            // Only a UserContext profile fills the user fields; any other object, or null, leaves
            // them as the caller set them.
            var u = profile as UserContext;

            // Null entries are skipped. Entries are only staged in the context, so they are
            // written at the next SaveAsync.
            foreach (var e in logEntities.Where(e => e != null))
            {
                e.LogDateTime = now;
                if (u != null)
                {
                    e.UserId = u.Id;
                    e.UserName = u.Name;
                    e.Address = u.Ip;
                }

                // Over-long text is cut to its leading characters, for example a 70-character
                // address keeps its first 64.
                if (e.Address?.Length > 64)
                {
                    e.Address = e.Address.Substring(0, 64);
                }
                if (e.Operation?.Length > 1024)
                {
                    e.Operation = e.Operation.Substring(0, 1024);
                }
                if (e.Description?.Length > 4000)
                {
                    e.Description = e.Description.Substring(0, 4000);
                }
                if (e.ObjectName?.Length > 64)
                {
                    e.ObjectName = e.ObjectName.Substring(0, 64);
                }
                CurrentContext.Set<LogEntity>().Add(e);
            }
            // All work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }
        public Task AddSystemLog(LogEntity logEntitiy, object profile = null)
        {
            // Only this single-entry overload falls back to the current user context from
            // IUserContextAccessor when no profile is given; the batch overload does not.
            return AddSystemLog(new[] { logEntitiy }, profile ?? DbContextProvider.GetService<IUserContextAccessor>().UserContext);
        }

        /// <summary>
        /// These methods and the ones to the end forward straight to the current context, so its
        /// change-tracking rules apply and nothing is written until SaveAsync.
        /// </summary>
        public EntityEntry Add(object entity)
        {
            return CurrentContext.Add(entity);
        }
        public EntityEntry<TEntity> Add<TEntity>(TEntity entity)
             where TEntity : class
        {
            return CurrentContext.Add(entity);
        }
        public ValueTask<EntityEntry> AddAsync(object entity, CancellationToken cancellationToken = default)
        {
            return CurrentContext.AddAsync(entity, cancellationToken);
        }
        public ValueTask<EntityEntry<TEntity>> AddAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default)
             where TEntity : class
        {
            return CurrentContext.AddAsync(entity, cancellationToken);
        }
        public void AddRange(IEnumerable<object> entities)
        {
            CurrentContext.AddRange(entities);
        }

        public void AddRange(params object[] entities)
        {
            CurrentContext.AddRange(entities);
        }

        public Task AddRangeAsync(IEnumerable<object> entities,
                CancellationToken cancellationToken = default)
        {
            return CurrentContext.AddRangeAsync(entities, cancellationToken);
        }

        public Task AddRangeAsync(params object[] entities)
        {
            return CurrentContext.AddRangeAsync(entities);
        }

        public EntityEntry Attach(object entity)
        {
            // Attach starts tracking the entity as Unchanged, so only properties edited afterwards
            // are saved.
            return CurrentContext.Attach(entity);
        }
        public EntityEntry<TEntity> Attach<TEntity>(TEntity entity)
             where TEntity : class
        {
            return CurrentContext.Attach(entity);
        }

        public void AttachRange(IEnumerable<object> entities)
        {
            CurrentContext.AttachRange(entities);
        }

        public void AttachRange(params object[] entities)
        {
            CurrentContext.AttachRange(entities);
        }

        public EntityEntry Entry(object entity)
        {
            return CurrentContext.Entry(entity);
        }
        public EntityEntry<TEntity> Entry<TEntity>(TEntity entity)
             where TEntity : class
        {
            return CurrentContext.Entry(entity);
        }

        public object Find(Type entityType, params object[] keyValues)
        {
            // Find returns an entity the context already tracks without querying, and queries the
            // database only otherwise.
            return CurrentContext.Find(entityType, keyValues);
        }
        public TEntity Find<TEntity>(params object[] keyValues)
             where TEntity : class
        {
            return CurrentContext.Find<TEntity>(keyValues);
        }
        public ValueTask<object> FindAsync(Type entityType, params object[] keyValues)
        {
            return CurrentContext.FindAsync(entityType, keyValues);
        }
        public ValueTask<object> FindAsync(Type entityType, object[] keyValues, CancellationToken cancellationToken)
        {
            return CurrentContext.FindAsync(entityType, keyValues, cancellationToken);
        }
        public ValueTask<TEntity> FindAsync<TEntity>(params object[] keyValues)
             where TEntity : class
        {
            return CurrentContext.FindAsync<TEntity>(keyValues);
        }
        public ValueTask<TEntity> FindAsync<TEntity>(object[] keyValues, CancellationToken cancellationToken)
             where TEntity : class
        {
            return CurrentContext.FindAsync<TEntity>(keyValues, cancellationToken);
        }


        public EntityEntry Remove(object entity)
        {
            return CurrentContext.Remove(entity);
        }
        public EntityEntry<TEntity> Remove<TEntity>(TEntity entity)
             where TEntity : class
        {
            return CurrentContext.Remove(entity);
        }

        public void RemoveRange(IEnumerable<object> entities)
        {
            CurrentContext.RemoveRange(entities);
        }
        public void RemoveRange(params object[] entities)
        {
            CurrentContext.RemoveRange(entities);
        }

        public EntityEntry Update(object entity)
        {
            // Update marks the entity as Modified, so every column is written at the next save,
            // not just the changed ones.
            return CurrentContext.Update(entity);
        }
        public EntityEntry<TEntity> Update<TEntity>(TEntity entity)
             where TEntity : class
        {
            return CurrentContext.Update(entity);
        }

        public void UpdateRange(IEnumerable<object> entities)
        {
            CurrentContext.UpdateRange(entities);
        }
        public void UpdateRange(params object[] entities)
        {
            CurrentContext.UpdateRange(entities);
        }
    }
}
