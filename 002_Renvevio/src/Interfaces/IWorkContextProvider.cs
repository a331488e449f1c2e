using System;
using System.Collections.Generic;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 临时工作任务容器接口
    /// </summary>
    public interface IWorkContextProvider
    {
        /// <summary>
        /// 获取或设置表单列表
        /// </summary>
        IList<DataSheetEntity> DataSheets { get; set; }

        /// <summary>
        /// 任务参数
        /// </summary>
        object Param { get; set; }

        /// <summary>
        /// 任务时机
        /// </summary>
        int Timing { get; set; }

        /// <summary>
        /// 工作流环节
        /// </summary>
        int ActivityId { get; set; }

        /// <summary>
        /// 工作流或定时任务的ID
        /// </summary>
        int TemplateId { get; set; }

        /// <summary>
        /// 任务记录的ID
        /// </summary>
        int RecordId { get; set; }

        /// <summary>
        /// 临时变更的数据ID
        /// </summary>
        int FakeId { get; set; }

        /// <summary>
        /// 错误记录
        /// </summary>
        ErrorLogEntity Error { get; set; }

        /// <summary>
        /// 任务执行中收集的通知人员
        /// </summary>
        List<int> NotifyUser { get; set; }

        /// <summary>
        ///  任务执行中收集的回写公式
        /// </summary>
        List<int> Formulas { get; set; }

        /// <summary>
        /// 通过自定义配置变更参数
        /// </summary>
        void Config(Action<IWorkContextProvider> action);
    }
}
