/*
 * Adds the primary key constraint for the fired-triggers table within the Update211 migration. A
 * table builder, already typed with the table's column set, is passed in, and a named two-column
 * primary key is recorded on it. The key refers to column members of that builder, so the
 * builder's column type must expose SCHED_NAME and ENTRY_ID.
 */
using Renvevio.SqlServer;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Renvevio.Migrations
{
    public partial class Update211 : Migration
    {
        private sealed partial class TableConstraints
        {
            /// <summary>
            /// The generic column type holds one AddColumnOperation builder per column, which is
            /// what lets the key lambda name columns as members. Nothing is returned: the key is
            /// recorded on the builder and is applied with the create-table operation that builder
            /// belongs to.
            /// </summary>
            internal void FiredTriggersConstraints(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<global::FiredTriggersColumns<Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
            {
                // The anonymous object picks SCHED_NAME then ENTRY_ID as key columns, in that
                // order, and uniqueness holds over the pair. For example, ENTRY_ID 5 may appear
                // under two different scheduler names, but a second row with the same scheduler
                // name and 5 would violate PK_QRTZ_FIRED_TRIGGERS.
                table.PrimaryKey("PK_QRTZ_FIRED_TRIGGERS", x => new { x.SCHED_NAME, x.ENTRY_ID });
            }
        }
    }
}
