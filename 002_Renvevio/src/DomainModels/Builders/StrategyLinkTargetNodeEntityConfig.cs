/*
 * Maps StrategyLinkTargetNodeEntity onto tb_sys_strategy_link_target_node for EF Core, giving each
 * stored property its column name, DbType and length through the injected mapping. Nothing is
 * ignored here, so any other public property of a mappable type would still be picked up by EF
 * Core convention.
 */
using System;
using System.Data;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Renvevio.DomainModels.Builders
{
	public class StrategyLinkTargetNodeEntityConfig : IEntityTypeConfiguration<StrategyLinkTargetNodeEntity>
	{
		protected readonly IDbTypeMapping _mapping;

		public StrategyLinkTargetNodeEntityConfig(IDbTypeMapping mapping)
		{
			_mapping = mapping;
		}

		public virtual void Configure(EntityTypeBuilder<StrategyLinkTargetNodeEntity> entityType)
		{
			entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
			entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
			entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32);
			// from_field is text up to 4000 characters, while dest_field is an Int32, so the two
			// sides of a node are stored in different forms.
			entityType.Property(e => e.FromField).HasColumn(_mapping, "from_field", DbType.String, 4000);
			entityType.Property(e => e.DestField).HasColumn(_mapping, "dest_field", DbType.Int32);
			entityType.Property(e => e.DestType).HasColumn(_mapping, "dest_type", DbType.Int32);
			entityType.Property(e => e.DestName).HasColumn(_mapping, "dest_name", DbType.String, 64);
            entityType.Property(e => e.SortOrder).HasColumn(_mapping, "sort_order", DbType.Int32);
			// ast_expression is a binary column declared with a length of 8000.
			entityType.Property(e => e.AstExpression).HasColumn(_mapping, "ast_expression", DbType.Binary, 8000);

			entityType.HasKey(e => e.Id);
			// ValueGeneratedNever stops EF Core from treating this int key as database-generated,
			// so callers must set Id before adding the row.
			entityType.Property(e => e.Id).ValueGeneratedNever();

			entityType.ToTable("tb_sys_strategy_link_target_node");
		}
	}
}
