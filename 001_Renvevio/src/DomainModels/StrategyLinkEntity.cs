/*
 * Describes one business link of a strategy: where the link starts, given by SourceId and
 * SourceType, and the targets it opens.
 */
namespace Renvevio.DomainModels
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 策略业务关联
    /// </summary>
    public class StrategyLinkEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public int SourceId { get; set; }
        /// <summary>
        /// 来源类型：0：模板，1：详情列表，2：数据表，3：视图
        /// </summary>
        public int SourceType { get; set; }
        public string Source { get; set; }
        public int TargetId { get; set; }

        public string OpenType { get; set; }

        public bool State { get; set; }

        /// <summary>
        /// NotMapped, so it is not stored with this row and stays null unless assigned.
        /// </summary>
        [NotMapped]
        public IList<StrategyLinkTargetEntity> Targets { get; set; }
    }
}
