/*
 * Maps the calendar entity to tb_sys_qrtz_calendars, with each column and the table name built
 * through the injected mapping and its DefaultCase.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    public class QuartzCalendarConfig : IEntityTypeConfiguration<QuartzCalendar>
    {
        protected readonly IDbTypeMapping _mapping;
        public QuartzCalendarConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<QuartzCalendar> entityType)
        {
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.CalendarName).HasColumn(_mapping, _mapping.DefaultCase("CALENDAR_NAME"), DbType.String, 50).IsRequired();
            // Required, unlike BLOB_DATA in the blob trigger table, so saving a calendar whose
            // Calendar value is null fails.
            entityType.Property(e => e.Calendar).HasColumn(_mapping, _mapping.DefaultCase("CALENDAR"), DbType.Binary, -1).IsRequired();

            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_calendars"));
            // The key allows one row per calendar name within each scheduler name, and a second
            // insert of the same pair breaks it.
            entityType.HasKey(x => new { x.SchedName, x.CalendarName }).HasName("PK_QRTZ_CALENDARS");
        }
    }
}
