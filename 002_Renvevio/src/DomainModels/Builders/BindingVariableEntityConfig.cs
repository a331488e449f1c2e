/*
 * Maps the binding variable entity onto table tb_sys_binding_var, passing each column's name,
 * DbType and length to HasColumn with the injected IDbTypeMapping. The key is a caller-assigned
 * Id, and owner gets its own index for lookups by owner.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class BindingVariableEntityConfig : IEntityTypeConfiguration<BindingVariableEntity>
    {
        private readonly IDbTypeMapping _mapping;
        public BindingVariableEntityConfig(IDbTypeMapping mapping)
        {
            this._mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<BindingVariableEntity> builder)
        {
            builder.Property(e => e.Id)
                .HasColumn(_mapping, "id", System.Data.DbType.Int64);
            builder.Property(e => e.Owner)
                .HasColumn(_mapping, "owner", System.Data.DbType.Int64);
            builder.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", System.Data.DbType.Int32);
            builder.Property(e => e.Name)
                .HasColumn(_mapping, "name", System.Data.DbType.String, 64)
                .IsRequired(false);
            builder.Property(e => e.FromField)
                .HasColumn(_mapping, "from_field", System.Data.DbType.Int32)
                .IsRequired(false);
            // Unlike the other text columns, expression is not marked optional here, so it keeps
            // EF Core's default nullability for its CLR type.
            builder.Property(e => e.Expression)
                .HasColumn(_mapping, "expression", System.Data.DbType.String, -1)
                ;
            builder.Property(e => e.DestParam)
                .HasColumn(_mapping, "dest_param", System.Data.DbType.Int64)
                .IsRequired(false);
            builder.Property(e => e.DestName)
                .HasColumn(_mapping, "dest_name", System.Data.DbType.String, 64)
                .IsRequired(false);
            builder.Property(e => e.Value)
                .HasColumn(_mapping, "value", System.Data.DbType.String, -1)
                .IsRequired(false);
            builder.Property(e => e.ExpireDate)
                .HasColumn(_mapping, "expiredate", System.Data.DbType.DateTime)
                .IsRequired(false);
            builder.HasKey(e => e.Id);
            // ValueGeneratedNever means EF Core does not produce Id on insert, so callers must set
            // a unique value before SaveChanges.
            builder.Property(e => e.Id).ValueGeneratedNever();
            builder.HasIndex(e => e.Owner);
            builder.ToTable("tb_sys_binding_var");
            // ChangedNotifications requires the entity class to raise INotifyPropertyChanged,
            // because EF Core detects edits from those events instead of comparing snapshots.
            builder.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);
        }
    }
}
