/*
 * Maps StrategyChartEntity to tb_sys_strategy_chart for Entity Framework Core. Each row has an
 * owner_id, a seq number, a chart_name title, chart data in origin, settings in chart_option and a
 * string index_id. Origin and ChartOption are given -1 as their size, while the other strings get
 * fixed figures. DataSources is excluded from the model and has no column. Column types come from
 * the IDbTypeMapping handed to the constructor.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// 策略视图实体配置类
    /// </summary>
    public class StrategyChartEntityConfig : IEntityTypeConfiguration<StrategyChartEntity>
    {
        /// <summary>
        /// 建构
        /// </summary>
        /// <param name="mapping">数据类型映射</param>
        public StrategyChartEntityConfig(IDbTypeMapping mapping)
        {
            // Stored without a null check; Configure reads it for each column.
            _mapping = mapping;
        }

        /// <summary>
        /// 实体类型构建器
        /// </summary>
        /// <param name="entityType"></param>
        public virtual void Configure(EntityTypeBuilder<StrategyChartEntity> entityType)
        {
            // 编号
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired();

            // 所属策略编号
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0)
                .IsRequired();

            // 顺序号
            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32, 0, 0)
                .IsRequired();

            // 策略视图名称/标题
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "chart_name", DbType.String, 64, 0);

            // 视图数据
            entityType.Property(e => e.Origin)
                .HasColumn(_mapping, "origin", DbType.String, -1, 0);

            // 视图配置
            entityType.Property(e => e.ChartOption)
                .HasColumn(_mapping, "chart_option", DbType.String, -1, 0);

            // 视图索引ID
            entityType.Property(e => e.IndexId)
                .HasColumn(_mapping, "index_id", DbType.String, 20, 0);

            //忽略属性
            entityType.Ignore(e => e.DataSources);

            // 定义表
            entityType.HasKey(e => e.Id);
            // EF Core will not expect the database to generate Id, so every new chart row needs
            // its Id set before insert; rows left at 0 would clash on the key.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_strategy_chart");
        }

        /// <summary>
        /// Readonly after construction; protected so a subclass overriding the virtual Configure
        /// can map more columns the same way.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;
    }
}
