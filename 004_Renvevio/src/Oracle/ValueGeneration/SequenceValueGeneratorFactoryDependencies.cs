/*
 * Hands out blocks of sequence numbers stored in the UniqueSequence table on Oracle.
 * NextSequenceValue first tries to add the block size to the row for a sequence id with UPDATE ...
 * RETURNING. If no row changes, or the id was flagged earlier, it seeds a starting value from the
 * target entity's current maximum key and runs a MERGE upsert instead. MarkErrorSequence records
 * the flagged ids per key, and the next NextSequenceValue for that id takes the upsert path and
 * then clears the flag. All SQL text is built from EF model metadata through the SQL generation
 * helper, and the values are passed as bound parameters.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Oracle.ManagedDataAccess.Client;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Oracle.Services;

namespace Renvevio.Oracle.ValueGeneration
{
    internal class SequenceValueGeneratorFactoryDependencies : ISequenceValueGeneratorFactoryDependencies
    {
        /// <summary>
        /// Maps a key to the sequence ids that must skip the plain UPDATE on their next allocation;
        /// keys compare case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, HashSet<int>> _errorSequence;
        public SequenceValueGeneratorFactoryDependencies(
            ISqlGenerationHelper sqlGenerationHelper,
            IRawSqlCommandBuilder rawSqlCommandBuilder, 
            IEntityValueGeneratorMappingSource generatorMappingSource)

        {
            SqlGenerationHelper = sqlGenerationHelper;
            RawSqlCommandBuilder = rawSqlCommandBuilder;
            GeneratorMappingSource = generatorMappingSource;
            _errorSequence = new ConcurrentDictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        }

        private ISqlGenerationHelper SqlGenerationHelper { get;}

        private IRawSqlCommandBuilder RawSqlCommandBuilder { get;  }

        public IEntityValueGeneratorMappingSource GeneratorMappingSource { get; }
        /// <summary>
        /// Does nothing when exception is null. Only SqlException number 2627, thrown directly or
        /// as the inner exception, flags the ids. Other errors are ignored.
        /// </summary>
        public void MarkErrorSequence(string key, IReadOnlyCollection<int> sequences, Exception exception)
        {
            if (exception == null) return;
            if (exception is SqlException e && e.Number == 2627 || (exception.InnerException is SqlException p && p.Number == 2627))
            {
                // A new key gets a fresh set of the ids. An existing key has the ids merged into
                // its set, and HashSet drops any duplicates.
                _errorSequence.AddOrUpdate(key, new HashSet<int>(sequences), (uuid, oldValue) =>
                {
                    foreach (var item in sequences)
                    {
                        oldValue.Add(item);
                    }
                    return oldValue;
                });
            }
        }

        /// <summary>
        /// Returns the Seq value after the block is added for sequence id `sequence`. The
        /// connection is opened here and closed in the finally block whether the call succeeds or
        /// fails.
        /// </summary>
        public async Task<int> NextSequenceValue(int sequence, int block, Type type, string key, IRelationalConnection connection, DbContext dbContext)
        {
            // Binding by name is needed because the upsert text uses p0 and p2 more than once and
            // in a different order than the parameters are added.
            var command = connection.DbConnection.CreateCommand();
            ((OracleCommand)command).BindByName = true;
            var p0 = command.CreateParameter();
            p0.Direction = ParameterDirection.Input;
            p0.DbType = DbType.Int32;
            p0.ParameterName = "p0";
            p0.Value = sequence;
            var p1 = command.CreateParameter();
            p1.Direction = ParameterDirection.Input;
            p1.DbType = DbType.Int32;
            p1.ParameterName = "p1";
            p1.Value = block;
            var p2 = command.CreateParameter();
            p2.Direction = ParameterDirection.Input;
            p2.DbType = DbType.DateTime;
            p2.ParameterName = "p2";
            // Becomes the row's UpdateTime in both the UPDATE and the MERGE.
            p2.Value = DateTime.UtcNow;
            // Output parameter filled by RETURNING ... INTO in the UPDATE, or by SELECT ... INTO
            // in the upsert block.
            var p3 = command.CreateParameter();
            p3.Direction = ParameterDirection.Output;
            p3.DbType = DbType.Int32;
            p3.ParameterName = "p3";
            // The add order matters because the SQL builders read these parameters by index 0 to
            // 3.
            command.Parameters.Add(p0);
            command.Parameters.Add(p1);
            command.Parameters.Add(p2);
            command.Parameters.Add(p3);
           
            try
            {
                object result = null;
                // A flagged id skips the UPDATE, so result stays null and the upsert path runs.
                var hasError = _errorSequence.TryGetValue(key, out var error) && error.Contains(sequence);
                await connection.OpenAsync(default);
                if (!hasError)
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = BuildUpdateCommand(dbContext, command.Parameters);
                    result =
                        await command
                            .ExecuteNonQueryAsync();
                    // ExecuteNonQuery gives the affected row count. Only when a row matched is
                    // result replaced with the returned Seq. A count of 0 falls through to the
                    // upsert.
                    if ((int)result > 0)
                    {
                        result = (int)p3.Value;
                    }
                }
                //In some cases the update cannot find the data
                if (result == null || (int)result <= 0)
                {
                    // Seeds from the entity's current maximum key so newly issued values start
                    // above ids that already exist.
                    var max = await TryGetCurrentMaxValue(type, connection, dbContext);
                    max = Math.Max(100, max); // always grab the starting value from 101
                    var p4 = command.CreateParameter();
                    p4.Direction = ParameterDirection.Input;
                    p4.DbType = DbType.Int32;
                    p4.ParameterName = "p4";
                    // Example: max 250 and block 10 give p4 = 260. A new row starts at Seq 260. An
                    // existing row whose Seq is 300 becomes 310, because the MERGE keeps the
                    // larger of p4 and the stored Seq plus the block.
                    p4.Value = max + block;
                    var p5 = command.CreateParameter();
                    p5.Direction = ParameterDirection.Input;
                    p5.DbType = DbType.Int32;
                    p5.ParameterName = "p5";
                    // Used only as the Version value when the MERGE inserts a new row. A matched
                    // row keeps its version plus one.
                    p5.Value = Int32.MinValue;
                    // These must land at indices 4 and 5, where BuildUpsertCommand reads them.
                    command.Parameters.Add(p4);
                    command.Parameters.Add(p5);

                    command.CommandType = CommandType.Text;
                    command.CommandText = BuildUpsertCommand(dbContext, command.Parameters);
                    await
                    command
                        .ExecuteNonQueryAsync();
                    // The PL/SQL block reads Seq back for id p0 after the merge, so p3 holds the
                    // final value on both the insert and the update branch.
                    result = (int)p3.Value;
                }
                if (hasError)
                {
                    // The flag is cleared after one upsert, so later calls for this id return to
                    // the plain UPDATE.
                    error?.Remove(sequence);
                }
                return (int)result;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Closes the connection that OpenAsync opened above, including when the command
                // throws.
                connection.Close();
            }
        }

       

        /// <summary>
        /// Picks a starting point for a new sequence row. With no type, it uses seconds elapsed
        /// since a fixed reference time. With a registered max handle for the type, it uses that
        /// handle. Otherwise it queries MAX of a single Int32 primary key, and falls back to 100
        /// for any other key shape.
        /// </summary>
        private async Task<int> TryGetCurrentMaxValue(Type type, IRelationalConnection connection, DbContext dbContext)
        {
            if (type != null)
            {
                // A delegate registered for the type takes priority over reading the table.
                var func = GeneratorMappingSource.FindMaxHandle(type);
                if (func != null)
                {
                    return await func.Invoke(dbContext);
                }
                else
                {
                    var entityType = dbContext.Model.FindEntityType(type.FullName);
                    var pk = entityType.FindPrimaryKey();
                    // Only a single-column Int32 key can be read with MAX. A composite or
                    // non-Int32 key goes to the fallback of 100.
                    if (pk.Properties.Count == 1 && pk.Properties[0].ClrType == typeof(Int32))
                    {
                        var command = RawSqlCommandBuilder.Build(BuildSelectCommand(entityType, pk.Properties[0]));
                        var parameters = new RelationalCommandParameterObject(connection, null, null, dbContext, null);
                        var result = await command.ExecuteScalarAsync(parameters);
                        // The scalar is converted only when it comes back as decimal. An empty
                        // table yields DBNull, which fails this check and returns 100.
                        if (result is decimal r)
                        {
                            return (int)r;
                        }
                    }

                    return 100;
                    
                }
                
            }
            else
            {
                return (int)(DateTime.UtcNow - new DateTime(2019, 1, 1)).TotalSeconds;
            }
        }

        /// <summary>
        /// Produces SELECT MAX(column) FROM the entity's table, with the schema-qualified name
        /// delimited by the helper.
        /// </summary>
        private string BuildSelectCommand(IEntityType entityType, IProperty property)
        {
            var helper = SqlGenerationHelper;
            var sb = new StringBuilder(256);
            sb.Append("SELECT MAX(")
                .Append(helper.DelimitIdentifier(property.GetColumnName()))
                .Append(") ")
                .Append(" FROM ")
                .Append(helper.DelimitIdentifier(entityType.GetTableName(), entityType.GetSchema()));
            return sb.ToString();
        }

        /// <summary>
        /// Builds an UPDATE that adds p1 to Seq, sets UpdateTime to p2 and increments Version for
        /// the row whose Id equals p0, then returns the new Seq into p3.
        /// </summary>
        private string BuildUpdateCommand(DbContext context, DbParameterCollection parameters)
        {
            var helper = SqlGenerationHelper;
            var sb = new StringBuilder(256);
            // The UniqueSequence entity must map properties named Id, Seq, Version and UpdateTime.
            // A missing name makes the dictionary indexer throw KeyNotFoundException.
            var entityType = context.Model.FindEntityType(typeof(UniqueSequence).FullName);
            var properties = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
            var seq = properties["Seq"];
            var version = properties["Version"];
            var updateTime = properties["UpdateTime"];

            var table = entityType.GetTableName();
            var schema = entityType.GetSchema();

            sb.Append("UPDATE ")
                .Append(helper.DelimitIdentifier(table, schema))
                .Append(" SET ")
                .Append(helper.DelimitIdentifier(seq.GetColumnName()))
                .Append(" = ")
                .Append(helper.DelimitIdentifier(seq.GetColumnName()))
                .Append(" + ")
                .Append(helper.GenerateParameterName(parameters[1].ParameterName))
                .Append(", ")
                .Append(helper.DelimitIdentifier(updateTime.GetColumnName()))
                .Append(" = ")
                .Append(helper.GenerateParameterName(parameters[2].ParameterName))
                .Append(", ")
                .Append(helper.DelimitIdentifier(version.GetColumnName()))
                .Append(" = ")
                .Append(helper.DelimitIdentifier(version.GetColumnName()))
                .Append(" + 1")
                .Append(" WHERE ")
                .Append(helper.DelimitIdentifier(properties["Id"].GetColumnName()))
                .Append(" = ")
                .Append(helper.GenerateParameterName(parameters[0].ParameterName))
                .Append(" RETURNING ")
                .Append(helper.DelimitIdentifier(seq.GetColumnName()))
                .Append(" INTO ")
                .Append(helper.GenerateParameterName(parameters[3].ParameterName));
            return sb.ToString();
        }

        /// <summary>
        /// Builds a PL/SQL block that merges a source row (Id p0, Seq p4, Version p5, UpdateTime
        /// p2) from dual into the sequence table. On a match it takes the larger of p4 and the
        /// stored Seq plus p1, and increments Version. With no match it inserts the source row. It
        /// then selects the resulting Seq into p3.
        /// </summary>
        private string BuildUpsertCommand(DbContext context, DbParameterCollection parameters)
        {
            var helper = SqlGenerationHelper;
            var sb = new StringBuilder(256);
            var entityType = context.Model.FindEntityType(typeof(UniqueSequence).FullName);
            var properties = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
            var id = properties["Id"];
            var seq = properties["Seq"];
            var version = properties["Version"];
            var updateTime = properties["UpdateTime"];

            var table = entityType.GetTableName();
            var schema = entityType.GetSchema();

            // Aliases for the target table and the source row. They are used to qualify the Id and
            // Seq columns on both sides of the ON clause and in the CASE.
            var t = "t";

            var s = "s";

            // The BEGIN ... END wrapper lets the MERGE and the SELECT INTO run as one command, so
            // p3 is filled in the same round trip.
            sb.Append("BEGIN ");
            sb.Append("MERGE INTO ")
                .Append(helper.DelimitIdentifier(table, schema))
                .Append(" ")
                .AppendLine(helper.DelimitIdentifier(t))
                .Append("USING (")
                .Append("SELECT ")
                .Append(helper.GenerateParameterName(parameters[0].ParameterName))
                .Append(" AS ")
                .Append(helper.DelimitIdentifier(id.GetColumnName()))
                .Append(',')
                .Append(helper.GenerateParameterName(parameters[4].ParameterName))
                .Append(" AS ")
                .Append(helper.DelimitIdentifier(seq.GetColumnName()))
                .Append(',')
                .Append(helper.GenerateParameterName(parameters[5].ParameterName))
                .Append(" AS ")
                .Append(helper.DelimitIdentifier(version.GetColumnName()))
                .Append(',')
                .Append(helper.GenerateParameterName(parameters[2].ParameterName))
                .Append(" AS ")
                .Append(helper.DelimitIdentifier(updateTime.GetColumnName()))
                .Append(" FROM dual ")
                .Append(") ")
                .AppendLine(helper.DelimitIdentifier(s))
                .Append("ON (")
                .Append(helper.DelimitIdentifier(id.GetColumnName(), t))
                .Append(" = ")
                .AppendLine(helper.DelimitIdentifier(id.GetColumnName(), s))
                .Append(" ) ")
                .AppendLine("WHEN MATCHED THEN")
                .Append("UPDATE SET ")
                .Append(helper.DelimitIdentifier(seq.GetColumnName(), t))
                .Append(" = ")
                .Append("(CASE WHEN ")
                .Append(helper.DelimitIdentifier(seq.GetColumnName(), s))
                .Append(" > ")
                .Append(helper.DelimitIdentifier(seq.GetColumnName(), t))
                .Append(" THEN ")
                .Append(helper.DelimitIdentifier(seq.GetColumnName(), s))
                .Append(" ELSE ")
                .Append(helper.DelimitIdentifier(seq.GetColumnName(), t))
                .Append(" + ")
                .Append(helper.GenerateParameterName(parameters[1].ParameterName))
                .Append(" END)")
                .Append(',')
                .Append(helper.DelimitIdentifier(version.GetColumnName(), t))
                .Append(" = ")
                .Append(helper.DelimitIdentifier(version.GetColumnName(), t))
                .Append(" + 1 ")
                .Append(',')
                .Append(helper.DelimitIdentifier(updateTime.GetColumnName(), t))
                .AppendLine(" = ")
                .Append(helper.GenerateParameterName(parameters[2].ParameterName))
                .AppendLine(" WHEN NOT MATCHED THEN ")
                .Append("INSERT(")
                .Append(helper.DelimitIdentifier(id.GetColumnName()))
                .Append(',')
                .Append(helper.DelimitIdentifier(seq.GetColumnName()))
                .Append(',')
                .Append(helper.DelimitIdentifier(version.GetColumnName()))
                .Append(',')
                .Append(helper.DelimitIdentifier(updateTime.GetColumnName()))
                .Append(')')
                .Append(" VALUES(")
                .Append(helper.DelimitIdentifier(id.GetColumnName(), s))
                .Append(',')
                .Append(helper.DelimitIdentifier(seq.GetColumnName(), s))
                .Append(',')
                .Append(helper.DelimitIdentifier(version.GetColumnName(), s))
                .Append(',')
                .Append(helper.DelimitIdentifier(updateTime.GetColumnName(), s))
                .AppendLine(")")
                .Append(';')
                .Append("SELECT ")
                .Append(helper.DelimitIdentifier(seq.GetColumnName()))
                .Append(" INTO ")
                .Append(helper.GenerateParameterName(parameters[3].ParameterName))
                .Append(" FROM ")
                .Append(helper.DelimitIdentifier(table, schema))
                .Append(" WHERE ")
                .Append(helper.DelimitIdentifier(id.GetColumnName()))
                .Append(" = ")
                .Append(helper.GenerateParameterName(parameters[0].ParameterName))
                .Append(";")
                .Append(" END;");

            return sb.ToString();
        }
    }
}
