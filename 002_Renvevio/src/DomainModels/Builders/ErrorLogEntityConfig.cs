/*
 * Maps ErrorLogEntity onto tb_sys_error_log for Entity Framework Core. Each property's column
 * name, DbType, length and scale are passed with the injected IDbTypeMapping to the HasColumn
 * extension. Unlike the other configurations here, the key is a string, and EF Core fills it with
 * a sequential GUID when an entity is added.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.ValueGeneration;


namespace Renvevio.DomainModels.Builders
{
    public class ErrorLogEntityConfig : IEntityTypeConfiguration<ErrorLogEntity>
    {
        /// <summary>
        /// Given to every HasColumn call and protected so that an override of Configure can reuse
        /// it.
        /// </summary>
        protected readonly Renvevio.Infrastructure.IDbTypeMapping _mapping;

        public ErrorLogEntityConfig(Renvevio.Infrastructure.IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<ErrorLogEntity> entityType)
        {
            // A length of 36 fits a GUID in hyphenated text: 8-4-4-4-12 hex digits make 32, plus
            // four hyphens gives 36. This is the form the generator below writes into Id.
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.AnsiString, 36, 0);

            // LogTime and the five integer columns that follow are all marked required, so none of
            // them may be null.
            entityType.Property(e => e.LogTime).HasColumn(_mapping, "log_time", DbType.DateTime, 0, 0).IsRequired(true);

            entityType.Property(e => e.TaskName).HasColumn(_mapping, "task_name", DbType.String, 64, 0);

            entityType.Property(e => e.UserName).HasColumn(_mapping, "user_name", DbType.String, 64, 0);

            entityType.Property(e => e.Timing).HasColumn(_mapping, "timing", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.ActivityId).HasColumn(_mapping, "activity_id", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.TemplateId).HasColumn(_mapping, "template_id", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.RecordId).HasColumn(_mapping, "record_id", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.CostTime).HasColumn(_mapping, "cost_time", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.SqlCommand).HasColumn(_mapping, "sql_command", DbType.String, -1, 0);

            entityType.Property(e => e.Exception).HasColumn(_mapping, "exception", DbType.String, -1, 0);

           
            entityType.HasKey(e => e.Id);

            // When an entity whose Id is still null is added, EF Core asks
            // SequentialGuidStringGenerator for a new GUID string. An Id the caller has already
            // set is kept as it is.
            entityType.Property(e => e.Id).ValueGeneratedOnAdd().HasValueGenerator<SequentialGuidStringGenerator>();

            // Places the log entries in tb_sys_error_log. No query filter is set, so queries
            // return every row.
            entityType.ToTable("tb_sys_error_log");
            
        }
    }
}
