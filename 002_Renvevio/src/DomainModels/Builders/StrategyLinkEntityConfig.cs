/*
 * Maps StrategyLinkEntity onto tb_sys_strategy_link for EF Core. Through the injected mapping,
 * each stored property gets its column name, its DbType and, for text, a length. Targets is left
 * out of the model, and Id is a primary key that the caller assigns.
 */
using System;
using System.Data;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Renvevio.DomainModels.Builders
{
	public class StrategyLinkEntityConfig : IEntityTypeConfiguration<StrategyLinkEntity>
	{
		protected readonly IDbTypeMapping _mapping;

		public StrategyLinkEntityConfig(IDbTypeMapping mapping)
		{
			_mapping = mapping;
		}

		public virtual void Configure(EntityTypeBuilder<StrategyLinkEntity> entityType)
		{
			entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
			entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
			entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32).IsRequired();
			entityType.Property(e => e.Name).HasColumn(_mapping, "native_name", DbType.String, 64);
			// SourceId, SourceType and TargetId have no IsRequired call, so whether they accept
			// NULL comes from their property types by EF Core convention.
			entityType.Property(e => e.SourceId).HasColumn(_mapping, "source_id", DbType.Int32);
			entityType.Property(e => e.SourceType).HasColumn(_mapping, "source_type", DbType.Int32);
			entityType.Property(e => e.Source).HasColumn(_mapping, "source", DbType.String, 1024);
			entityType.Property(e => e.TargetId).HasColumn(_mapping, "target_id", DbType.Int32);
			// open_type is declared as a String column with a length of 1.
			entityType.Property(e => e.OpenType).HasColumn(_mapping, "open_type", DbType.String, 1);
			entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean);

			entityType.Ignore(e => e.Targets);

			entityType.HasKey(e => e.Id);
			// By convention EF Core would treat an int key as database-generated;
			// ValueGeneratedNever instead makes the Id set in code, including 0, the one that gets
			// inserted.
			entityType.Property(e => e.Id).ValueGeneratedNever();

			entityType.ToTable("tb_sys_strategy_link");
		}
	}
}
