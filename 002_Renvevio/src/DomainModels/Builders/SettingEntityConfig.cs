/*
 * Maps the setting entity onto tb_sys_setting, with column types resolved through the injected
 * IDbTypeMapping. Each row is keyed by an Id the caller assigns and may hold a text value, a
 * binary value, or both.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders {
    /// <summary>
    /// Defines the binded entity model information.
    /// </summary>
    public class SettingEntityConfig : IEntityTypeConfiguration<SettingEntity> {
        private readonly IDbTypeMapping _mapping;
        public SettingEntityConfig(IDbTypeMapping mapping) {
            _mapping = mapping;
        }

        /// <summary>
        /// Unlike the sibling configurations, this method is not virtual and the mapping field is
        /// private. A subclass therefore cannot override this mapping.
        /// </summary>
        public void Configure(EntityTypeBuilder<SettingEntity> builder) {
            //------ property -----
            builder.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32)
                .IsRequired()
                .ValueGeneratedNever();
            builder.Property(e => e.Value)
                .HasColumn(_mapping, "value", DbType.String, -1);
            builder.Property(e => e.BinaryValue)
                .HasColumn(_mapping, "bin_value", DbType.Binary, -1);

            // key
            builder.HasKey(e => e.Id);

            // table
            builder.ToTable("tb_sys_setting");
        }
    }
}
