/*
 * Maps two scheduler entity types to database tables through Entity Framework Core: a trigger
 * table, and a side table of generic string, integer, long, decimal and boolean values keyed by
 * the same trigger. Each configuration receives an IDbTypeMapping and routes every table and
 * column name through its DefaultCase before handing the name, DbType and optional sizes to the
 * HasColumn extension. Key, constraint and index names are passed as fixed literals instead. The
 * side table shares the trigger's three-part key and is deleted with it, and each trigger points
 * at a job detail row by scheduler name, job name and job group.
 */
namespace Renvevio.DomainModels.Builders
{
    using System;
    using System.Data;
    using Renvevio.Infrastructure;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Metadata.Builders;

    /// <summary>
    /// Its rows can exist only beside a trigger row, because the side table's primary key is also
    /// its foreign key to the trigger table.
    /// </summary>
    public class QuartzSimpropTriggerConfig : IEntityTypeConfiguration<QuartzSimpropTrigger>
    {
        /// <summary>
        /// Protected so that a subclass overriding Configure can build columns with the same naming
        /// and type rules.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public QuartzSimpropTriggerConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<QuartzSimpropTrigger> entityType)
        {
            // The three name columns are required because they form both the composite key and the
            // foreign key below. Their length of 50 matches the same columns in the trigger table,
            // so both sides of the key have the same column types.
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired(true);
            entityType.Property(e => e.TriggerName).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_NAME"), DbType.String, 50).IsRequired(true);
            entityType.Property(e => e.TriggerGroup).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_GROUP"), DbType.String, 50).IsRequired(true);
            // Every value column after the key is optional, so a row may fill only the slots it
            // uses and leave the rest null.
            entityType.Property(e => e.StrProp1).HasColumn(_mapping, _mapping.DefaultCase("STR_PROP_1"), DbType.String, 512).IsRequired(false);
            entityType.Property(e => e.StrProp2).HasColumn(_mapping, _mapping.DefaultCase("STR_PROP_2"), DbType.String, 512).IsRequired(false);
            entityType.Property(e => e.StrProp3).HasColumn(_mapping, _mapping.DefaultCase("STR_PROP_3"), DbType.String, 512).IsRequired(false);
            entityType.Property(e => e.IntProp1).HasColumn(_mapping, _mapping.DefaultCase("INT_PROP_1"), DbType.Int32).IsRequired(false);
            entityType.Property(e => e.IntProp2).HasColumn(_mapping, _mapping.DefaultCase("INT_PROP_2"), DbType.Int32).IsRequired(false);
            entityType.Property(e => e.LongProp1).HasColumn(_mapping, _mapping.DefaultCase("LONG_PROP_1"), DbType.Int64).IsRequired(false);
            entityType.Property(e => e.LongProp2).HasColumn(_mapping, _mapping.DefaultCase("LONG_PROP_2"), DbType.Int64).IsRequired(false);
            // The two numbers after DbType.Decimal are passed through to HasColumn as its size
            // arguments; both decimal slots use the same pair.
            entityType.Property(e => e.DecimalProp1).HasColumn(_mapping, _mapping.DefaultCase("DEC_PROP_1"), DbType.Decimal, 13, 4).IsRequired(false);
            entityType.Property(e => e.DecimalProp2).HasColumn(_mapping, _mapping.DefaultCase("DEC_PROP_2"), DbType.Decimal, 13, 4).IsRequired(false);
            entityType.Property(e => e.BoolProp1).HasColumn(_mapping, _mapping.DefaultCase("BOOL_PROP_1"), DbType.Boolean).IsRequired(false);
            entityType.Property(e => e.BoolProp2).HasColumn(_mapping, _mapping.DefaultCase("BOOL_PROP_2"), DbType.Boolean).IsRequired(false);
            entityType.Property(e => e.TimeZoneId).HasColumn(_mapping, _mapping.DefaultCase("TIME_ZONE_ID"), DbType.String, 80).IsRequired(false);
            // The table name goes through DefaultCase like the column names, but the key name and
            // constraint name below do not, so they keep exactly the casing written here.
            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_simprop_triggers"));
				
            entityType.HasKey(x => new { x.SchedName, x.TriggerName, x.TriggerGroup })
                .HasName("PK_QRTZ_SIMPROP_TRIGGERS");
				
            // In a one-to-one relationship EF Core cannot tell which side depends on the other, so
            // the type argument names this entity as the dependent. Its foreign key reuses the
            // primary key columns, which allows at most one side row per trigger, and Cascade
            // removes that row when its trigger is deleted.
            entityType.HasOne<QuartzTrigger>()
                .WithOne()
                .HasForeignKey(typeof(QuartzSimpropTrigger), new[] { "SchedName", "TriggerName", "TriggerGroup" })
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_QRTZ_SIMPROP_TRIGGERS_QRTZ_TRIGGERS");
            
        }
    }
    
    /// <summary>
    /// Maps the main trigger table, its link to job details and the indexes used to look triggers
    /// up.
    /// </summary>
    public class QuartzTriggerConfig : IEntityTypeConfiguration<QuartzTrigger>
    {
        protected readonly IDbTypeMapping _mapping;
        
