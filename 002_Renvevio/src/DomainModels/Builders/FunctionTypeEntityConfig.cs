/*
 * Maps the function type entity onto tb_sys_fun_type, with column types resolved through the
 * injected IDbTypeMapping. The Children property is left out of the table, and Id must be supplied
 * by the caller.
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
    public class FunctionTypeEntityConfig : IEntityTypeConfiguration<FunctionTypeEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public FunctionTypeEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<FunctionTypeEntity> entityType)
        {
            //------ property -----
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32)
                .IsRequired();
            // In the parameter table, base_type is an Int32. Here it is a single ANSI character
            // and is not marked required.
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "base_type", DbType.AnsiString, 1);
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "type_name", DbType.String, 64);

            //------ ignore -------
            entityType.Ignore(e => e.Children);

            //------ key ----------
            entityType.HasKey(e => e.Id);
            // This explicit setting overrides the convention that generates int keys on add, so
            // the caller must assign Id.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            // table
            entityType.ToTable("tb_sys_fun_type");
        }
    }
}
