/*
 * Maps StrategyLinkTargetEntity onto tb_sys_strategy_link_target for EF Core, declaring its
 * integer, text and binary columns through the injected IDbTypeMapping. The filter is held in two
 * text columns and one binary column, next to a binary query column. Nodes is excluded from the
 * model, and Id is a caller-assigned key.
 */
using System;
using System.Data;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Renvevio.DomainModels.Builders
{
	public class StrategyLinkTargetEntityConfig : IEntityTypeConfiguration<StrategyLinkTargetEntity>
	{
		protected readonly IDbTypeMapping _mapping;

		public StrategyLinkTargetEntityConfig(IDbTypeMapping mapping)
		{
			_mapping = mapping;
		}

		public virtual void Configure(EntityTypeBuilder<StrategyLinkTargetEntity> entityType)
		{
			entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
			entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
			// Unlike Id and Owner, Seq is not marked required, so its nullability follows the
			// property type.
			entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32);
			entityType.Property(e => e.Filter).HasColumn(_mapping, "filter", DbType.String, 4000);
			entityType.Property(e => e.RawFilter).HasColumn(_mapping, "raw_filter", DbType.String, 4000);
			// AstFilter and AstQuery are binary columns declared with a length of 8000, so the
			// byte arrays stored in them must fit that size.
			entityType.Property(e => e.AstFilter).HasColumn(_mapping, "ast_filter", DbType.Binary, 8000);
			entityType.Property(e => e.Drill).HasColumn(_mapping, "is_drill", DbType.Boolean);
			entityType.Property(e => e.DestId).HasColumn(_mapping, "dest_id", DbType.Int32);
			entityType.Property(e => e.AstQuery).HasColumn(_mapping, "ast_query", DbType.Binary, 8000);
			entityType.Property(e => e.TargetType).HasColumn(_mapping, "target_type", DbType.Int32);
			entityType.Property(e => e.InputParam).HasColumn(_mapping, "input_param", DbType.String, 4000);

			// Nodes is never read from or written to the table, and EF Core does not try to map it
			// as a navigation.
			entityType.Ignore(e => e.Nodes);

			entityType.HasKey(e => e.Id);
			entityType.Property(e => e.Id).ValueGeneratedNever();

			entityType.ToTable("tb_sys_strategy_link_target");
		}
	}
}