        public QuartzTriggerConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<QuartzTrigger> entityType)
        {
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired(true);
            entityType.Property(e => e.TriggerName).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_NAME"), DbType.String, 50).IsRequired(true);
            entityType.Property(e => e.TriggerGroup).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_GROUP"), DbType.String, 50).IsRequired(true);
            entityType.Property(e => e.JobName).HasColumn(_mapping, _mapping.DefaultCase("JOB_NAME"), DbType.String, 50).IsRequired(true);
            entityType.Property(e => e.JobGroup).HasColumn(_mapping, _mapping.DefaultCase("JOB_GROUP"), DbType.String, 50).IsRequired(true);
            entityType.Property(e => e.Description).HasColumn(_mapping, _mapping.DefaultCase("DESCRIPTION"), DbType.String, 250).IsRequired(false);
			// Fire, start and end times are stored as Int64 values, not as date columns; only
			// StartTime is required, so a trigger may have no next, previous or end time.
			entityType.Property(e => e.NextFireTime).HasColumn(_mapping, _mapping.DefaultCase("NEXT_FIRE_TIME"), DbType.Int64).IsRequired(false);
            entityType.Property(e => e.PrevFireTime).HasColumn(_mapping, _mapping.DefaultCase("PREV_FIRE_TIME"), DbType.Int64).IsRequired(false);
            entityType.Property(e => e.Priority).HasColumn(_mapping, _mapping.DefaultCase("PRIORITY"), DbType.Int32).IsRequired(false);
			// These short length limits cap the state and type strings stored per trigger: 16 and
			// 8 characters respectively.
			entityType.Property(e => e.TriggerState).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_STATE"), DbType.String, 16).IsRequired(true);
			entityType.Property(e => e.TriggerType).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_TYPE"), DbType.String, 8).IsRequired(true);
            entityType.Property(e => e.StartTime).HasColumn(_mapping, _mapping.DefaultCase("START_TIME"), DbType.Int64).IsRequired(true);
            entityType.Property(e => e.EndTime).HasColumn(_mapping, _mapping.DefaultCase("END_TIME"), DbType.Int64).IsRequired(false);
            entityType.Property(e => e.CalendarName).HasColumn(_mapping, _mapping.DefaultCase("CALENDAR_NAME"), DbType.String, 50).IsRequired(false);
            entityType.Property(e => e.MisfireInstr).HasColumn(_mapping, _mapping.DefaultCase("MISFIRE_INSTR"), DbType.Int32).IsRequired(false);
            // JobData is mapped as binary with -1 passed as its size argument.
            entityType.Property(e => e.JobData).HasColumn(_mapping, _mapping.DefaultCase("JOB_DATA"), DbType.Binary, -1).IsRequired(false);
            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_triggers"));
				
            entityType.HasKey(x => new { x.SchedName, x.TriggerName, x.TriggerGroup })
                .HasName("PK_QRTZ_TRIGGERS");
				
            // The relationship has no navigation property, so the foreign key is given by property
            // name strings. Renaming SchedName, JobName or JobGroup without updating these strings
            // breaks the model. ClientSetNull means the database constraint does not cascade when
            // a job detail is deleted.
            entityType.HasOne<QuartzJobDetail>()
                .WithMany()
                .HasForeignKey(new[] { "SchedName", "JobName", "JobGroup" })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_QRTZ_TRIGGERS_QRTZ_JOB_DETAILS");
            
            // Every index leads with SchedName. Column order matters, because a query can use an
            // index only through its leading columns; for example IDX_QRTZ_T_J serves a lookup by
            // scheduler and job name, but not a lookup by job group alone.
            entityType.HasIndex("SchedName", "JobName", "JobGroup")
                .HasName("IDX_QRTZ_T_J");
            
            entityType.HasIndex("SchedName", "JobGroup")
                .HasName("IDX_QRTZ_T_JG");
            
            entityType.HasIndex("SchedName", "CalendarName")
                .HasName("IDX_QRTZ_T_C");
            
            entityType.HasIndex("SchedName", "TriggerGroup")
                .HasName("IDX_QRTZ_T_G");
            
            entityType.HasIndex("SchedName", "TriggerState")
                .HasName("IDX_QRTZ_T_STATE");
            
            // This index repeats the full primary key and then adds TriggerState, so a state check
            // on one known trigger can be answered from the index alone.
            entityType.HasIndex("SchedName", "TriggerName", "TriggerGroup", "TriggerState")
                .HasName("IDX_QRTZ_T_N_STATE");
            
            entityType.HasIndex("SchedName","TriggerGroup","TriggerState")
                .HasName("IDX_QRTZ_T_N_G_STATE");
            
            entityType.HasIndex("SchedName","NextFireTime")
                .HasName("IDX_QRTZ_T_NEXT_FIRE_TIME");
            
            entityType.HasIndex("SchedName","TriggerState", "NextFireTime")
                .HasName("IDX_QRTZ_T_NFT_ST");
            
            entityType.HasIndex("SchedName","MisfireInstr", "NextFireTime")
                .HasName("IDX_QRTZ_T_NFT_MISFIRE");
            
            // These last two indexes extend the prefix of IDX_QRTZ_T_NFT_MISFIRE with state and
            // then group, for queries that filter on misfire instruction and next fire time along
            // with those columns.
            entityType.HasIndex("SchedName","MisfireInstr", "NextFireTime", "TriggerState")
                .HasName("IDX_QRTZ_T_NFT_ST_MISFIRE");
            
            entityType.HasIndex("SchedName","MisfireInstr", "NextFireTime", "TriggerGroup","TriggerState")
                .HasName("IDX_QRTZ_T_NFT_ST_MISFIRE_GRP");
        }
    }
}
