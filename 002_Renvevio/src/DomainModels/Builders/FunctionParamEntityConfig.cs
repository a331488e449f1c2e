/*
 * Maps the function parameter entity onto the tb_sys_fun_param table. Each property gets a column
 * name and database type through the injected IDbTypeMapping, and Id is a key the application
 * assigns.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Defines the binded entity model information.
    /// </summary>
    public class FunctionParamEntityConfig : IEntityTypeConfiguration<FunctionParamEntity>
    {
        /// <summary>
        /// Subclasses can use this field. Every HasColumn call in Configure passes it, so all
        /// column types are resolved through the same mapping.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;
        public FunctionParamEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<FunctionParamEntity> entityType)
        {
            //------ property -----
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "base_type", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "param_name", DbType.String, 64);

            //------ key ----------
            entityType.HasKey(e => e.Id);
            // By EF Core convention, an int key is generated on add. This explicit setting
            // overrides that, so callers must assign Id before saving.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            // table
            entityType.ToTable("tb_sys_fun_param");
        }
    }
}
