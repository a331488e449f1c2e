/*
 * Maps the list-source entity onto table tb_sys_dataspec_list_source. Each property gets a column
 * name and DbType through the HasColumn extension and the injected IDbTypeMapping. Id becomes a
 * primary key whose values the application supplies.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Update.Internal;

namespace Renvevio.DomainModels.Builders
{
    public class DataSpecListSourceEntityConfig : IEntityTypeConfiguration<DataSpecListSourceEntity>
    {
        /// <summary>
        /// Passed to every HasColumn call. It is protected so a subclass that overrides Configure
        /// can reuse it.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public DataSpecListSourceEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<DataSpecListSourceEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.TableId)
                .HasColumn(_mapping, "table_id", DbType.Int32, 0, 0)
                .IsRequired();

            // This has no IsRequired call, unlike the int columns, so nullability follows the
            // property type and a string column stays nullable.
            entityType.Property(e => e.TableName)
                .HasColumn(_mapping, "table_name", DbType.String, 64, 0);
                
            entityType.Property(e => e.NativeName)
                .HasColumn(_mapping, "native_name", DbType.String, 64, 0);

            entityType.HasKey(e => e.Id);

            // Without this, EF Core would treat the int key as store-generated by convention, so
            // inserts must set Id themselves.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_dataspec_list_source");
        }

    }
}
