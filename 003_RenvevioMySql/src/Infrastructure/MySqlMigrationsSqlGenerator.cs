/*
 * Generates MySQL migration SQL and overrides how column and primary-key changes are written. The
 * public Generate collects every drop, alter and add column operation and groups them by schema
 * and table. It writes each table's set as one ALTER TABLE statement with comma-separated clauses.
 * All other operations go one at a time through the per-operation Generate overloads, which
 * include the primary-key overrides here. Every command accumulates in one
 * MigrationCommandListBuilder, and the public Generate returns the builder's command list.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Zennemex.Renvevio.Core;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Newtonsoft.Json;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure.Internal;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;

namespace Renvevio.MySql.Infrastructure
{
    /// <summary>
    /// Turns migration operations into MySQL statements, folding the add, alter and drop column
    /// operations of each table into one ALTER TABLE statement.
    /// </summary>
    public class MySqlMigrationsSqlGenerator : MigrationsSqlGenerator, IExtendMigrationSqlGenerator, IMigrationsSqlGenerator
    {
        public MySqlMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies) : base(dependencies)
        {
        }

        /// <summary>
        /// Operations are handled one group at a time; a group holds every operation of one runtime
        /// type, and groups come in the order each type first appears. Operations of one type are
        /// therefore moved together, and the whole column batch is written where the first
        /// column-operation type appears. For example, [CreateTable A, AddColumn B.x, CreateTable
        /// C] writes both CREATE TABLE statements before the ALTER TABLE for B.
        /// </summary>
        public override IReadOnlyList<MigrationCommand> Generate(IReadOnlyList<MigrationOperation> operations, IModel model = null)
        {
            Check.NotNull(operations, "operations");
            MigrationCommandListBuilder migrationCommandListBuilder = new MigrationCommandListBuilder(Dependencies);
            // Drops come first, then alters, then adds; within each table's ALTER TABLE this order
            // is kept, so a column can be dropped and re-added under the same name.
            List<MigrationOperation> allColumnOps = operations.OfType<DropColumnOperation>().Cast<MigrationOperation>().Concat(operations.OfType<AlterColumnOperation>()).Concat(operations.OfType<AddColumnOperation>())
                .ToList();
            // Set when the first column-operation group is reached, so the later drop, alter or
            // add groups write nothing; their operations are already included in allColumnOps.
            bool isAlterColumnOpsGenerated = false;
            foreach (var operationGrp in operations.GroupBy(e => e.GetType()))
            {
                string name = operationGrp.Key.Name;
                if (name == "DropColumnOperation" || name == "AddColumnOperation" || name == "AlterColumnOperation")
                {
                    if (!isAlterColumnOpsGenerated)
                    {
                        // Tables are keyed by (Schema, Table) value tuples, so the same table name
                        // under two schemas gives two statements; tables come out in the order of
                        // their first operation in the drops-alters-adds list.
                        foreach (var tableOps in allColumnOps.GroupBy(ColumnOpTable))
                            Generate(tableOps.ToList(), model, migrationCommandListBuilder);
                        isAlterColumnOpsGenerated = true;
                    }
                }
                else
                {
                    foreach (var operation in operationGrp.ToList())
                        Generate(operation, model, migrationCommandListBuilder);
                }
            }

            return migrationCommandListBuilder.GetCommandList();
        }

        /// <summary>
        /// Writes one ALTER TABLE statement for operations that must share a table: only the first
        /// operation supplies the table name, and each operation adds a DROP COLUMN, MODIFY or ADD
        /// clause. Dropping a and then adding b gives ALTER TABLE t DROP COLUMN a, ADD b ...
        /// followed by the terminator, with names delimited by the SQL generation helper. An empty
        /// list appends nothing before EndStatement is called.
        /// </summary>
        protected void Generate(List<MigrationOperation> operations, IModel model, MigrationCommandListBuilder builder)
        {
            Check.NotNull(operations, "operations");
            Check.NotNull(builder, "builder");

            for (int i = 0; i < operations.Count; i++)
            {
                MigrationOperation operation = operations[i];
                if (i == 0)
                {
                    builder.Append("ALTER TABLE ");

                    // execute if these operations are over the type
                    if (operation is DropColumnOperation dropColumnOp)
                    {
                        builder.Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(dropColumnOp.Table, dropColumnOp.Schema));
                        builder.Append(" DROP COLUMN ").Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(dropColumnOp.Name));
                    }
                    else
                    {
                        if (operation is AlterColumnOperation alterColumnOp)
                        {
                            builder.Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(alterColumnOp.Table, alterColumnOp.Schema));
                            // MySQL's MODIFY restates the whole column, so ColumnDefinition writes
                            // the complete new definition, not only the changed parts.
                            builder.Append(" MODIFY ");

                            ColumnDefinition(alterColumnOp, model, builder);
                        }
                        else
                        {
                            if (operation is AddColumnOperation addColumnOp)
                            {
                                builder.Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(addColumnOp.Table, addColumnOp.Schema));
                                builder.Append(" ADD ");

                                ColumnDefinition(addColumnOp, model, builder);
                            }
                        }
                    }
                }
                else
                {
                    // Later operations leave out the table name and rely on the caller having
                    // grouped them by table.
                    if (operation is DropColumnOperation dropColumnOp2)
                    {
                        builder.Append(" DROP COLUMN ").Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(dropColumnOp2.Name));
                    }
                    else
                    {
                        if (operation is AlterColumnOperation alterColumnOp2)
                        {
                            builder.Append(" MODIFY ");
                            ColumnDefinition(alterColumnOp2, model, builder);
                        }
                        else
                        {
                            if (operation is AddColumnOperation addColumnOp2)
                            {
                                builder.Append(" ADD ");
                                ColumnDefinition(addColumnOp2, model, builder);
                            }
                        }
                    }
                }
                // A comma or the terminator follows every clause, so the terminator appears once,
                // after the last operation.
                builder.Append((i != operations.Count - 1) ? "," : Dependencies.SqlGenerationHelper.StatementTerminator);
            }
            EndStatement(builder);
        }

        /// <summary>
        /// Same comma-joined pattern as the mixed-list overload, limited to ADD clauses; the first
        /// operation supplies the table name for the whole statement.
        /// </summary>
        protected void Generate(List<AddColumnOperation> operations, IModel model, MigrationCommandListBuilder builder)
        {
            Check.NotNull(operations, "operations");
            Check.NotNull(builder, "builder");

            for (int i = 0; i < operations.Count; i++)
            {
                AddColumnOperation operation = operations[i];
                if (i == 0)
                {
                    builder.Append("ALTER TABLE ").Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Table, operation.Schema));
                }
                builder.Append(" ADD ");
                ColumnDefinition(operation, model, builder);
                builder.Append((i != operations.Count - 1) ? "," : Dependencies.SqlGenerationHelper.StatementTerminator);
            }
            EndStatement(builder);
        }

        /// <summary>
        /// DROP COLUMN form of the same pattern: one statement, table taken from the first
        /// operation, clauses joined by commas.
        /// </summary>
        protected void Generate(List<DropColumnOperation> operations, IModel model, MigrationCommandListBuilder builder)
        {
            Check.NotNull(operations, "operations");
            Check.NotNull(builder, "builder");

            for (int i = 0; i < operations.Count; i++)
            {
                DropColumnOperation operation = operations[i];
                if (i == 0)
                {
                    builder.Append("ALTER TABLE ").Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Table, operation.Schema));
                }
                builder.Append(" DROP COLUMN ").Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Name));
                builder.Append((i != operations.Count - 1) ? "," : Dependencies.SqlGenerationHelper.StatementTerminator);
            }
            EndStatement(builder);
        }

        /// <summary>
        /// MODIFY form of the same pattern; each clause carries a complete column definition.
        /// </summary>
        protected void Generate(List<AlterColumnOperation> operations, IModel model, MigrationCommandListBuilder builder)
        {
            Check.NotNull(operations, "operations");
            Check.NotNull(builder, "builder");

            for (int i = 0; i < operations.Count; i++)
            {
                AlterColumnOperation operation = operations[i];
                if (i == 0)
                {
                    builder.Append("ALTER TABLE ").Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Table, operation.Schema));
                }
                builder.Append(" MODIFY ");
                ColumnDefinition(operation, model, builder);
                builder.Append((i != operations.Count - 1) ? "," : Dependencies.SqlGenerationHelper.StatementTerminator);
            }
            EndStatement(builder);
        }

        /// <summary>
        /// MySQL drops a primary key by table alone, so no constraint name from the operation is
        /// written; the statement is preceded by a line break and ends with a literal semicolon.
        /// </summary>
        protected override void Generate(DropPrimaryKeyOperation operation, IModel model, MigrationCommandListBuilder builder, bool terminate = true)
        {
            Check.NotNull(operation, "operation");
            Check.NotNull(builder, "builder");

            builder.AppendLine();
            builder.Append("ALTER TABLE ").Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Table, operation.Schema)).Append(" DROP PRIMARY KEY;")
                .AppendLine();
            EndStatement(builder);
        }

        /// <summary>
        /// PrimaryKeyConstraint from the base generator writes the key clause and its columns after
        /// ADD, and the helper's terminator then closes the statement.
        /// </summary>
        protected override void Generate(AddPrimaryKeyOperation operation, IModel model, MigrationCommandListBuilder builder, bool terminate = true)
        {
            Check.NotNull(operation, "operation");
            Check.NotNull(builder, "builder");

            builder.Append("ALTER TABLE ").Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Table, operation.Schema)).Append(" ADD ");
            PrimaryKeyConstraint(operation, model, builder);
            builder.AppendLine(Dependencies.SqlGenerationHelper.StatementTerminator);
            EndStatement(builder);
        }

        /// <summary>
        /// Passes the alter operation's schema, table and name to the base column writer, which
        /// builds the definition text from the operation's column settings.
        /// </summary>
        protected virtual void ColumnDefinition(AlterColumnOperation operation, IModel model, MigrationCommandListBuilder builder)
        {
            ColumnDefinition(operation.Schema, operation.Table, operation.Name, operation, model, builder);
        }

        /// <summary>
        /// Grouping key for column operations; any other operation maps to (null, null), which the
        /// caller does not reach because it passes only drop, alter and add operations.
        /// </summary>
        private static (string Schema, string Table) ColumnOpTable(MigrationOperation operation)
        {
            switch (operation)
            {
                case DropColumnOperation drop:
                    return (drop.Schema, drop.Table);
                case AlterColumnOperation alter:
                    return (alter.Schema, alter.Table);
                case AddColumnOperation add:
                    return (add.Schema, add.Table);
                default:
                    return (null, null);
            }
        }

    }
}
