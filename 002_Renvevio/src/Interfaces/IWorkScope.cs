using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 临时工作容器接口
    /// </summary>
    public interface IWorkScope
    {
        /// <summary>
        /// 获取请求记录器
        /// </summary>
        ILogger Logger { get; }

        /// <summary>
        /// 获取服务提供者
        /// </summary>
        IServiceProvider ServiceProvider { get; }

        /// <summary>
        /// 获取数据库连接
        /// </summary>
        ICurrentDbConnection DbConnection { get; }

        /// <summary>
        /// 获取数据库上下文
        /// </summary>
        DbContext DbContextService { get; }

        /// <summary>
        /// 获取工作任务容器
        /// </summary>
        IWorkContextProvider WorkContextProvider { get; }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        IUserContextAccessor UserContextAccessor { get; }

        /// <summary>
        /// 释放所有
        /// </summary>
        void Dispose();

        /// <summary>
        /// 任务完成后发送预警提醒
        /// </summary>
        void SendSignalrWarningNotify();

        /// <summary>
        /// 任务完成后发送工作流提醒
        /// </summary>
        void SendSignalrWorkFlowNotify();
    }
}
