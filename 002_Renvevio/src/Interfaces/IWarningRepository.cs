using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;
using Renvevio.Resources;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// Storage and evaluation contract for alert (预警) definitions, on top of the shared repository
    /// base. GetWarning does not track by default, so pass tracking as true when the returned
    /// entity is to be changed and saved. Parsing, checking and execution return their results
    /// instead of throwing. Decompression takes a part number, so one entity can be expanded one
    /// part at a time.
    /// </summary>
    public interface IWarningRepository:IRepositoryBase
    {
        /// <summary>
        /// 获取指定Id的预警
        /// </summary>
        Task<WarningEntity> GetWarning(int id, bool tracking = false);

        /// <summary>
        /// 添加预警
        /// </summary>
        Task AddWarning(WarningEntity entity);

        /// <summary>
        /// 移除预警
        /// </summary>
        Task DeleteWarning(WarningEntity entity);

        /// <summary>
        /// 更新预警
        /// </summary>
        Task UpdateWarning(WarningEntity entity);

        /// <summary>
        /// 更新预警排序
        /// </summary>
        Task UpdateWarningSeq(WarningEntity entity);
         
        /// <summary>
        /// 更新属性节点
        /// </summary>
        Task PatchWarning(WarningEntity entity);

        /// <summary>
        /// 获取预警列表
        /// </summary>
        /// <param name="request">分页请求参数</param>
        Task<PagingResult<WarningEntity>> GetWarningList(WarningPagingRequest request);

        /// <summary>
        /// 预警解析
        /// </summary>
        /// <param name="entity">当前预警对象</param>
        Task<string> ParseEntityAsync(WarningEntity entity);

        /// <summary>
        /// 预警执行
        /// </summary>
        /// <param name="entity">当前预警对象</param>
        /// <param name="profile">上下文</param>
        Task<int> InvokeWarningExpressionAsync(WarningEntity entity, UserContext profile);

        /// <summary>
        /// 解压数据
        /// </summary>
        /// <param name="entity">实体</param>
        /// <param name="part">类型</param>
        Task DecompressEntityAsync(WarningEntity entity, int part);

        /// <summary>
        /// 逆向预警实体
        /// </summary>
        Task ReverseWarningEntityAsync(WarningEntity entity, IExpressionTreeReverseTranslator translator);

        /// <summary>
        /// 预警压缩
        /// </summary>
        Task CompressEntityAsync(WarningEntity entity);  

        /// <summary>
        /// 检查预警定义
        /// </summary>
        Task<string> CheckWarningEntityAstCommandAsync(WarningEntity entity, UserContext profile);

        /// <summary>
        /// 修饰预警的输出
        /// </summary>
        void FormatEntityOutput(WarningEntity entity);

        /// <summary>
        /// 获取预警输出视图
        /// </summary>
        Task<System.Data.DataTable> GetWarningEntityAstOutputAsync(WarningEntity entity, WarningPagingRequest request, UserContext profile); 
         
    }
}
