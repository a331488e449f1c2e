using System;
using System.Data;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;
using Renvevio.Resources;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 数据视图库接口
    /// </summary>
    public interface IViewRepository : IRepositoryBase
    {
        /// <summary>
        /// 获取数据视图列表
        /// </summary>
        /// <param name="request">分页搜索的请求参数</param>
        Task<PagingResult<ViewEntity>> GetViewListAsync(ViewPagingRequest request);

        /// <summary>
        /// 获取视图联集列表
        /// </summary> 
        /// <param name="request">请求的参数</param>
        Task<PagingResult<ViewCombineEntity>> GetCombineViewListAsync(ViewPagingRequest request);

        /// <summary>
        /// 获取视图
        /// </summary>
        /// <param name="tracking">是否追踪状态</param>     
        Task<ViewEntity> GetViewAsync(Expression<Func<ViewEntity, bool>> predicate, bool related = true, bool tracking = false);

        /// <summary>
        /// 获取联集视图
        /// </summary>
        /// <param name="tracking">是否追踪状态</param> 
        Task<ViewCombineEntity> GetCombineViewAsync(Expression<Func<ViewCombineEntity, bool>> predicate, bool related = true, bool tracking = false);

        /// <summary>
        /// 新增视图
        /// </summary>
        /// <param name="entity">视图实体</param>
        Task AddViewAsync(ViewEntity entity);

        /// <summary>
        /// 新增联集视图
        /// </summary>
        /// <param name="entity">视图实体</param>
        Task AddCombineViewAsync(ViewCombineEntity entity);

        /// <summary>
        /// 更新视图
        /// </summary> 
        /// <param name="entity">视图实体</param>
        Task UpdateViewAsync(ViewEntity entity, object profile);

        /// <summary>
        /// 更新联集视图
        /// </summary>
        /// <param name="entity">视图实体</param>
        Task UpdateCombineViewAsync(ViewCombineEntity entity, object profile);

        /// <summary>
        /// 删除视图
        /// </summary>
        /// <param name="entity">视图实体</param>
        Task DeleteViewAsync(ViewEntity entity);

        /// <summary>
        /// 删除联集视图
        /// </summary>
        /// <param name="entity">视图实体</param>
        Task DeleteCombineViewAsync(ViewCombineEntity entity);

        /// <summary>
        /// 获取数据视图预览数据
        /// </summary> 
        Task<DataTable> GetDataPreviewAsync(int id, ViewPagingRequest request);

        /// <summary>
        /// 创建视图数据表
        /// </summary> 
        Task CreateViewTableAsync(ViewEntity entity, object profile);

        /// <summary>
        /// 创建联集视图数据表
        /// </summary>
        /// <param name="entity">联集实体</param>
        Task CreateViewTableAsync(ViewCombineEntity entity, object profile);

        /// <summary>
        /// 删除视图数据表
        /// </summary>
        Task DeleteViewTableAsync(string name);

        /// <summary>
        /// 更新视图字段引用
        /// </summary>
        /// <param name="oldEntity">原始视图</param>
        /// <param name="entity">新的视图</param>
        Task UpdateTableFieldReferenceAsync(ViewEntity oldEntity, ViewEntity entity);

        /// <summary>
        /// 更新联集视图字段引用
        /// </summary>
        /// <param name="oldEntity">原始视图实体</param>
        /// <param name="entity">新的视图实体</param>
        Task UpdateTableFieldReferenceAsync(ViewCombineEntity oldEntity, ViewCombineEntity entity);

        /// <summary>
        /// 检查视图是否存在字段引用
        /// </summary>
        /// <param name="field">字段Id</param>
        Task<string> CheckDataFieldReferenceAsync(int field);

        /// <summary>
        /// 解析视图
        /// </summary>
        /// <param name="entity">视图</param>
        Task<string> ParseEntityAsync(ViewEntity entity);

        /// <summary>
        /// 检查视图定义
        /// </summary>
        Task<string> CheckViewEntityAstCommandAsync(ViewEntity entity, UserContext profile);

        /// <summary>
        /// 压缩数据
        /// </summary> 
        Task CompressEntityAsync(ViewEntity entity);

        /// <summary>
        /// 解压数据信息
        /// </summary> 
        Task DecompressEntityAsync(ViewEntity entity, int part = (int)ExpressionPart.All);

        /// <summary>
        /// 逆向更新视图
        /// </summary>
        Task ReverseUpdateEntityAsync(ViewEntity entity, IExpressionTreeReverseTranslator translator); 

        /// <summary>
        /// 解析视图
        /// </summary> 
        Task<string> ParseEntityAsync(ViewCombineEntity entity);

        /// <summary>
        /// 预处理视图联集定义
        /// </summary>
        Task<string> CheckViewCombineEntityAstCommandAsync(ViewCombineEntity entity, UserContext profile);

        /// <summary>
        /// 压缩数据
        /// </summary> 
        Task CompressEntityAsync(ViewCombineEntity entity);

        /// <summary>
        /// 解压数据信息
        /// </summary> 
        Task DecompressEntityAsync(ViewCombineEntity entity, int part = (int)ExpressionPart.All);

        /// <summary>
        /// 逆向更新视图联集
        /// </summary>
        Task ReverseUpdateEntityAsync(ViewCombineEntity entity, IExpressionTreeReverseTranslator translator); 
         
        /// <summary>
        /// 根据Id获取数据视图的字段信息
        /// </summary>
        Task<DataSheetEntity> GetViewStructureAsync(int id); 
    }
}
