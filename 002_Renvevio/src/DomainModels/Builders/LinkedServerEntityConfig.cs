/*
 * Maps LinkedServerEntity onto tb_sys_link_server, which holds server address, port, database,
 * login details and flags. Configure is virtual and _mapping is protected for subclasses. Every
 * property goes through HasColumn with that mapping and a column name that often differs from the
 * property, such as Name to link_server_name and Server to server_name. Id is required and
 * assigned by the caller.
 */
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class LinkedServerEntityConfig : IEntityTypeConfiguration<LinkedServerEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public LinkedServerEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<LinkedServerEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32)
                .IsRequired();

            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "link_server_name", DbType.String, 64);

            entityType.Property(e => e.NativeName)
               .HasColumn(_mapping, "native_name", DbType.String, 64);

            entityType.Property(e => e.Type)
               .HasColumn(_mapping, "link_server_type", DbType.Int32)
               .IsRequired();


            entityType.Property(e => e.Server)
               .HasColumn(_mapping, "server_name", DbType.String, 64);

            // Port and ParentId are required ints, so every row stores a value for both and
            // neither column can be null.
            entityType.Property(e => e.Port)
               .HasColumn(_mapping, "server_port", DbType.Int32)
                   .IsRequired();

            entityType.Property(e => e.Database)
               .HasColumn(_mapping, "database_name", DbType.String, 64);

            // Anonymous, State and LocalDb are required booleans stored as is_anonymous, is_active
            // and is_localdb.
            entityType.Property(e => e.Anonymous)
               .HasColumn(_mapping, "is_anonymous", DbType.Boolean)
               .IsRequired();

            entityType.Property(e => e.LoginName)
               .HasColumn(_mapping, "login_name", DbType.String, 64);

            entityType.Property(e => e.LoginPassword)
               .HasColumn(_mapping, "login_password", DbType.String, 128);

            entityType.Property(e => e.State)
              .HasColumn(_mapping, "is_active", DbType.Boolean)
              .IsRequired();

            entityType.Property(e => e.LocalDb)
             .HasColumn(_mapping, "is_localdb", DbType.Boolean)
             .IsRequired();

            entityType.Property(e => e.ParentId)
            .HasColumn(_mapping, "parent_id", DbType.Int32)
            .IsRequired();

            entityType.Property(e => e.Note)
            .HasColumn(_mapping, "note", DbType.String, 1024);




            // The key is Id alone. No index or uniqueness is set on link_server_name here.
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_link_server");
        }
    }
}
