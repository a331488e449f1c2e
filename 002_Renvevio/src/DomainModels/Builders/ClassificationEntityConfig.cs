/*
 * Maps ClassificationEntity onto the tb_sys_classification_node table for EF Core. Each stored
 * property gets its column name and DbType through the injected IDbTypeMapping, and Id is a key
 * that the caller assigns.
 */
using System;
using System.Data;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Renvevio.DomainModels.Builders
{
	public class ClassificationEntityConfig : IEntityTypeConfiguration<ClassificationEntity>
	{
		/// <summary>
		/// Every HasColumn call receives this mapping; because it is protected, a subclass that
		/// overrides Configure can map extra columns the same way.
		/// </summary>
		protected readonly IDbTypeMapping _mapping;

		public ClassificationEntityConfig(IDbTypeMapping mapping)
		{
			_mapping = mapping;
		}

		public virtual void Configure(EntityTypeBuilder<ClassificationEntity> entityType)
		{
			entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
			entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
			entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean).IsRequired();
			entityType.Property(e => e.Name).HasColumn(_mapping, "native_name", DbType.String, 64);
			entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32).IsRequired();

			// Nodes is kept out of the model, so it is never read from or written to the table.
			entityType.Ignore(e => e.Nodes);

			entityType.HasKey(e => e.Id);
			entityType.Property(e => e.Id).ValueGeneratedNever();

			entityType.ToTable("tb_sys_classification_node");
		}
	}
}
