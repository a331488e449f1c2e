/*
 * Maps the category entity onto table tb_sys_category through HasColumn and the injected
 * IDbTypeMapping. Configure is virtual and the mapping field is protected, so a subclass can
 * override Configure and call the base version to extend this mapping. Id, parent_id,
 * category_type, is_active and seq are required, and Children is kept out of the table.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class CategoryEntityConfig : IEntityTypeConfiguration<CategoryEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public CategoryEntityConfig(IDbTypeMapping mapping)
        {
            this._mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<CategoryEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", System.Data.DbType.Int32)
                .IsRequired(true);
            entityType.Property(e => e.ParentId)
                .HasColumn(_mapping, "parent_id", System.Data.DbType.Int32)
                .IsRequired(true);
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "category_type", System.Data.DbType.Int32)
                .IsRequired(true);
            entityType.Property(e => e.State)
                .HasColumn(_mapping, "is_active", System.Data.DbType.Boolean)
                .IsRequired(true);
            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", System.Data.DbType.Int32)
                .IsRequired(true);
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "category_name", System.Data.DbType.String, 64);
            entityType.Property(e => e.FullPath)
                .HasColumn(_mapping, "full_path", System.Data.DbType.String, 2000);
            entityType.Property(e => e.CreateUser)
                .HasColumn(_mapping, "create_user", System.Data.DbType.Int32);
            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", System.Data.DbType.DateTime);
            // Ignore keeps Children out of the model, so EF Core neither loads nor saves it;
            // anything that fills Children must do so outside this mapping.
            entityType.Ignore(e => e.Children);
            entityType.HasKey(e => e.Id);
            // Neither EF Core nor the database generates Id, so a new category must carry its own
            // Id before it is saved.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_category");
            entityType.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);
        }
    }
}
