/*
 * Maps ClassificationNodeEntity onto the tb_sys_classification table for EF Core. Each stored
 * property gets a column name and DbType through the injected mapping, five lookup and state
 * properties are left out of the model, and Id is a key that the caller supplies.
 */
using System;
using System.Data;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Renvevio.DomainModels.Builders
{
	public class ClassificationNodeEntityConfig : IEntityTypeConfiguration<ClassificationNodeEntity>
	{
		protected readonly IDbTypeMapping _mapping;

		public ClassificationNodeEntityConfig(IDbTypeMapping mapping)
		{
			_mapping = mapping;
		}

		public virtual void Configure(EntityTypeBuilder<ClassificationNodeEntity> entityType)
		{
			entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
			entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
			// IsRequired(false) lets value_field_id and order_field_id hold NULL, so a node saved
			// with no value field or no ordering field is still valid, while seq and sort_order
			// must always carry a value.
			entityType.Property(e => e.ValueFieldId).HasColumn(_mapping, "value_field_id", DbType.Int32).IsRequired(false);
			entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32).IsRequired();
			entityType.Property(e => e.OrderFieldId).HasColumn(_mapping, "order_field_id", DbType.Int32).IsRequired(false);
			entityType.Property(e => e.SortOrder).HasColumn(_mapping, "sort_order", DbType.Int32).IsRequired();

			// These five properties are not columns, so values set on them are never written to or
			// read from the table.
			entityType.Ignore(e => e.TableId);
			entityType.Ignore(e => e.TableName);
			entityType.Ignore(e => e.ValueFieldName);
			entityType.Ignore(e => e.OrderFieldName);
			entityType.Ignore(e => e.RowState);

			entityType.HasKey(e => e.Id);
			// EF Core would otherwise treat this int key as database-generated by convention, so
			// the Id must be set in code before the row is added.
			entityType.Property(e => e.Id).ValueGeneratedNever();

			entityType.ToTable("tb_sys_classification");
		}
	}
}
