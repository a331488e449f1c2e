using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Postgre.ValueGeneration
{
    /// <summary>
    /// Hands out blocks of unique integers per sequence row, starting above the highest existing
    /// key and skipping sequence rows that earlier hit duplicate-key failures.
    /// </summary>
    internal class SequenceValueGeneratorFactoryDependencies: ISequenceValueGeneratorFactoryDependencies
    {
        /// <summary>
        /// Per key, the sequence ids whose last block led to a duplicate key; keys compare
        /// case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, HashSet<int>> _errorSequence;
        private string _updateCommand;
        private string _upsertCommand;

        public SequenceValueGeneratorFactoryDependencies(ISqlGenerationHelper sqlGenerationHelper, IRawSqlCommandBuilder rawSqlCommandBuilder,
            IEntityValueGeneratorMappingSource generatorMappingSource)
        {
            SqlGenerationHelper = sqlGenerationHelper;
            RawSqlCommandBuilder = rawSqlCommandBuilder;
            GeneratorMappingSource = generatorMappingSource;
            _errorSequence = new ConcurrentDictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        }

        private ISqlGenerationHelper SqlGenerationHelper { get; }
        private IRawSqlCommandBuilder RawSqlCommandBuilder { get; }
        public IEntityValueGeneratorMappingSource GeneratorMappingSource { get; }


        /// <summary>
        /// Records sequences to be re-seeded on their next request; a null exception means success
        /// and records nothing.
        /// </summary>
        public void MarkErrorSequence(string key, IReadOnlyCollection<int> sequences, Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            // Any DbUpdateException counts, as does a unique-violation (SQLSTATE 23505) wrapped as
            // the inner exception.
            if (exception is DbUpdateException || exception.InnerException is PostgresException {SqlState: "23505"})
            {
                // New keys get a copy of the collection; existing keys have the ids merged into
                // their current set.
                _errorSequence.AddOrUpdate(key, new HashSet<int>(sequences), (uuid, oldValue) =>
                {
                    foreach (var sequence in sequences)
                    {
                        oldValue.Add(sequence);
                    }

                    return oldValue;
                });
            }
        }

        /// <summary>
        /// Returns the new upper bound of the block, so the caller's block is value - block + 1
        /// through value.
        /// </summary>
        public async Task<int> NextSequenceValue(int sequence, int block, Type type, string key, IRelationalConnection connection, DbContext dbContext)
        {
            // Placeholders {0}, {1} and {2} in the update command map to these three values in
            // this order.
            var parameters = new List<object> { 
                sequence, block, DateTime.UtcNow
            };
            // The command text is built once from the model and reused for later calls.
            RawSqlCommand cmd = RawSqlCommandBuilder.Build(_updateCommand ??= BuildUpdateCommand(dbContext), parameters);
            bool errorSequence = _errorSequence.TryGetValue(key, out HashSet<int> sequences) && sequences.Contains(sequence);
            try {
                await connection.OpenAsync(default, false);
                object value = null;
                // A flagged sequence skips the plain increment and goes straight to re-seeding
                // from the current maximum key.
                if (!errorSequence)
                {
                    var context = new RelationalCommandParameterObject(connection, cmd.ParameterValues, null, dbContext, null);
                    value = await cmd.RelationalCommand.ExecuteScalarAsync(context);
                }

                // Null here means either the row did not exist yet or the sequence was flagged.
                if (value == null)
                {
                    int startValue = await TryGetCurrentMaxValue(type, connection, dbContext);
                    // The floor is 100; with an existing maximum of 40 and a block of 10, the row
                    // is seeded at 110.
                    startValue = Math.Max(100, startValue);

                    parameters.Clear();
                    parameters.Add(sequence);
                    parameters.Add(startValue + block);
                    // Placeholders for the upsert: {0} id, {1} seed, {2} version, {3} update time,
                    // {4} block.
                    parameters.Add(int.MinValue);
                    parameters.Add(DateTime.UtcNow);
                    parameters.Add(block);
                    RawSqlCommand cmd2 = RawSqlCommandBuilder.Build(_upsertCommand ??= BuildUpsertCommand(dbContext), parameters);
                    var context2 = new RelationalCommandParameterObject(connection, cmd2.ParameterValues, null, dbContext, null);

                    value = await cmd2.RelationalCommand.ExecuteScalarAsync(context2);
                }
                // The flag is cleared only once a new value was obtained, so a throwing call
                // leaves it set for the next try.
                if (errorSequence)
                {
                    sequences?.Remove(sequence);
                }
                return (int) value;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Closed on every path, including failures.
                connection.Close();
            }
        }

		/// <summary>
		/// Finds the value to seed a sequence from: a registered handle wins, then MAX of a single
		/// int primary key, else 100.
		/// </summary>
		private async Task<int> TryGetCurrentMaxValue(Type type, IRelationalConnection connection, DbContext dbContext)
		{
			if (type != null)
            {
                var handle = GeneratorMappingSource.FindMaxHandle(type);
                if (handle != null) {
                    return await handle(dbContext);
                }

                var entityType = dbContext.Model.FindEntityType(type.FullName);
				var pk = entityType.FindPrimaryKey();
				if (pk.Properties.Count == 1 && pk.Properties[0].ClrType == typeof(int))
				{
					var cmd = RawSqlCommandBuilder.Build(BuildSelectCommand(entityType, pk.Properties[0]));
                    var context = new RelationalCommandParameterObject(connection, null, null, dbContext, null);
                    var value = await cmd.ExecuteScalarAsync(context);

					// MAX over an empty table yields DBNull, which is not an int, so the fallback
					// of 100 applies.
					if (value is int index)
					{
						return index;
					}
				}

				return 100;
			}
            else {
                // Without an entity type, seconds elapsed since 2019-01-01 UTC give a seed that
                // grows over time.
                return (int)(DateTime.UtcNow - new DateTime(2019,1,1, 0,0,0, 0)).TotalSeconds;
            }
		}

        private string BuildSelectCommand(IEntityType entityType, IProperty property) {
            var helper = SqlGenerationHelper;
			var sb = new StringBuilder(256);
			sb.Append("SELECT MAX(").Append(helper.DelimitIdentifier(property.GetColumnName()))
				.Append(") ")
			  .Append(" FROM ")
			  .Append(helper.DelimitIdentifier(entityType.GetTableName(), entityType.GetSchema()));

			return sb.ToString();
        }

        /// <summary>
        /// Increments Seq by the block, bumps Version and sets UpdateTime in one transaction, then
        /// reads back Seq; no row means a null result.
        /// </summary>
        private string BuildUpdateCommand(DbContext context) {
            var helper = SqlGenerationHelper;
			var sb = new StringBuilder(256);
            var entityType = context.Model.FindEntityType(typeof(UniqueSequence).FullName!);
            var propertyMap = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
            var tableName = entityType.GetTableName();
            var tableSchema = entityType.GetSchema();

			sb.AppendLine("BEGIN TRANSACTION;")
              .Append("UPDATE ").Append(helper.DelimitIdentifier(tableName, tableSchema))
			  .Append(" SET ").Append(helper.DelimitIdentifier(propertyMap["Seq"].GetColumnName()))
				  .Append(" = ").Append(helper.DelimitIdentifier(propertyMap["Seq"].GetColumnName())).Append(" + {1}")
				  .Append(',').Append(helper.DelimitIdentifier(propertyMap["Version"].GetColumnName())).Append(" = ")
				  .Append(helper.DelimitIdentifier(propertyMap["Version"].GetColumnName())).Append(" + 1")
				  .Append(',').Append(helper.DelimitIdentifier(propertyMap["UpdateTime"].GetColumnName()))
				  .Append(" = {2}")
			  .Append(" WHERE ").Append(helper.DelimitIdentifier(propertyMap["Id"].GetColumnName()))
				  .Append(" = {0}")
				  .Append(helper.StatementTerminator).AppendLine()
              .Append("SELECT ").Append(helper.DelimitIdentifier(propertyMap["Seq"].GetColumnName()))
              .Append(" FROM ").Append(helper.DelimitIdentifier(tableName, tableSchema))
              .Append(" WHERE ").Append(helper.DelimitIdentifier(propertyMap["Id"].GetColumnName()))
              .Append(" = {0}")
              .AppendLine(helper.StatementTerminator)
			  .Append("COMMIT;");

			return sb.ToString();
        }

        /// <summary>
        /// Inserts the row with the seed, or on an existing id sets Seq to the larger of Seq plus
        /// the block and the seed; in both cases the resulting Seq is returned.
        /// </summary>
        private string BuildUpsertCommand(DbContext context) {
            var helper = SqlGenerationHelper;
			var sb = new StringBuilder(256);
            var entityType = context.Model.FindEntityType(typeof(UniqueSequence).FullName!);
            var propertyMap = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
            var idProperty = propertyMap["Id"];
            var seqProperty = propertyMap["Seq"];
            var versionProperty = propertyMap["Version"];
            var updateTimeProperty = propertyMap["UpdateTime"];
            var tableName = entityType.GetTableName();
            var tableSchema = entityType.GetSchema();
            
			sb.Append("INSERT INTO ")
              .Append(helper.DelimitIdentifier(tableName, tableSchema))
              .Append("( ")
              .Append(helper.DelimitIdentifier(idProperty.GetColumnName()))
              .Append(',')
              .Append(helper.DelimitIdentifier(seqProperty.GetColumnName()))
              .Append(',')
              .Append(helper.DelimitIdentifier(versionProperty.GetColumnName()))
              .Append(',')
              .Append(helper.DelimitIdentifier(updateTimeProperty.GetColumnName()))
              .Append(") ")
              .Append(" VALUES ")
              .Append("( ")
              .Append("{0},{1},{2},{3}")
              .Append(") ")
              .Append(" ON CONFLICT ")
              .Append("(")
              .Append(helper.DelimitIdentifier(idProperty.GetColumnName()))
              .Append(")")
              .Append(" DO UPDATE ")
              .Append(" SET ")
              .Append(helper.DelimitIdentifier(seqProperty.GetColumnName()))
              .Append("=GREATEST(")
              .Append(helper.DelimitIdentifier(seqProperty.GetColumnName(), tableName))
              .Append("+{4}, {1})")
              .Append(",")
              .Append(helper.DelimitIdentifier(updateTimeProperty.GetColumnName()))
              .Append("= {3} ,")
              .Append(helper.DelimitIdentifier(versionProperty.GetColumnName()))
              .Append("=")
              .Append(helper.DelimitIdentifier(versionProperty.GetColumnName(), tableName))
              .Append("+1")
              .Append(" WHERE ")
              .Append(helper.DelimitIdentifier(idProperty.GetColumnName(), tableName))
              .Append("= {0}")
              .Append(" RETURNING ")
              .Append(helper.DelimitIdentifier(seqProperty.GetColumnName(), tableName))
              .AppendLine(helper.StatementTerminator);
			return sb.ToString();
        }
    }
}
