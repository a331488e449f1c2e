/*
 * Gives a table being built in this migration a primary key, and a foreign key on the same columns
 * to the triggers table, so deleting a trigger row also removes its rows here.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Renvevio.Postgre.Initialize
{
    public partial class init : Migration
    {
        /// <summary>
        /// keyColumns must pick three columns in the order sched_name, trigger_name, trigger_group,
        /// because the foreign key pairs them with the principal columns by position.
        /// </summary>
        private static void ConfigureSimpropTriggersTable<TColumns>(
            CreateTableBuilder<TColumns> table,
            Expression<Func<TColumns, object>> keyColumns)
        {
            table.PrimaryKey("PK_QRTZ_SIMPROP_TRIGGERS", keyColumns);
            table.ForeignKey(
                name: "FK_QRTZ_SIMPROP_TRIGGERS_QRTZ_TRIGGERS",
                columns: keyColumns,
                principalTable: "tb_sys_qrtz_triggers",
                principalColumns: new[] { "sched_name", "trigger_name", "trigger_group" },
                onDelete: ReferentialAction.Cascade);
        }
    }
}
