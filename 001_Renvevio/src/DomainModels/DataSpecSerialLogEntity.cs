using System;
using System.ComponentModel.DataAnnotations;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// UpdateTime and Version are both concurrency tokens. EF Core adds their original values to
    /// the update's WHERE clause, so a save throws a concurrency exception if another writer
    /// changed either one after the read.
    /// </summary>
    public class DataSpecSerialLogEntity
    {
        /// <summary>
        /// 流水账对象ID
        /// </summary>
        public string Id { get; set; }
        
        /// <summary>
        /// 流编编号 
        /// </summary>
        public int Owner { get; set; }

        /// <summary>
        /// 新流水号
        /// </summary>
        public int CurrentNo { get; set; }

        /// <summary>
        /// 分割代号
        /// </summary>
        public string? PeriodicCode { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? CreateDate { get; set; }

        /// <summary>
        /// 时间戳
        /// </summary>
        [ConcurrencyCheck]
        public DateTime UpdateTime { get; set; }

        /// <summary>
        /// 版本
        /// </summary>
        [ConcurrencyCheck]
        public int Version { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public bool State { get; set; }
    }
}
