/*
 * Describes one error log row with time, task, user, timing, activity, template, record, SQL text
 * and exception text, as auto-properties that are all mapped.
 */
using System;

namespace Renvevio.DomainModels
{
    public class ErrorLogEntity : NotificationEntityBase
    {
        #region 数据库字段

        /// <summary>
        /// The key is a string, so the caller must supply a value; nothing here generates one.
        /// </summary>
        public string Id { get; set; }

        //出错时间
        public DateTime LogTime { get; set; }

        //任务名称
        public string TaskName { get; set; }

        //出错用户
        public string UserName { get; set; }

        //用时
        public int Timing { get; set; }

        //活动流程
        public int ActivityId { get; set; }

        //表样ID
        public int TemplateId { get; set; }

        //主键
        public int RecordId { get; set; }

        //耗时
        public int CostTime { get; set; }

        //执行的sql语句
        public string SqlCommand { get; set; }

        //错误信息
        public string Exception { get; set; }


        #endregion
    }
}
