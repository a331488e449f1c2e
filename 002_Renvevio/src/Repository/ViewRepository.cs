/*
 * Reads view definitions and combined-view definitions from the EF Core context supplied by the
 * base class, optionally together with their child rows. Each read first fetches the head entity
 * by the caller's predicate. It returns that entity bare when nothing matched or children were not
 * requested; otherwise it fills the entity's collections with further queries keyed on its Id. The
 * tracking flag chooses, for every query in a call, between change-tracked sets and AsNoTracking
 * sets. Two lazily built tables map CLR types and SQL type names to integer codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    partial class ViewRepository : RepositoryBase, IViewRepository
    {        
        private readonly IStringLocalizer _localizer;

        private readonly IPropertyMappingContainer _mappingContainer;

        private readonly IInnerService<IInformationSchema> _metaDatabase;

        private readonly ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;

        private readonly ISqlExpressionBuilder _sqlExpressionBuilder;

        private readonly IInnerService<ISqlGeneratorFactory> _sqlGeneratorFactory;

        private readonly Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// Logger and context provider are handed to RepositoryBase; the remaining services are
        /// stored as given, with no null checks.
        /// </summary>
        public ViewRepository(ILogger<ViewRepository> logger, IStringLocalizer localizer, IPropertyMappingContainer mappingContainer, IDbContextProvider provider, IInnerService<IInformationSchema> metaDatabase, ISqlExpressionBuilder sqlExpressionBuilder, IInnerService<ISqlGeneratorFactory> sqlGeneratorFactory, ISqlAbstractSyntaxTree sqlAbstractSyntaxTree) : base(logger, provider)
        {
            _metaDatabase = metaDatabase;
            _localizer = localizer;
            _mappingContainer = mappingContainer;
            _sqlAbstractSyntaxTree = sqlAbstractSyntaxTree;            
            _sqlExpressionBuilder = sqlExpressionBuilder;
            _sqlGeneratorFactory = sqlGeneratorFactory;
        }

        /// <summary>
        /// Built once per repository instance, on first access to Value. Maps a CLR type to an
        /// integer code, so a lookup for an unlisted type, such as Guid or a nullable type like
        /// int?, finds no key.
        /// </summary>
        private  readonly Lazy<Dictionary<Type, Func<int>>> _lazyHandle = new Lazy<Dictionary<Type, Func<int>>>(() => new Dictionary<Type, Func<int>>
        {
            [typeof(bool)] = () => 3,
            [typeof(short)] = () => 3,
            [typeof(int)] = () => 3,
            [typeof(long)] = () => 3,
            [typeof(ushort)] = () => 3,
            [typeof(uint)] = () => 3,
            [typeof(ulong)] = () => 3,
            [typeof(float)] = () => 3,
            [typeof(double)] = () => 3,
            [typeof(decimal)] = () => 3,
            [typeof(DateTime)] = () => 4,       
            [typeof(char)] = () => 1,
            [typeof(string)] = () => 1
        });


        /// <summary>
        /// Keys are SQL type names compared with the default case-sensitive string comparer, so
        /// "INT" or "VarChar" find no entry. "blob" is given the same code as "image".
        /// </summary>
        private readonly Lazy<Dictionary<string, Func<int>>> _lazyDbType = new Lazy<Dictionary<string, Func<int>>>(() => new Dictionary<string, Func<int>>
        {
            ["int"] = () => 11,
            ["varchar"] = () => 0,
            ["bit"] = () => 3,
            ["date"] = () => 6,
            ["time"] = () => 6,
            ["datetime"] = () => 6,
            ["decimal"] = () => 7,
            ["float"] = () => 8,
            ["image"] = () => 1,
            ["money"] = () => 7,
            ["text"] = () => 16,
            ["ntext"] = () => 16,
            ["nvarchar"] = () => 16,
            ["smalldatetime"] = () => 6,
            ["smallint"] = () => 10,
            ["bigint"] = () => 12,
            ["binary"] = () => 1,
            ["nchar"] = () => 23,
            ["numeric"] = () => 7,
            ["real"] = () => 15,
            ["smallmoney"] = () => 7,
            ["sql_variant"] = () => 13,
            ["timestamp"] = () => 1,
            ["tinyint"] = () => 2,
            ["uniqueidentifier"] = () => 9,
            ["varbinary"] = () => 1,
            ["xml"] = () => 25,
            ["blob"] = () => 1 // 沒有 Blob，但是用 image 對應
        });

        /// <summary>
        /// Returns null when no row matches. With related set to false only the ViewEntity row is
        /// read; otherwise three more queries follow. With tracking set to true the returned graph
        /// is attached to the context, so edits to it can be saved through that context.
        /// </summary>
        public async Task<ViewEntity> GetViewAsync(Expression<Func<ViewEntity, bool>> predicate, bool related = true, bool tracking = false)
        {
            // No ordering is applied, so if the predicate matches several rows, which one is
            // returned is up to the database.
            var entity = await (tracking ? CurrentContext.Set<ViewEntity>().AsQueryable() : CurrentContext.Set<ViewEntity>().AsNoTracking()).Where(predicate).FirstOrDefaultAsync();

            if (entity == null || !related) return entity;

            // 如果有要求 including related data

            entity.Columns = await (tracking ? CurrentContext.Set<ViewFieldEntity>().AsQueryable() : CurrentContext.Set<ViewFieldEntity>().AsNoTracking()).Where(e => e.Owner == entity.Id).OrderBy(e => e.Seq).ToListAsync();
            // The child queries are awaited one after another because a single DbContext does not
            // allow overlapping async operations.
            entity.Sources = await (tracking ? CurrentContext.Set<ViewSourceEntity>().AsQueryable() : CurrentContext.Set<ViewSourceEntity>().AsNoTracking()).Where(e => e.Owner == entity.Id).ToListAsync();
            entity.Relations = await (tracking ? CurrentContext.Set<ViewSourceRelationEntity>().AsQueryable() : CurrentContext.Set<ViewSourceRelationEntity>().AsNoTracking()).Where(e => e.Owner == entity.Id).ToListAsync();

            return entity;
        }

        /// <summary>
        /// When related is true, this also loads the columns ordered by Seq, the sources and fills,
        /// and the member views whose Owner is this Id and whose Type is 1. It then loads the
        /// fields, sources and relations of all those views.
        /// </summary>
        public async Task<ViewCombineEntity> GetCombineViewAsync(Expression<Func<ViewCombineEntity, bool>> predicate, bool related = true, bool tracking = false)
        {
            var entity = await (tracking ? CurrentContext.Set<ViewCombineEntity>().AsQueryable() : CurrentContext.Set<ViewCombineEntity>().AsNoTracking()).Where(predicate).FirstOrDefaultAsync();

            if (entity == null || !related) return entity;
            // 如果有要求 including related data
            entity.Columns = await (tracking ? CurrentContext.Set<ViewCombineFieldEntity>().AsQueryable() : CurrentContext.Set<ViewCombineFieldEntity>().AsNoTracking()).Where(e => e.Owner == entity.Id).OrderBy(e => e.Seq).ToListAsync();
            entity.Sources = await (tracking ? CurrentContext.Set<ViewCombineSourceEntity>().AsQueryable() : CurrentContext.Set<ViewCombineSourceEntity>().AsNoTracking()).Where(e => e.Owner == entity.Id).ToListAsync();
            entity.Fills = await (tracking ? CurrentContext.Set<ViewCombineFillEntity>().AsQueryable() : CurrentContext.Set<ViewCombineFillEntity>().AsNoTracking()).Where(e => e.Owner == entity.Id).ToListAsync();
            // 搜尋 view combine 裡所有的 Views
            entity.Views = await (tracking ? CurrentContext.Set<ViewEntity>().AsQueryable() : CurrentContext.Set<ViewEntity>().AsNoTracking()).Where(e => e.Owner == entity.Id && e.Type == 1).ToListAsync();

            // viewList is a deferred projection over the already loaded Views list, and EF Core
            // turns Contains on it into an IN list. The three queries below therefore fetch
            // children for every member view at once: for views with Ids 5 and 7 that is three
            // queries rather than six. With no member views, no rows come back and the loop does
            // nothing.
            var viewList = entity.Views.Select(e => e.Id);
            var viewField = await (tracking ? CurrentContext.Set<ViewFieldEntity>().AsQueryable() : CurrentContext.Set<ViewFieldEntity>().AsNoTracking()).Where(e => viewList.Contains(e.Owner)).ToListAsync();
            var viewSource = await (tracking ? CurrentContext.Set<ViewSourceEntity>().AsQueryable() : CurrentContext.Set<ViewSourceEntity>().AsNoTracking()).Where(e => viewList.Contains(e.Owner)).ToListAsync();
            var viewSourceRelation = await (tracking ? CurrentContext.Set<ViewSourceRelationEntity>().AsQueryable() : CurrentContext.Set<ViewSourceRelationEntity>().AsNoTracking()).Where(e => viewList.Contains(e.Owner)).ToListAsync();

            // 塞資料用
            foreach (var view in entity.Views)
            {
                // Rows are split per view in memory by Owner. Columns are ordered by Seq here
                // because the batched query applied no ordering, which gives the same column order
                // as GetViewAsync.
                view.Columns = viewField.Where(e => e.Owner == view.Id).OrderBy(e => e.Seq).ToList();
                view.Sources = viewSource.Where(e => e.Owner == view.Id).ToList();
                view.Relations = viewSourceRelation.Where(e => e.Owner == view.Id).ToList();
            }

            return entity;
        }
    }
}
