/*
 * Maps DataTypeEntity onto tb_sys_datatype for Entity Framework Core. Each property's column name,
 * DbType, length and scale go through the HasColumn extension together with the injected
 * IDbTypeMapping. Id, BaseType, Length and State are marked required, Scale, Creator and
 * CreateDate are explicitly optional, and the key takes caller-supplied values.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.ValueGeneration;


namespace Renvevio.DomainModels.Builders
{
    public class DataTypeEntityConfig : IEntityTypeConfiguration<DataTypeEntity>
    {
        /// <summary>
        /// Passed to each column call in Configure and protected so that overriding subclasses can
        /// use it too.
        /// </summary>
        protected readonly Renvevio.Infrastructure.IDbTypeMapping _mapping;

        public DataTypeEntityConfig(Renvevio.Infrastructure.IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<DataTypeEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.Name).HasColumn(_mapping, "type_name", DbType.String, 64, 0);

            entityType.Property(e => e.BaseType).HasColumn(_mapping, "base_type", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.Length).HasColumn(_mapping, "type_length", DbType.Int32, 0, 0).IsRequired(true);

            // IsRequired(false) lets the column hold NULL. EF Core rejects this setting on a
            // non-nullable value type when it builds the model, so Scale, Creator and CreateDate
            // must be nullable on the entity.
            entityType.Property(e => e.Scale).HasColumn(_mapping, "scale", DbType.Int32, 0, 0).IsRequired(false);

            // Default, Match and Comment pass a length of 254, against 64 for Name.
            entityType.Property(e => e.Default).HasColumn(_mapping, "default_value", DbType.String, 254, 0);

            entityType.Property(e => e.Match).HasColumn(_mapping, "match_word", DbType.String, 254, 0);

            entityType.Property(e => e.Comment).HasColumn(_mapping, "comment", DbType.String, 254, 0);

            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean, 0, 0).IsRequired(true);

            entityType.Property(e => e.Creator).HasColumn(_mapping, "create_user", DbType.Int32, 0, 0).IsRequired(false);

            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime, 0, 0).IsRequired(false);
                                                                


            entityType.HasKey(e => e.Id);

            // No value generation: each data type row is inserted with the Id that the caller set.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_datatype");
        }
    }
}
