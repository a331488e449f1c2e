using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 数据库服务
    /// </summary>
    public interface IDatabaseService
    {
        /// <summary>
        /// 修改流水号状态
        /// </summary>
        /// <param name="workScope">环境变量</param>
        /// <returns></returns>
        Func<Task> BuildSerialNumberUpdateTask(IWorkScope workScope, int state);

        /// <summary>
        /// 更新最后修改日期
        /// </summary>
        /// <param name="workScope">环境变量</param>
        /// <returns></returns>
        Func<Task> BuildUpdateTask(IWorkScope workScope);

        /// <summary>
        /// 通知最后修改日期
        /// </summary>
        /// <param name="workScope">环境变量</param>
        /// <returns></returns>
        Func<Task> BuildInformationTask(IWorkScope workScope);

        /// <summary>
        /// 更新报表最后同步日期
        /// </summary>
        /// <param name="workScope">环境变量</param>
        /// <returns></returns>
        Func<Task> BuildUpdateReportNormalTask(IWorkScope workScope);

        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="workScope">环境变量</param>
        /// <param name="dataSet">表单</param>
        /// <returns></returns>
        Func<Task> BuildStoreProcedureTask(IWorkScope workScope, DataSet dataSet);

        /// <summary>
        /// 删除文件锁定
        /// </summary>
        /// <param name="workScope">环境变量</param>
        /// <returns></returns>
        Func<Task> BuildLockTask(IWorkScope workScope);
    }


}
