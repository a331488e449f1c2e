/*
 * Hands out blocks of sequence numbers kept as rows of the UniqueSequence table, one row per
 * sequence id. NextSequenceValue first runs a cached UPDATE that adds the block size to the row's
 * Seq and reads it back. When no row comes back, or the sequence was flagged by MarkErrorSequence
 * after a duplicate-key failure, it runs an upsert instead. The upsert starts from the current
 * maximum of the entity's key, or at least 100. The flagged ids are kept per key and cleared once
 * a value has been handed out again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.MySql.ValueGeneration
{
    class SequenceValueGeneratorFactoryDependencies : Interfaces.ISequenceValueGeneratorFactoryDependencies
    {
        /// <summary>
        /// Both SQL texts are built from the model of the first DbContext that needs them and
        /// reused for all later calls.
        /// </summary>
        string _updateCommand;
        string _upsertCommand;
        /// <summary>
        /// Maps a key to sequence ids whose last values caused a save failure; key lookup ignores
        /// case.
        /// </summary>
        readonly ConcurrentDictionary<string, HashSet<int>> _errorSequence;
        public SequenceValueGeneratorFactoryDependencies(
            ISqlGenerationHelper sqlGenerationHelper,
            IRawSqlCommandBuilder rawSqlCommandBuilder,
            Interfaces.IEntityValueGeneratorMappingSource generatorMappingSource)
        {
            SqlGenerationHelper = sqlGenerationHelper;
            RawSqlCommandBuilder = rawSqlCommandBuilder;
            this.GeneratorMappingSource = generatorMappingSource;
            this._errorSequence = new ConcurrentDictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        }

        ISqlGenerationHelper SqlGenerationHelper { get; }

        IRawSqlCommandBuilder RawSqlCommandBuilder { get; }

        public Interfaces.IEntityValueGeneratorMappingSource GeneratorMappingSource { get; }

        /// <summary>
        /// Does nothing for a null exception or for other kinds of failure. The listed sequences
        /// are merged into any set already stored for the key, so repeated failures add to one set.
        /// </summary>
        public void MarkErrorSequence(string key, IReadOnlyCollection<int> sequences, Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            // Matches either a DbUpdateException itself or an inner MySqlException whose Number is
            // 1062.
            if (exception is DbUpdateException || exception.InnerException is global::MySql.Data.MySqlClient.MySqlException e && e.Number == 1062)
            {
                this._errorSequence.AddOrUpdate(key, new HashSet<int>(sequences), (uuid, oldValue) =>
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
        /// Returns the Seq value read back after the block is reserved. For example, with sequence
        /// 5 and block 10, a row holding 40 becomes 50 and 50 is returned.
        /// </summary>
        public async Task<int> NextSequenceValue(int sequence, int block, System.Type type, string key, IRelationalConnection connection, DbContext dbContext)
        {
            var selectParams = new List<object>();
            selectParams.Add(sequence);
            selectParams.Add(block);
            // Order matters: these fill the placeholders {0} Id, {1} block and {2} UpdateTime in
            // the update text.
            selectParams.Add(DateTime.UtcNow);

            var selectCommand = RawSqlCommandBuilder.Build(this._updateCommand ?? (this._updateCommand = this.BuildUpdateCommand(dbContext)), selectParams);
            try
            {
                object identity = null;
                // A flagged sequence skips the UPDATE entirely, so its next value is taken again
                // from the entity table's current maximum.
                var haveError = this._errorSequence.TryGetValue(key, out var x) && x.Contains(sequence);

                // Opened here and closed in the finally block, whether the commands succeed or
                // throw.
                await connection.OpenAsync(cancellationToken: default, errorsExpected: false);

                if (!haveError)
                {
                    var selectParameters = new RelationalCommandParameterObject(
                        connection,
                        selectCommand.ParameterValues,
                        null,
                        dbContext,
                        null
                    );
                    // The scalar comes from the trailing SELECT, because START TRANSACTION and
                    // UPDATE return no rows. When no row has this Id, the result is null.
                    identity = await selectCommand.RelationalCommand.ExecuteScalarAsync(selectParameters, default);
                }

                if (identity == null)
                {
                    var baseSeq = await TryGetCurrentMaxValue(type, connection, dbContext);
                    // Sets a floor of 100. If the table's maximum is 250, baseSeq stays 250; if it
                    // is 30, it becomes 100.
                    baseSeq = Math.Max(100, baseSeq);

                    // The list is refilled for the upsert placeholders: {0} Id, {1} Seq, {2}
                    // Version, {3} UpdateTime and {4} block.
                    selectParams.Clear();
                    selectParams.Add(sequence);
                    // A new row starts at baseSeq plus one block. With baseSeq 250 and block 10,
                    // Seq is inserted as 260.
                    selectParams.Add(baseSeq + block);
                    selectParams.Add(Int32.MinValue);
                    selectParams.Add(DateTime.UtcNow);
                    selectParams.Add(block);

                    var insertCommand = RawSqlCommandBuilder.Build(this._upsertCommand ?? (this._upsertCommand = this.BuildUpsertCommand(dbContext)), selectParams);

                    var insertParameters = new RelationalCommandParameterObject(
                        connection,
                        insertCommand.ParameterValues,
                        null,
                        dbContext,
                        null
                    );

                    identity = await insertCommand.RelationalCommand.ExecuteScalarAsync(insertParameters, default);
                }

                // Only reached after a value has been obtained, so the flag is cleared only when
                // the new value exists. x is non-null here because haveError needed the lookup to
                // succeed.
                if (haveError)
                {
                    x?.Remove(sequence);
                }

                // The cast assumes the scalar is an int; any other type, or null, throws here.
                return (int)identity;
            }
            catch
            {
                throw;
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Looks for a starting point in three steps. First it tries a delegate registered for the
        /// CLR type. Next, for a single int primary key, it queries MAX of that column. Otherwise
        /// it uses 100. With no type at all, it uses the seconds elapsed since a fixed point in
        /// time.
        /// </summary>
        async Task<int> TryGetCurrentMaxValue(System.Type type, IRelationalConnection connection, DbContext dbContext)
        {
            if (type != null)
            {
                var selectHandle = GeneratorMappingSource.FindMaxHandle(type);
                if (selectHandle != null)
                {
                    return await selectHandle(dbContext);
                }

                // The entity type is looked up by the CLR type's full name in the context's model.
                var entityType = dbContext.Model.FindEntityType(type.FullName);
                var key = entityType.FindPrimaryKey();
                if (key.Properties.Count == 1 && key.Properties[0].ClrType == typeof(int))
                {
                    var selectCommand = RawSqlCommandBuilder.Build(this.BuildSelectCommand(entityType, key.Properties[0]));
                    var selectParameters = new RelationalCommandParameterObject(
                        connection,
                        null,
                        null,
                        dbContext,
                        null
                    );

                    // MAX over an empty table yields a database NULL rather than an int. In that
                    // case the pattern fails and the method falls through to 100.
                    if (await selectCommand.ExecuteScalarAsync(selectParameters) is int number)
                    {
                        return number;
                    }
                }

                return 100;
            }

            return (int)((DateTime.UtcNow - new DateTime(2019, 1, 1, 0, 0, 0)).TotalSeconds);
        }

        /// <summary>
        /// Produces "SELECT MAX(column) FROM table", with the table qualified by schema, using the
        /// provider's identifier quoting.
        /// </summary>
        string BuildSelectCommand(IEntityType entityType, IProperty property)
        {
            var sqlHelper = this.SqlGenerationHelper;
            var stringBuilder = new StringBuilder(256);
            stringBuilder
                .Append("SELECT MAX(")
                .Append(sqlHelper.DelimitIdentifier(property.GetColumnName()))
                .Append(") ")
                .Append(" FROM ")
                .Append(sqlHelper.DelimitIdentifier(entityType.GetTableName(), entityType.GetSchema()));


            return stringBuilder.ToString();
        }

        /// <summary>
        /// Requires the UniqueSequence entity to have properties named Id, Seq, Version and
        /// UpdateTime. Otherwise the dictionary lookups throw KeyNotFoundException. The UPDATE and
        /// the read-back share one transaction, so the value read is the one just written.
        /// </summary>
        string BuildUpdateCommand(DbContext context)
        {
            var sqlHelper = this.SqlGenerationHelper;
            var stringBuilder = new StringBuilder(256);
            var entityType = context.Model.FindEntityType(typeof(UniqueSequence).FullName);
            var items = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
            string tableName = entityType.GetTableName(), schema = entityType.GetSchema();

            stringBuilder
                .AppendLine("START TRANSACTION;")
                .Append("UPDATE ")
                .Append(sqlHelper.DelimitIdentifier(tableName, schema))
                .Append(" SET ")
                .Append(sqlHelper.DelimitIdentifier(items["Seq"].GetColumnName()))
                .Append(" = ")
                .Append(sqlHelper.DelimitIdentifier(items["Seq"].GetColumnName()))
                .Append(" + {1}")
                .Append(',')
                .Append(sqlHelper.DelimitIdentifier(items["Version"].GetColumnName()))
                .Append(" = ")
                .Append(sqlHelper.DelimitIdentifier(items["Version"].GetColumnName()))
                .Append(" + 1")
                .Append(',')
                .Append(sqlHelper.DelimitIdentifier(items["UpdateTime"].GetColumnName()))
                .Append(" = {2}")
                .Append(" WHERE ")
                .Append(sqlHelper.DelimitIdentifier(items["Id"].GetColumnName()))
                .Append(" = {0}")
                .Append(sqlHelper.StatementTerminator)
                .AppendLine()
                .Append("SELECT ")
                .Append(sqlHelper.DelimitIdentifier(items["Seq"].GetColumnName()))
                .Append(" FROM ")
                .Append(sqlHelper.DelimitIdentifier(tableName, schema))
                .Append(" WHERE ")
                .Append(sqlHelper.DelimitIdentifier(items["Id"].GetColumnName()))
                .Append(" = {0}")
                .AppendLine(sqlHelper.StatementTerminator)
                .Append("COMMIT;");

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Uses the same UniqueSequence property names as BuildUpdateCommand and wraps the INSERT
        /// and read-back in one transaction.
        /// </summary>
        string BuildUpsertCommand(DbContext context)
        {
            var sqlHelper = this.SqlGenerationHelper;
            var stringBuilder = new StringBuilder(256);
            var entityType = context.Model.FindEntityType(typeof(UniqueSequence).FullName);
            var items = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
            var idProperty = items["Id"];
            var seqProperty = items["Seq"];
            var versionProperty = items["Version"];
            var updateTimeProperty = items["UpdateTime"];

            string tableName = entityType.GetTableName(), schema = entityType.GetSchema();

            // On a duplicate Id, Seq takes the inserted value when that is larger; otherwise it
            // grows by block ({4}). For example, with an existing Seq of 300, an inserted 260 and
            // block 10, Seq becomes 310. Version is incremented and UpdateTime takes {3}; the
            // inserted Version {2} only applies to a new row.
            stringBuilder
                .AppendLine("START TRANSACTION;")
                .Append("INSERT INTO ")
                .Append(sqlHelper.DelimitIdentifier(tableName, schema))
                .Append("( ")
                .Append(sqlHelper.DelimitIdentifier(idProperty.GetColumnName()))
                .Append(',')
                .Append(sqlHelper.DelimitIdentifier(seqProperty.GetColumnName()))
                .Append(',')
                .Append(sqlHelper.DelimitIdentifier(versionProperty.GetColumnName()))
                .Append(',')
                .Append(sqlHelper.DelimitIdentifier(updateTimeProperty.GetColumnName()))
                .Append(") ")
                .Append(" VALUES ")
                .Append("( ")
                .Append("{0},{1},{2},{3}")
                .Append(") ")
                .Append("ON DUPLICATE KEY UPDATE ")

                .Append(sqlHelper.DelimitIdentifier(seqProperty.GetColumnName()))
                .Append(" = ")
                .Append("(CASE WHEN ")
                .Append(" VALUES(" + sqlHelper.DelimitIdentifier(seqProperty.GetColumnName()) + ")")
                .Append(" > ")
                .Append(sqlHelper.DelimitIdentifier(seqProperty.GetColumnName()))
                .Append(" THEN ")

                .Append(" VALUES(" + sqlHelper.DelimitIdentifier(seqProperty.GetColumnName()) + ")")


                .Append(" ELSE ")
                .Append(sqlHelper.DelimitIdentifier(seqProperty.GetColumnName()))
                .Append(" + {4} END)")

                .Append(',')
                .Append(sqlHelper.DelimitIdentifier(versionProperty.GetColumnName()))
                .Append(" = ")
                .Append(sqlHelper.DelimitIdentifier(versionProperty.GetColumnName()))
                .Append(" + 1")
                .Append(',')
                .Append(sqlHelper.DelimitIdentifier(updateTimeProperty.GetColumnName()))
                .AppendLine(" = {3}")
                .Append(sqlHelper.StatementTerminator)
                .AppendLine()
                .Append("SELECT ")
                .Append(sqlHelper.DelimitIdentifier(seqProperty.GetColumnName()))
                .Append(" FROM ")
                .Append(sqlHelper.DelimitIdentifier(tableName, schema))
                .Append(" WHERE ")
                .Append(sqlHelper.DelimitIdentifier(idProperty.GetColumnName()))
                .Append(" = {0}")
                .AppendLine(sqlHelper.StatementTerminator)
                .Append("COMMIT;");

            return stringBuilder.ToString();
        }
    }
}
