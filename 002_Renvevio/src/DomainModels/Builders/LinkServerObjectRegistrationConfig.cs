/*
 * Maps LinkServerObjectRegistration onto tb_sys_link_server_registration. Configure, which
 * subclasses may override, sends each property through HasColumn with the protected
 * IDbTypeMapping, giving the stored column name, the DbType and a length for text. Id, Owner,
 * SheetId, State, Collect and Mode are required columns. The text columns have lengths of 64 or
 * 4000, and Columns is kept out of the model.
 */
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class LinkServerObjectRegistrationConfig : IEntityTypeConfiguration<LinkServerObjectRegistration>
    {
        protected readonly IDbTypeMapping _mapping;

        public LinkServerObjectRegistrationConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<LinkServerObjectRegistration> entityType)
        {
            entityType.Property(e => e.Id)
           .HasColumn(_mapping, "id", DbType.Int32)
           .IsRequired();

            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32)
                .IsRequired();
           

            entityType.Property(e => e.SheetId)
               .HasColumn(_mapping, "sheet_id", DbType.Int32)
               .IsRequired();

            // Several property names differ from their columns: Name is table_name, View is
            // view_name, Table is data_table and Select is query_command.
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "table_name", DbType.String, 64);

            entityType.Property(e => e.NativeName)
               .HasColumn(_mapping, "table_native_name", DbType.String, 64);

            entityType.Property(e => e.View)
              .HasColumn(_mapping, "view_name", DbType.String, 64);

            entityType.Property(e => e.Table)
             .HasColumn(_mapping, "data_table", DbType.String, 64);

            entityType.Property(e => e.State)
             .HasColumn(_mapping, "is_active", DbType.Boolean).IsRequired();

            entityType.Property(e => e.Schema)
             .HasColumn(_mapping, "table_schema", DbType.String, 64);

            entityType.Property(e => e.Collect)
           .HasColumn(_mapping, "is_collect", DbType.Boolean)
             .IsRequired();

            entityType.Property(e => e.Mode)
           .HasColumn(_mapping, "mode", DbType.Int32)
             .IsRequired();

            entityType.Property(e => e.Schedule)
           .HasColumn(_mapping, "schedule", DbType.String, 64);

            // Filter, RawFilter and Select each allow up to 4000 characters, the largest length in
            // this mapping.
            entityType.Property(e => e.Filter)
           .HasColumn(_mapping, "filter", DbType.String, 4000);

            entityType.Property(e => e.RawFilter)
          .HasColumn(_mapping, "raw_filter", DbType.String, 4000);

            entityType.Property(e => e.Select)
          .HasColumn(_mapping, "query_command", DbType.String, 4000);

            // Columns has no column here, and EF Core never fills it when a registration is
            // loaded.
            entityType.Ignore(e => e.Columns);

            entityType.HasKey(e => e.Id);
            // The caller assigns Ids, and EF Core does not generate them on insert.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_link_server_registration");
        }
    }
}
