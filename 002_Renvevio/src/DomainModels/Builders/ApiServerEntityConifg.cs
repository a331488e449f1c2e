/*
 * Maps ApiServerEntity onto tb_sys_api_server, sending each stored property through HasColumn with
 * the injected IDbTypeMapping. The linked environment is kept only as the BindingEnvId number, and
 * the BindingEnv object is left out of the model. Id is a caller-assigned key, and edits are
 * tracked through change notifications.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;
using Zennemex.Renvevio.Sql;

namespace Renvevio.DomainModels.Builders
{
    public class ApiServerEntityConifg : IEntityTypeConfiguration<ApiServerEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public ApiServerEntityConifg(IDbTypeMapping mapping)
        {
            _mapping = mapping ?? throw new ArgumentNullException("mapping");
        }
        public void Configure(EntityTypeBuilder<ApiServerEntity> builder)
        {
            builder.Property(e => e.Id)
                  .HasColumn(_mapping, "id", DbType.Int64);

            builder.Property(e => e.Name)
                .HasColumn(_mapping, "name", DbType.String, 64);

            builder.Property(e => e.State)
                .HasColumn(_mapping, "is_active", DbType.Boolean);

            builder.Property(e => e.BindingEnvId)
                .HasColumn(_mapping, "binding_envid", DbType.Int64);

            builder.Property(e => e.UseToken)
                .HasColumn(_mapping, "is_use_token", DbType.Boolean);

            // BindingEnv gets no column and EF Core neither loads nor saves it. Only binding_envid
            // is persisted, so BindingEnv stays unset on entities read through this mapping.
            builder.Ignore(e => e.BindingEnv);

            // key
            builder.HasKey(k => k.Id);

            builder.Property(t => t.Id).ValueGeneratedNever();

            builder.ToTable("tb_sys_api_server");

            builder.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);
        }
    }
}
