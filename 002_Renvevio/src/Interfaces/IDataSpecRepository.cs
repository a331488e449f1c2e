using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// Provides an abstraction for access data signature entities like selects, creattable, combotrees, combos, crosstables and aggregatetables.
    /// </summary>
    public interface IDataSpecRepository : IRepositoryBase
    {

        /// <summary>
        /// 取得运算设定元实体详情
        /// </summary>
        Task<DataSpecCheckEntity> GetCheckEntityAsync(int id, bool related, bool designMode = true);

        /// <summary>
        /// 删除运算设定实体
        /// </summary>
        Task DeleteCheckEntityAsync(DataSpecCheckEntity entity);

        /// <summary>
        /// 更新运算设定元实体
        /// </summary>
        /// <param name="entity">实体</param>
        Task UpdateCheck(DataSpecCheckEntity entity);

        /// <summary>
        /// 解析实体
        /// </summary>
        /// <param name="entity">实体</param>
        /// <returns>错误信息</returns>
        Task<string> ParseEntityAsync(DataSpecComboEntity entity);

    }
}
