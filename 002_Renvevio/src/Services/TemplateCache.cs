/*
 * Keeps templates in memory keyed by owner id and reads them from the database on first request.
 * GetTemplateAsync loads the sheets owned by the id, then the fields belonging to those sheets,
 * and stores a Template built from both for later calls. AddTemplateAsync caches a Template built
 * from sheets already in hand, keyed by the first sheet's owner. Both queries project rows through
 * expression trees built once in the constructor, so only selected columns are copied into new
 * entity instances. Dispose empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class TemplateCache : ITemplateCache
    {
        private readonly IDbContextProvider _dbContextProvider;
        /// <summary>
        /// Maps a template id, which is the Owner value of its sheets, to the built template.
        /// Entries are overwritten by later loads or adds and removed only by Dispose.
        /// </summary>
        private readonly IDictionary<int, ITemplate> _cache;
        /// <summary>
        /// Projection for the sheet query that creates a new DataSheetEntity holding only Id,
        /// Owner, Type, TableName and Name.
        /// </summary>
        private readonly Expression<Func<DataSheetEntity, DataSheetEntity>> _sheetSelector;
        /// <summary>
        /// Projection for the field query that creates a new DataFieldEntity holding only Id,
        /// Owner, BaseType, Column, Name, FieldLength, Scale and NormalizedId.
        /// </summary>
        private readonly Expression<Func<DataFieldEntity, DataFieldEntity>> _fieldSelector;

        public TemplateCache(IDbContextProvider dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
            _cache = new Dictionary<int, ITemplate>();
            // Each selector is a MemberInit expression, so Entity Framework Core can translate it
            // into a column list rather than loading whole entities. Setters are bound through
            // their accessor methods and looked up with NonPublic included, so properties whose
            // setters are not public can still be filled.
            ParameterExpression source = Expression.Parameter(typeof(DataSheetEntity), "e");
            _sheetSelector = Expression.Lambda<Func<DataSheetEntity, DataSheetEntity>>(
                Expression.MemberInit(
                    Expression.New(typeof(DataSheetEntity)),
                        Expression.Bind(typeof(DataSheetEntity).GetMethod("set_Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null),
                            Expression.Property(source, typeof(DataSheetEntity).GetMethod("get_Id", new Type[] { }))),
                        Expression.Bind(typeof(DataSheetEntity).GetMethod("set_Owner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null),
                            Expression.Property(source, typeof(DataSheetEntity).GetMethod("get_Owner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[] { }, null))),
                        Expression.Bind(typeof(DataSheetEntity).GetMethod("set_Type", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null),
                            Expression.Property(source, typeof(DataSheetEntity).GetMethod("get_Type", new Type[] { }))),
                        Expression.Bind(typeof(DataSheetEntity).GetMethod("set_TableName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string) }, null),
                            Expression.Property(source, typeof(DataSheetEntity).GetMethod("get_TableName", new Type[] { }))),
                        Expression.Bind(typeof(DataSheetEntity).GetMethod("set_Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string) }, null),
                            Expression.Property(source, typeof(DataSheetEntity).GetMethod("get_Name", new Type[] { })))
                    ),
                    source);
            // The variable is pointed at a fresh DataFieldEntity parameter for the field lambda.
            // The sheet lambda keeps the parameter object it was built with.
            source = Expression.Parameter(typeof(DataFieldEntity), "e");
            _fieldSelector = Expression.Lambda<Func<DataFieldEntity, DataFieldEntity>>(
                Expression.MemberInit(
                    Expression.New(typeof(DataFieldEntity)),
                        Expression.Bind(typeof(DataFieldEntity).GetMethod("set_Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null),
                            Expression.Property(source, typeof(DataFieldEntity).GetMethod("get_Id", new Type[] { }))),
                        Expression.Bind(typeof(DataFieldEntity).GetMethod("set_Owner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null),
                            Expression.Property(source, typeof(DataFieldEntity).GetMethod("get_Owner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[] { }, null))),
                        Expression.Bind(typeof(DataFieldEntity).GetMethod("set_BaseType", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null),
                            Expression.Property(source, typeof(DataFieldEntity).GetMethod("get_BaseType", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[] { }, null))),
                        Expression.Bind(typeof(DataFieldEntity).GetMethod("set_Column", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string) }, null),
                            Expression.Property(source, typeof(DataFieldEntity).GetMethod("get_Column", new Type[] { }))),
                        Expression.Bind(typeof(DataFieldEntity).GetMethod("set_Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string) }, null),
                            Expression.Property(source, typeof(DataFieldEntity).GetMethod("get_Name", new Type[] { }))),
                        Expression.Bind(typeof(DataFieldEntity).GetMethod("set_FieldLength", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int?) }, null),
                            Expression.Property(source, typeof(DataFieldEntity).GetMethod("get_FieldLength", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[] { }, null))),
                        Expression.Bind(typeof(DataFieldEntity).GetMethod("set_Scale", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int?) }, null),
                            Expression.Property(source, typeof(DataFieldEntity).GetMethod("get_Scale", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[] { }, null))),
                        Expression.Bind(typeof(DataFieldEntity).GetMethod("set_NormalizedId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null),
                            Expression.Property(source, typeof(DataFieldEntity).GetMethod("get_NormalizedId", new Type[] { })))
                    ),
                    source);
        }

        /// <summary>
        /// On a hit this returns the cached template without touching the database. On a miss it
        /// runs two no-tracking queries through the provider's context and caches the result under
        /// id.
        /// </summary>
        public async Task<ITemplate> GetTemplateAsync(int id)
        {
            if (!_cache.TryGetValue(id, out var template))
            {
                var dbContext = _dbContextProvider.Context;
                // AsNoTracking keeps these projected copies out of the context's change tracker.
                // Ordering by Id gives the sheets a stable order.
                var sheets = await dbContext.Set<DataSheetEntity>().AsNoTracking()
                    .Where(e => e.Owner == id)
                    .OrderBy(e => e.Id)
                    .Select(_sheetSelector)
                    .ToListAsync();
                // The loaded sheet ids restrict the field query. For example, sheets 5 and 9 give
                // limit [5, 9], and Contains becomes an IN filter on the field's Owner. With no
                // sheets the list is empty and no field matches.
                var limit = sheets.Select(e => e.Id).ToList();
                // IgnoreQueryFilters drops any global filters configured for fields, so fields
                // they would hide are still read for these sheets. Sorting by Owner, then Seq,
                // puts each sheet's fields together in sequence order.
                var fields = await dbContext.Set<DataFieldEntity>().AsNoTracking().IgnoreQueryFilters()
                    .Where(e => limit.Contains(e.Owner))
                    .OrderBy(e => e.Owner)
                    .ThenBy(e => e.Seq)
                    .Select(_fieldSelector)
                    .ToListAsync();
                // The template is cached even when no sheets were found, so later calls for this
                // id get that same result from memory.
                template = new Template(id, sheets, fields);
                _cache[id] = template;
            }
            return template;
        }

        /// <summary>
        /// Runs synchronously and wraps the result in a completed task. An empty list caches
        /// nothing and yields null. Otherwise any entry already held for that owner is replaced.
        /// </summary>
        public Task<ITemplate> AddTemplateAsync(IList<DataSheetEntity> sheets)
        {
            ITemplate template = null;
            if (sheets.Any())
            {
                int id = sheets.First().Owner;
                template = new Template(id, sheets);
                _cache[id] = template;
            }
            return Task.FromResult(template);
        }

        /// <summary>
        /// Only the cached templates are released here. The DbContext comes from the provider and
        /// is not disposed by this class.
        /// </summary>
        public void Dispose()
        {
            _cache.Clear();
        }
    }
}
