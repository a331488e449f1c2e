/*
 * Maps StrategyEntity onto tb_sys_strategy for EF Core. Its display settings, layout, resources
 * and audit fields become columns through the injected IDbTypeMapping, and four collection
 * properties are kept out of the model. Configure declares the columns first, then the key, and
 * callers must supply Id themselves because the database never generates it.
 */
using System;
using System.Data;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Renvevio.DomainModels.Builders
{
	public class StrategyEntityConfig : IEntityTypeConfiguration<StrategyEntity>
	{
		protected readonly IDbTypeMapping _mapping;

		public StrategyEntityConfig(IDbTypeMapping mapping)
		{
			_mapping = mapping;
		}

		public virtual void Configure(EntityTypeBuilder<StrategyEntity> entityType)
		{
			entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
			entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
			entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32).IsRequired();
			entityType.Property(e => e.Type).HasColumn(_mapping, "app_type", DbType.Int32).IsRequired();
			entityType.Property(e => e.Name).HasColumn(_mapping, "native_name", DbType.String, 64);
			// Text lengths handed to HasColumn here are 4000 for setting, 200 for color, 36 for
			// background and 1000 for remark, so stored values must fit those sizes.
			entityType.Property(e => e.Setting).HasColumn(_mapping, "setting", DbType.String, 4000);
			entityType.Property(e => e.Color).HasColumn(_mapping, "color", DbType.String, 200);
			entityType.Property(e => e.Background).HasColumn(_mapping, "background", DbType.String, 36);
			entityType.Property(e => e.Border).HasColumn(_mapping, "border", DbType.Boolean).IsRequired();
			entityType.Property(e => e.AutoSize).HasColumn(_mapping, "auto_size", DbType.Boolean).IsRequired();
			entityType.Property(e => e.Remark).HasColumn(_mapping, "remark", DbType.String, 1000);
			// Layout and Resources pass -1 as the length instead of a positive limit, unlike the
			// other text columns in this configuration.
			entityType.Property(e => e.Layout).HasColumn(_mapping, "layout", DbType.String, -1);
			entityType.Property(e => e.Resources).HasColumn(_mapping, "resources", DbType.String, -1);
			// State and Mobile are mapped without IsRequired, so their nullability follows EF
			// Core's convention for the property's CLR type, whereas Border and AutoSize above are
			// forced non-null.
			entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean);
			entityType.Property(e => e.Mobile).HasColumn(_mapping, "is_mobile_active", DbType.Boolean);
			// Bindings is the only AnsiString (non-Unicode) column here; the text columns around
			// it use String.
			entityType.Property(e => e.Bindings).HasColumn(_mapping, "bindings", DbType.AnsiString, 200);
			entityType.Property(e => e.DispPosition).HasColumn(_mapping, "disp_position", DbType.Int32);
			entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", DbType.Int32).IsRequired();
			entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime);

			// Ignoring these four collections stops EF Core from treating them as navigations that
			// would need their own mapping, and it keeps them out of every load and save.
			entityType.Ignore(e => e.Charts);
			entityType.Ignore(e => e.DataSpecs);
			entityType.Ignore(e => e.Links);
			entityType.Ignore(e => e.DataLists);

			entityType.HasKey(e => e.Id);
			// Without ValueGeneratedNever, an entity added with Id 0 would be left for the
			// database to number; with it, 0 or any other Id set in code is inserted as given.
			entityType.Property(e => e.Id).ValueGeneratedNever();

			entityType.ToTable("tb_sys_strategy");
		}
	}
}
