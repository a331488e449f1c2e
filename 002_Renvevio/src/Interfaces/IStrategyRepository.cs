/*
 * Declares the strategy repository: categories and their hierarchy, the strategy entity, its
 * permission groups, and attached charts, links and data lists. Chart source and link target
 * entities share a compress and decompress pair, where decompression takes a part number. Parse
 * methods return a string for an entity under a user context. Check methods return that string
 * paired with a DataTable. Single-entity lookups take an expression predicate.
 */
using Renvevio.DomainModels;
using Renvevio.Request;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    public interface IStrategyRepository : IRepositoryBase
    {

        //分類
        Task<IList<CategoryEntity>> GetStrategyCategoryListAsync();
        Task AddStrategyCategoryAsync(CategoryEntity entity);
        /// <summary>
        /// This is the only synchronous member of the category group; the other category operations
        /// return tasks.
        /// </summary>
        void UpdateStrategyCategory(CategoryEntity entity);
        Task UpdateCategoryHierarchyAsync(CategoryEntity entity);
        Task UpdateCategoryStructureAsync(CategoryEntity entity);

        //戰略主檔
        Task AddStrategyEntityAsync(StrategyEntity entity);
        Task UpdateStrategyEntityAsync(StrategyEntity entity);
        Task<StrategyEntity> GetStrategyEntityAsync(Expression<Func<StrategyEntity, bool>> predicate);
        Task DeleteEntityAsync(StrategyEntity entity);
        Task UpdateStrategyHierarchy(StrategyEntity entity);
        Task UpdateStrategyName(StrategyEntity entity);       
        Task<string> ParseEntityAsync(StrategyEntity entity, UserContext profile);

        //檢查 Output 
        Task<Tuple<string,System.Data.DataTable>> CheckStrategyEntityAstCommandAsync(StrategyEntity entity, UserContext profile);
               
        //戰略權限
        Task<IList<StrategyPermissionGroup>> GetStrategyPermission(int id);
        Task UpdateStrategyPermission(int id, IList<StrategyPermissionGroup> list);
        

        //圖表
        Task<string> ParseStrategyChartSourceEntityAsync(StrategyChartSourceEntity entity, UserContext profile);
        /// <summary>
        /// Returns the same string and DataTable pair as the strategy-level check method.
        /// </summary>
        Task<Tuple<string,System.Data.DataTable>> CheckStrategyChartSourceEntityAstCommandAsync(StrategyChartSourceEntity entity, UserContext profile);        
        Task<StrategyChartEntity> GetStrategyChartEntityAsync(Expression<Func<StrategyChartEntity, bool>> predicate);
        Task<System.Data.DataSet> GetStrategyChartOutputAsync(StrategyChartEntity entity, UserContext profile);
       
        //帶出項目和其他資料
        Task CompressEntityAsync(StrategyChartSourceEntity entity);
        /// <summary>
        /// part picks what is decompressed; the link target overload takes the same int argument.
        /// </summary>
        Task DecompressEntityAsync(StrategyChartSourceEntity entity, int part);  
        Task ReverseUpdateEntityAsync(StrategyChartSourceEntity dataSource, IExpressionTreeReverseTranslator translator);
        void FormatEntityOutput(StrategyChartSourceEntity entity);
        
        //連結
        void FormatTargetInputParam(StrategyLinkTargetEntity target);    
        Task<StrategyLinkEntity> GetStrategyLinkEntityAsync(Expression<Func<StrategyLinkEntity, bool>> predicate);
        /// <summary>
        /// Returns a list of tuples, each pairing a DataTable with an int.
        /// </summary>
        Task<System.Collections.Generic.List<(System.Data.DataTable, int)>> GetStrategyLinkOutPutAsync(StrategyLinkEntity entity, StrategyPagingRequest request, UserContext profile);
        Task CompressEntityAsync(StrategyLinkTargetEntity entity);
        Task DecompressEntityAsync(StrategyLinkTargetEntity entity, int part);

        //資料列表        
        Task<string> ParseStrategyDataListEntityAsync(StrategyChartSourceEntity entity, UserContext profile);
        Task<Tuple<string,System.Data.DataTable>> CheckStrategyDataListEntityAstCommandAsync(StrategyChartSourceEntity entity, UserContext profile);
        /// <summary>
        /// Returns an object paired with an int. Unlike the other data list output methods, it also
        /// takes a paging request.
        /// </summary>
        Task<Tuple<object, int>> GetStrategyDataListSingleOutputAsync(StrategyChartSourceEntity entity, UserContext profile, StrategyPagingRequest request);
        Task<StrategyChartSourceEntity> GetStrategyDataListEntityAsync(Expression<Func<StrategyChartSourceEntity, bool>> predicate);
        Task<object> GetStrategyDataListFormAsync(StrategyChartSourceEntity entity, LinkFormRequest request);
        Task<object> GetStrategyDataListSingleColumnOutputAsync(StrategyChartSourceEntity entity, UserContext profile);
    }
}
