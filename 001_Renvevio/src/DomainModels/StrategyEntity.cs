namespace Renvevio.DomainModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 策略
    /// </summary>
    public class StrategyEntity : NotificationEntityBase
    {
        /// <summary>
        /// 主键
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 所属对象
        /// 0：owner，非0：看板/图表
        /// </summary>
        public Int32 Owner { set; get; }
        /// <summary>
        /// 序号
        /// </summary>
        public Int32 Seq { set; get; }
        /// <summary>
        /// 类型：0:流派，1：图表/看板
        /// </summary>
        public Int32 Type { set; get; }
        /// <summary>
        /// 名称
        /// </summary>
        public String Name { set; get; }
        /// <summary>
        /// 设置
        /// </summary>
        public String Setting { set; get; }
        /// <summary>
        /// 字体颜色
        /// </summary>
        public String Color { set; get; }
        /// <summary>
        /// 背景色
        /// </summary>
        public String Background { set; get; }
        /// <summary>
        /// 显示边框
        /// </summary>
        public Boolean Border { set; get; }
        /// <summary>
        /// 自动调整大小
        /// </summary>
        public Boolean AutoSize { set; get; }
        /// <summary>
        /// 备注
        /// </summary>
        public String Remark { set; get; }
        /// <summary>
        /// 布局
        /// </summary>
        public String Layout { set; get; }
        /// <summary>
        /// 资源
        /// </summary>
        public String Resources { set; get; }
        /// <summary>
        /// 创建用户
        /// </summary>
        public Int32 CreateUser { set; get; }
        /// <summary>
        /// 创建日期
        /// </summary>
        public DateTime? CreateDate { set; get; }
        /// <summary>
        /// 状态
        /// 是否可用
        /// </summary>
        public Boolean State { set; get; }
        /// <summary>
        /// 前台显示
        /// </summary>
        [NotMapped]
        public Boolean FrontDisplay { set; get; }
        /// <summary>
        /// 移动端显示
        /// </summary>
        public Boolean Mobile { set; get; }
        /// <summary>
        /// 关联关系绑定
        /// </summary>
        public string Bindings { set; get; }
        /// <summary>
        /// 显示位置 1.全局 2.个人
        /// </summary>
        public int DispPosition { set; get; }
        /// <summary>
        /// Filled in at runtime and never stored as columns. The charts shown on this dashboard.
        /// </summary>
        [NotMapped]
        public IList<StrategyChartEntity> Charts { set; get; }
        /// <summary>
        /// Not a column. The data specs loaded together with the strategy.
        /// </summary>
        [NotMapped]
        public IList<StrategyDataSpecEntity> DataSpecs { set; get; }
        /// <summary>
        /// 业务关联
        /// </summary>
        [NotMapped]
        public IList<StrategyLinkEntity> Links { set; get; }
        /// <summary>
        /// Not a column. The chart data sources loaded for the strategy.
        /// </summary>
        [NotMapped]
        public IList<StrategyChartSourceEntity> DataLists { set; get; }
    }
}
