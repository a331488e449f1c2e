using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.SqlServer.ValueGeneration
{
    /// <summary>
    /// Hands out blocks of sequence numbers from the UniqueSequence table, falling back to a MERGE
    /// that seeds or repairs a row after a duplicate-key error was reported for it.
    /// </summary>
    class SequenceValueGeneratorFactoryDependencies : ISequenceValueGeneratorFactoryDependencies
    {
        public SequenceValueGeneratorFactoryDependencies(
            ISqlGenerationHelper sqlGenerationHelper,
            IRawSqlCommandBuilder rawSqlCommandBuilder,
            IEntityValueGeneratorMappingSource generatorMappingSource)
        {
            SqlGenerationHelper = sqlGenerationHelper;
            RawSqlCommandBuilder = rawSqlCommandBuilder;
            GeneratorMappingSource = generatorMappingSource;

            // Keys compare case-insensitively, so keys differing only in letter case share one set
            // of flagged sequences.
            _errorSequence = new ConcurrentDictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        }

        ISqlGenerationHelper SqlGenerationHelper { get; }

        IRawSqlCommandBuilder RawSqlCommandBuilder { get; }

        public IEntityValueGeneratorMappingSource GeneratorMappingSource { get; }

        /// <summary>
        /// Records sequences whose block produced duplicate keys, so the next request for them
        /// skips the plain update and reseeds from existing data; a null exception does nothing.
        /// </summary>
        public void MarkErrorSequence(
            string key,
            IReadOnlyCollection<int> sequences,
            Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            // 2627 is the SQL Server error number for a unique constraint violation; it is checked
            // on the exception and on its direct inner exception only.
            int flag = (exception is SqlException ex1 && ex1.Number == 2627) ? 1 : 0;

            if (flag == 1 || (exception.InnerException is SqlException ex2 && ex2.Number == 2627))
            {
                // Adds a new set for an unseen key or merges the given sequences into the existing
                // set for that key.
                _errorSequence.AddOrUpdate(key, new HashSet<int>(sequences), (uuid, oldValue) =>
                {
                    foreach (var s in sequences)
                    {
                        oldValue.Add(s);
                    }
                    return oldValue;
                });
            }
        }

        /// <summary>
        /// Returns the Seq value after advancing it by block, i.e. the upper end of the reserved
        /// block.
        /// </summary>
        public async Task<int> NextSequenceValue(
            int sequence,
            int block, 
            Type type, 
            string key,
            IRelationalConnection connection,
            DbContext dbContext)
        {
            // Order must match the placeholders in the UPDATE: {0} Id, {1} block, {2} update time.
            var values = new List<object>();
            values.Add(sequence);
            values.Add(block);
            values.Add(DateTime.UtcNow);

            // The SQL text is built once and cached; parameter values are bound per call.
            var updateCmd = RawSqlCommandBuilder.Build(
                _updateCommand ??= BuildUpdateCommand(dbContext),
                values);

            try
            {
                object value = null;

                // A sequence flagged by MarkErrorSequence bypasses the normal update so its value
                // can be pushed past the current data.
                bool scanError = _errorSequence.TryGetValue(key, out var errors) && errors.Contains(sequence);

                await connection.OpenAsync(default);

                if (!scanError)
                {
                    // try update sequence table normally.
                    value = await updateCmd.RelationalCommand.ExecuteScalarAsync(
                        new RelationalCommandParameterObject(connection, updateCmd.ParameterValues, null, dbContext, null));
                }

                // if sequence update failed or there is a scan error, using upsert command.
                if (value == null)
                {
                    // initial sequence value from existing tables.
                    int max = await TryGetCurrentMaxValue(type, connection, dbContext);
                    // Seeds never start below 100; with a current max of 40 and block 10, the
                    // proposed Seq is 110.
                    max = Math.Max(max, 100);
                    // Order must match the MERGE placeholders: {0} Id, {1} proposed Seq, {2}
                    // Version, {3} time, {4} block.
                    values.Clear();
                    values.Add(sequence);
                    values.Add(max + block);
                    // Version for a newly inserted row starts at int.MinValue; a matched row only
                    // has Version incremented.
                    values.Add(int.MinValue);
                    values.Add(DateTime.UtcNow);
                    values.Add(block);
                    var upsertCmd = RawSqlCommandBuilder.Build(
                        sql: _upsertCommand ??= BuildUpsertCommand(dbContext),
                        parameters: values);

                    value = await upsertCmd.RelationalCommand.ExecuteScalarAsync(
                        new RelationalCommandParameterObject(connection, upsertCmd.ParameterValues, null, dbContext, null));
                }

                // The flag is cleared only after a value was obtained, so a failed call keeps the
                // sequence flagged for the next attempt.
                if (scanError)
                {
                    errors?.Remove(sequence);
                }

                return (int)value;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The connection is opened per call and always closed here, including when a
                // command throws.
                connection.Close();
            }
        }

        /// <summary>
        /// Finds a starting point for a sequence: a registered handle for the type, else MAX of a
        /// single int primary key, else 100.
        /// </summary>
        async Task<int> TryGetCurrentMaxValue(Type type, IRelationalConnection connection, DbContext dbContext)
        {
            if (type != null)
            {
                var func = GeneratorMappingSource.FindMaxHandle(type);
                if (func != null)
                {
                    return await func(dbContext);
                }

                var entityType = dbContext.Model.FindEntityType(type.FullName);
                var key = entityType.FindPrimaryKey();
                if (key.Properties.Count == 1 && key.Properties[0].ClrType == typeof(int))
                {
                    var cmd = RawSqlCommandBuilder.Build(BuildSelectCommand(entityType, key.Properties[0]));
                    var value = await cmd.ExecuteScalarAsync(new RelationalCommandParameterObject(
                        connection, default, default, dbContext, default));
                    // MAX over an empty table yields DBNull, which fails this test and falls
                    // through to 100.
                    if (value is int initial)
                    {
                        return initial;
                    }
                }

                return 100;
            }
            
            // With no type, seeds from whole seconds elapsed since 2019-01-01 UTC, so the value
            // grows with time.
            return (int)(DateTime.UtcNow - new DateTime(2019, 01, 01)).TotalSeconds;
        }

        string BuildSelectCommand(IEntityType entityType, IProperty property)
        {
            var builder = SqlGenerationHelper;
            var result = new System.Text.StringBuilder(256);
            result.Append("SELECT ")
                .Append("MAX(").Append(builder.DelimitIdentifier(property.GetColumnName())).Append(") ")
                .Append(" FROM ").Append(builder.DelimitIdentifier(entityType.GetTableName(), entityType.GetSchema()));

            return result.ToString();
        }

        /// <summary>
        /// Increments Seq by the block and returns the new Seq in the same statement through OUTPUT
        /// INSERTED.
        /// </summary>
        string BuildUpdateCommand(DbContext context)
        {
            var builder = SqlGenerationHelper;
            var result = new System.Text.StringBuilder(256);

            var entityType = context.Model.FindEntityType(typeof(UniqueSequence).FullName);
            var properties = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
            result.Append("UPDATE ").Append(builder.DelimitIdentifier(entityType.GetTableName(), entityType.GetSchema()))
                .Append(" SET ")
                .Append(builder.DelimitIdentifier(properties["Seq"].GetColumnName())).Append(" += {1}").Append(',')
                .Append(builder.DelimitIdentifier(properties["Version"].GetColumnName())).Append(" += 1").Append(',')
                .Append(builder.DelimitIdentifier(properties["UpdateTime"].GetColumnName())).Append(" = {2}")

                .Append(" OUTPUT ").Append(builder.DelimitIdentifier(properties["Seq"].GetColumnName(), "INSERTED")).Append(" AS ").Append(builder.DelimitIdentifier("seq"))

                .Append(" WHERE ").Append(builder.DelimitIdentifier(properties["Id"].GetColumnName())).Append(" = {0}");

            return result.ToString();
        }

        /// <summary>
        /// Inserts the row if missing; if present, Seq becomes the larger of the proposed value and
        /// the current Seq plus the block, so it never moves backwards.
        /// </summary>
        string BuildUpsertCommand(DbContext context)
        {
            // https://www.mssqltips.com/sqlservertip/5249/understanding-sql-server-merge-statement/
            // https://stackoverflow.com/questions/8591258/merge-statement-output-clause
            // https://www.sqlshack.com/how-to-use-the-sql-merge-statement-to-update-insert-and-delete-data/

            var builder = SqlGenerationHelper;
            var result = new System.Text.StringBuilder(256);

            var entityType = context.Model.FindEntityType(typeof(UniqueSequence).FullName);
            var properties = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
            var prmId = properties[nameof(UniqueSequence.Id)];
            var prmSeq = properties[nameof(UniqueSequence.Seq)];
            var prmVersion = properties[nameof(UniqueSequence.Version)];
            var prmTime = properties[nameof(UniqueSequence.UpdateTime)];

            var tableName = builder.DelimitIdentifier(entityType.GetTableName(), entityType.GetSchema());
            var targetAlias = "t";
            var sourceAlias = "s";

            result.Append("MERGE INTO ").Append(tableName)
            .Append(" AS ").AppendLine(builder.DelimitIdentifier(targetAlias))
            .Append("USING (")
            .Append("SELECT ")
            .Append("{0} AS ").Append(builder.DelimitIdentifier(prmId.GetColumnName())).Append(',')
            .Append("{1} AS ").Append(builder.DelimitIdentifier(prmSeq.GetColumnName())).Append(',')
            .Append("{2} AS ").Append(builder.DelimitIdentifier(prmVersion.GetColumnName())).Append(',')
            .Append("{3} AS ").Append(builder.DelimitIdentifier(prmTime.GetColumnName()))
            .Append(") ")
            .Append("AS ").AppendLine(builder.DelimitIdentifier(sourceAlias))

            .Append("ON ")
            .Append(builder.DelimitIdentifier(prmId.GetColumnName(), targetAlias)).Append(" = ")
            .Append(builder.DelimitIdentifier(prmId.GetColumnName(), sourceAlias)).AppendLine()

            .AppendLine("WHEN MATCHED THEN")
            .Append("UPDATE SET ")
            .Append(builder.DelimitIdentifier(prmSeq.GetColumnName(), targetAlias)).Append(" = ")
            .Append("(CASE WHEN ").Append(builder.DelimitIdentifier(prmSeq.GetColumnName(), sourceAlias))
            .Append(" > ").Append(builder.DelimitIdentifier(prmSeq.GetColumnName(), targetAlias)).Append(" + {4}")
            .Append(" THEN ").Append(builder.DelimitIdentifier(prmSeq.GetColumnName(), sourceAlias))
            .Append(" ELSE ").Append(builder.DelimitIdentifier(prmSeq.GetColumnName(), targetAlias))
            .Append(" + {4} END)").Append(',')

            .Append(builder.DelimitIdentifier(prmVersion.GetColumnName(), targetAlias)).Append(" += 1").Append(',')
            .Append(builder.DelimitIdentifier(prmTime.GetColumnName(), targetAlias)).AppendLine(" = {3}")
            
            .AppendLine("WHEN NOT MATCHED THEN ")
            .Append("INSERT(")
            .Append(builder.DelimitIdentifier(prmId.GetColumnName())).Append(',')
            .Append(builder.DelimitIdentifier(prmSeq.GetColumnName())).Append(',')
            .Append(builder.DelimitIdentifier(prmVersion.GetColumnName())).Append(',')
            .Append(builder.DelimitIdentifier(prmTime.GetColumnName()))
            .Append(")")

            .Append(" VALUES(")
            .Append(builder.DelimitIdentifier(prmId.GetColumnName(), sourceAlias)).Append(',')
            .Append(builder.DelimitIdentifier(prmSeq.GetColumnName(), sourceAlias)).Append(',')
            .Append(builder.DelimitIdentifier(prmVersion.GetColumnName(), sourceAlias)).Append(',')
            .Append(builder.DelimitIdentifier(prmTime.GetColumnName(), sourceAlias))
            .AppendLine(")")

            .Append("OUTPUT ").Append(builder.DelimitIdentifier(prmSeq.GetColumnName(), "INSERTED"))
            .Append(';');

            return result.ToString();
        }

        string _updateCommand;

        string _upsertCommand;

        readonly ConcurrentDictionary<string, HashSet<int>> _errorSequence;
    }

}
