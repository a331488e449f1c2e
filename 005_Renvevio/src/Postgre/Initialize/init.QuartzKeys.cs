/*
 * Sets the composite primary keys for three tables: job details, locks and paused trigger groups.
 * Each method takes the CreateTableBuilder of one table and records a named primary key on it
 * through PrimaryKey. The lambda picks columns from that builder's column set, and the members of
 * the anonymous type fix the key's column order. Every key starts with sched_name, so the same
 * names can repeat under different scheduler names.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Initialize
{
    /// <inheritdoc />
    public partial class init : Migration
    {
        private sealed partial class hc
        {
            /// <summary>
            /// The key column list must name only members of the column type given to this builder,
            /// or the lambda does not compile.
            /// </summary>
            internal void ConfigureJobDetailsKey(global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<global::bs<global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
            {
                // A job is unique by scheduler, name and group together, so ("s1", "send", "mail")
                // and ("s1", "send", "billing") can both exist, but inserting the first one twice
                // violates PK_QRTZ_JOB_DETAILS.
                table.PrimaryKey("PK_QRTZ_JOB_DETAILS", x => new { x.sched_name, x.job_name, x.job_group });
            }

            internal void ConfigureLocksKey(global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<global::bu<global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
            {
                // Each scheduler can hold one row per lock_name, and a second row with the same
                // pair is rejected.
                table.PrimaryKey("PK_QRTZ_LOCKS", x => new { x.sched_name, x.lock_name });
            }

            internal void ConfigurePausedTriggerGroupsKey(global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<global::bv<global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, global::Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<global::Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
            {
                // A trigger group is recorded as paused at most once per scheduler, and inserting
                // the same (sched_name, trigger_group) pair again fails on this key.
                table.PrimaryKey("PK_QRTZ_PAUSED_TRIGGER_GRPS", x => new { x.sched_name, x.trigger_group });
            }
        }
    }
}
