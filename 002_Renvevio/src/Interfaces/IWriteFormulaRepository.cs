using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;
using Renvevio.Resources;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 回写预警仓储接口
    /// </summary>
    public interface IWriteFormulaRepository : IRepositoryBase
    {
        /// <summary>
        /// 获取回写列表
        /// </summary>
        /// <param name="predicate">查询条件</param>
        /// <param name="request">分页搜索的请求参数</param>
        Task<PagingResult<WriteFormulaEntity>> GetWriteFormulaListAsync(Expression<Func<WriteFormulaEntity, bool>> predicate, FormulaPagingRequest request);

        /// <summary>
        /// 获取数据更新回写实体
        /// </summary>
        Task<WriteFormulaEntity> GetWriteFormulaEntityAsync(int id, bool tracking = false);

        /// <summary>
        /// 数据监听更新参数到数据库
        /// </summary>
        Task SynchronizeUpdateEntityAsync(WriteFormulaEntity entity);

        /// <summary>
        /// 新增回写
        /// </summary>
        Task AddWriteFormula(WriteFormulaEntity entity);

        /// <summary>
        /// 删除回写
        /// </summary>
        Task DeleteWriteFormula(WriteFormulaEntity entity);

        /// <summary>
        /// 更新回写
        /// </summary>
        Task UpdateWriteFormula(WriteFormulaEntity entity);

        /// <summary>
        /// 更新回写排序
        /// </summary>
        Task UpdateWriteFormulaSeq(WriteFormulaEntity entity);

        /// <summary>
        /// 更新回写属性
        /// </summary>
        /// <param name="id">回写实体Id</param>
        /// <param name="state">回写实体属性</param>
        Task PatchWriteFormulaAsync(int id, int state);

        /// <summary>
        /// 解析回写数据表达式
        /// </summary>
        Task<string> ParseUpdateFormulaEntityAsync(WriteFormulaEntity entity);

        /// <summary>
        /// 逆向回写数据更新定义
        /// </summary>
        Task ReverseUpdateFormulaEntityAsync(WriteFormulaEntity entity, IExpressionTreeReverseTranslator translator);

        /// <summary>
        /// 修饰回写实体
        /// </summary>
        void FormatEntityOutput(WriteFormulaEntity entity);

        /// <summary>
        /// 数据回写预负荷
        /// </summary>
        /// <param name="entity">回写数据实体</param>
        Task CompressUpdateFormulaEntityAsync(WriteFormulaEntity entity);

        /// <summary>
        /// 解压每一个数据回写定义
        /// </summary>
        Task DecompressUpdateFormulaEntityAsync(WriteFormulaEntity entity, int part);

        /// <summary>
        /// 预处理数据回写定义
        /// </summary>
        /// <param name="entity">回写监听实体</param>
        Task<string> CheckUpdateFormulaEntityAstCommandAsync(WriteFormulaEntity entity);

        /// <summary>
        /// 执行数据更新定义
        /// </summary>
        /// <param name="entity">回写监听实体</param>
        /// <param name="workScope">当前工作上下文</param>
        Task<string> ExecuteFormulaEntityAstAsync(WriteFormulaEntity entity, IWorkScope workScope);
    }
}
