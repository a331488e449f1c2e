/*
 * Maps the score entity onto tb_sys_dataspec_score, turning Id, Type, Name, ScoreType, CreateUser
 * and CreateDate into columns through HasColumn and the injected IDbTypeMapping. Owner, Creator
 * and SpecId are left out of the model, and Id is a key the caller must assign.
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
    public class DataSpecScoreEntityConfig : IEntityTypeConfiguration<DataSpecScoreEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public DataSpecScoreEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<DataSpecScoreEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired();

            // Property Type is stored under base_type rather than a column named after it.
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "base_type", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "native_name", DbType.String, 64, 0);

            entityType.Property(e => e.ScoreType)
                .HasColumn(_mapping, "score_type", DbType.Int32, 0, 0)
                .IsRequired();

             entityType.Property(e => e.CreateUser)
                .HasColumn(_mapping, "create_user", DbType.Int32, 0, 0)
                .IsRequired();

            // IsRequired(false) makes create_date nullable. EF Core only accepts this when the CLR
            // property is a nullable type such as DateTime?.
            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", DbType.DateTime, 0, 0)
                .IsRequired(false);

            // Ignored members get no column and are neither read nor written by EF Core, so their
            // values exist only in memory. This also keeps EF Core from trying to map them as
            // navigations.
            entityType.Ignore(e => e.Owner);

            entityType.Ignore(e => e.Creator);

            entityType.Ignore(e => e.SpecId);

            entityType.HasKey(e => e.Id);

            // Neither EF Core nor the database generates Id, so an insert with Id 0 writes 0.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            
            entityType.ToTable("tb_sys_dataspec_score");
        }

    }
}
