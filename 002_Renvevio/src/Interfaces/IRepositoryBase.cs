/*
 * Declares the shared data-access surface that the repository interfaces in this document inherit.
 * It covers saving, id generators, conflict checks, generic entity reads with optional projection
 * and tracking, sheet-and-field loading, sequence reordering, category trees, permission checks
 * and system logging. It also passes through EF Core DbContext-style members such as Add, Attach,
 * Entry, Find, Remove and Update, which return EntityEntry objects. A second small interface in
 * the file resolves strings by name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Renvevio.Interfaces
{
    public interface IRepositoryBase
    {
        Task<int> SaveAsync();

        /// <summary>
        /// num defaults to 1, the same default as blockSize on
        /// ISequenceValueGeneratorFactory.Create&lt;T&gt;.
        /// </summary>
        IValueGenerator<int> CreateGenerator<T>(int num = 1) where T : class;

        Task<bool> CheckConflictAsync<TEntity>(Expression<Func<TEntity,bool>> predicate) where TEntity : class;

        /// <summary>
        /// selector is an optional projection from TEntity to the same type, and tracking defaults
        /// to false.
        /// </summary>
        Task<TEntity> GetEntityAsync<TEntity>(Expression<Func<TEntity, bool>> predicate,Expression<Func<TEntity, TEntity>> selector = null,
            bool tracking = false) where TEntity : class;

        /// <summary>
        /// Takes the same optional selector and tracking flag as GetEntityAsync, but returns a
        /// list.
        /// </summary>
        Task<IList<TEntity>> GetEntityListAsync<TEntity>(Expression<Func<TEntity, bool>> predicate,Expression<Func<TEntity,TEntity>> selector = null,
            bool tracking = false) where TEntity : class;

        Task AddEntityAsync<TEntity>(TEntity entity) where TEntity : class;

       

        Task DeleteEntityAsync<TEntity>(TEntity entity) where TEntity : class;

        /// <summary>
        /// Its parameter list and defaults match GetTemplateSheetAndFields exactly, apart from the
        /// Async suffix in the name.
        /// </summary>
        Task<IList<DataSheetEntity>> GetTemplateSheetAndFieldsAsync(
            Expression<Func<DataSheetEntity, bool>> template,
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = null,
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = null,
            bool ignoreFilters = false);

        Task<IList<DataSheetEntity>> GetSheetAndFieldsAsync(params string[] s);

        /// <summary>
        /// T can be any class, so the key and sequence properties arrive as PropertyInfo handles
        /// rather than typed accessors, and action is a callback over T.
        /// </summary>
        void UpdateEntitySeq<T>(T entity, List<T> list, PropertyInfo key, PropertyInfo seq, Action<T> action)
            where T : class;

        IList<CategoryEntity> BuildCategoryTree(IList<CategoryEntity> entities);

        EntityEntry Attach(object entity);
        EntityEntry<TEntity> Attach<TEntity>(TEntity entity) where TEntity : class;
        Task<IList<DataSheetEntity>> GetTemplateSheetAndFields(Expression<Func<DataSheetEntity, bool>> template, Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = null, Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = null, bool ignoreFilters = false);
        Task<bool> CheckDesignerPermissionAsync(int uid);
        Task<bool> CheckAdministratorPermissionAsync(int uid);
        /// <summary>
        /// This overload takes a read-only list of user ids and returns one bool for the whole
        /// list.
        /// </summary>
        Task<bool> CheckAdministratorPermissionAsync(IReadOnlyList<int> uid);
        Task<string> GetCredentialUser(CredentialEntity entity);
        /// <summary>
        /// profile is typed object and defaults to null, so any user-context value or none can be
        /// passed.
        /// </summary>
        Task AddSystemLog(IEnumerable<LogEntity> logEntities, object profile = null);
        Task AddSystemLog(LogEntity logEntitiy, object profile = null);
        EntityEntry<TEntity> Add<TEntity>(TEntity entity) where TEntity : class;
        /// <summary>
        /// Returns a ValueTask, which must be awaited only once.
        /// </summary>
        ValueTask<EntityEntry<TEntity>> AddAsync<TEntity>(TEntity entity, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where TEntity : class;
        void AddRange(IEnumerable<object> entities);
        Task AddRangeAsync(IEnumerable<object> entities, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
        /// <summary>
        /// The params overload lets entities be passed inline without building a collection first.
        /// </summary>
        Task AddRangeAsync(params object[] entities);
        EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;
        ValueTask<TEntity> FindAsync<TEntity>(params object[] keyValues) where TEntity : class;
        EntityEntry<TEntity> Remove<TEntity>(TEntity entity) where TEntity : class;
        void RemoveRange(IEnumerable<object> entities);
        void RemoveRange(params object[] entities);
        EntityEntry<TEntity> Update<TEntity>(TEntity entity) where TEntity : class;
        void UpdateRange(IEnumerable<object> entities);
    }

    /// <summary>
    /// A separate interface from IRepositoryBase that resolves a string by name.
    /// </summary>
    public interface IResourceProvider
    {
        string GetString(string name);
    }
}
