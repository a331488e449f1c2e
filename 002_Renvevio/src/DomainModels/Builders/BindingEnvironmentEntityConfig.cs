/*
 * Maps the binding environment entity onto table tb_sys_binding_env for EF Core, passing each
 * column name, DbType and length to HasColumn together with the injected IDbTypeMapping. EF Core
 * calls Configure while it builds the model, so the mapping must be supplied to the constructor
 * before then.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class BindingEnvironmentEntityConfig : IEntityTypeConfiguration<BindingEnvironmentEntity>
    {
        private readonly IDbTypeMapping _mapping;
        public BindingEnvironmentEntityConfig(IDbTypeMapping mapping)
        {
            this._mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<BindingEnvironmentEntity> builder)
        {
            builder.Property(e => e.Id)
                .HasColumn(_mapping, "id", System.Data.DbType.Int64);
            // IsRequired(false) makes parent_id nullable, and EF Core rejects this unless ParentId
            // is a nullable CLR type.
            builder.Property(e => e.ParentId)
                .HasColumn(_mapping, "parent_id", System.Data.DbType.Int64)
                .IsRequired(false);
            builder.Property(e => e.State)
                .HasColumn(_mapping, "is_active", System.Data.DbType.Boolean);
            builder.Property(e => e.Name)
                .HasColumn(_mapping, "name", System.Data.DbType.String, 64)
                .IsRequired(false);
            builder.HasKey(e => e.Id);
            builder.Property(e => e.Id).ValueGeneratedNever();
            builder.ToTable("tb_sys_binding_env");
            builder.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);
        }
    }
}
