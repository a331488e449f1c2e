/*
 * Creates templates and their sheets and fields, and applies sheet changes to the database schema.
 * AddTemplate and UpdateSheetFields give each new entity a generated id and a sequence number.
 * They fill in table and column names from the builder's name generator, then register the
 * entities through Add, AddAsync and AddRange. UpdateTemplateTable turns a sheet's RowState into
 * migration operations and sorts them into groups. It runs them in a fixed order: key and unique
 * drops, then column changes, then an UPDATE that fills new columns with defaults, then checked
 * operations one at a time. CheckDataTableConstraint runs the primary and unique checks over a
 * list of sheets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        /// <summary>
        /// Merges input rows into the stored Type 1 rows of one owner. A row matched by Id has only
        /// State and Value marked modified, and only when they differ. An input with Id 0 and a
        /// non-empty Value becomes a new row. Any other input, such as an unmatched non-zero Id or
        /// an empty Value, is ignored. Stored rows missing from the input are left as they are.
        /// </summary>
        public async Task UpdateTemplateMutablesAsync(int id, IList<MutableNameEntity> entities)
        {
            List<MutableNameEntity> addList = new List<MutableNameEntity>();
            // Matching below searches only this set, so an Id that belongs to another owner or
            // another Type counts as unmatched.
            var mutables = await GetEntityListAsync<MutableNameEntity>(e => e.Owner == id && e.Type == 1);
            foreach (var input in entities)
            {
                var entity = mutables.FirstOrDefault(e => e.Id == input.Id);
                if (entity != null)
                {
                    // Marking single properties on the tracked entry limits the later update to
                    // the columns that actually changed.
                    EntityEntry<MutableNameEntity> entry = Entry(entity);
                    if (entity.State != input.State)
                    {
                        entity.State = input.State;
                        entry.Property(t => t.State).IsModified = true;
                    }

                    if (entity.Value != input.Value)
                    {
                        entity.Value = input.Value;
                        entry.Property(t => t.Value).IsModified = true;
                    }
                }
                else if (input.Id == 0 && !string.IsNullOrEmpty(input.Value))
                {
                    // Owner and Type are forced to the values of the query above, so the new rows
                    // belong to the set that is read next time.
                    input.Owner = id;
                    input.Type = 1;
                    addList.Add(input);
                }
            }

            if (addList.Any())
            {
                // A single generator sized to the batch supplies every id before AddRange, so the
                // entities are registered with their keys already set.
                IValueGenerator<int> generator = CreateGenerator<MutableNameEntity>(addList.Count);
                foreach (var entity in addList)
                {
                    entity.Id = await generator.NextAsync();
                }

                AddRange(addList);
            }
        }

        /// <summary>
        /// Returns null when no sheet has the Id.
        /// </summary>
        public async Task<DataSheetEntity> GetTemplateSheetsById(int id)
        {
            return await CurrentContext.Set<DataSheetEntity>()
                .Where(e => e.Id == id)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Returns null when no field has the Id.
        /// </summary>
        public async Task<DataFieldEntity> GetTemplateFieldsById(int id)
        {
            return await CurrentContext.Set<DataFieldEntity>()
                .Where(e => e.Id == id)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Sets up a new template: generated ids, the master sheet and its fields, a file record, a
        /// default query action and permissions.
        /// </summary>
        public async Task AddTemplate(TemplateEntity entity, ITemplateBuilder builder)
        {
            IValueGenerator<int> generator = CreateGenerator<TemplateEntity>(1);
            entity.Id = await generator.NextAsync();
            // Seq is one more than the highest Seq under the same Owner. For existing values 0, 1
            // and 4 the new Seq is 5. With no rows, MaxAsync gives null, which becomes -1 and then
            // 0.
            entity.Seq = (await CurrentContext.Set<TemplateEntity>().Where(e => e.Owner == entity.Owner)
                             .MaxAsync(e => (int?)e.Seq) ?? -1) + 1;

            builder.BuildMaster(entity);
            IObjectNameGenerator nameGenerator = builder.NameGeneratorFactory.CreateObjectNameGenerator();

            // BuildMaster must leave exactly one child; Single throws on zero or on several.
            var masterSheet = entity.Children.Single();
            generator = CreateGenerator<DataSheetEntity>(1);
            masterSheet.Owner = entity.Id;
            masterSheet.Id = await generator.NextAsync();
            // The table name and the normalized name get the same generated value.
            masterSheet.TableName = masterSheet.NormalizedName = nameGenerator.GenerateNormalizedTableName(masterSheet);
            masterSheet.RowState = (int)DataRowState.Added;

            var fieldCount = masterSheet.Children?.Count ?? 0;
            if (fieldCount > 0)
            {
                int seq = 0;
                IValueGenerator<int> fieldGenerator = CreateGenerator<DataFieldEntity>(fieldCount);
                // All is used only to visit the fields; the lambda returns true, so no element
                // stops the walk. Fields are numbered 1, 2, 3 in list order.
                masterSheet.Children.All(e =>
                {
                    // This loop takes ids with the synchronous Next, while the rest of the file
                    // uses NextAsync.
                    e.Id = fieldGenerator.Next();
                    e.Owner = masterSheet.Id;
                    e.Seq = ++seq;
                    e.RowState = (int)DataRowState.Added;
                    return true;
                });
                AddRange(masterSheet.Children);
            }

            // The file record reuses the template's Id and starts as an empty JSON object.
            var fileEntity = new TemplateFileEntity()
            {
                Id = entity.Id,
                TemplateJson = "{}"
            };
            // The Id of 0 is only a placeholder until the generated id is assigned two lines
            // below.
            var queryAction = new TemplateActionEntity()
            {
                Id = 0, Owner = entity.Id, State = true, Reserve = true, Name = "查询", Alias = "查询",
                ApplyTiming = (int)TemplateActionTimings.AfterQuery, Seq = 0, Position = (int)TemplateActionPositions.EmbedList
            };
            generator = CreateGenerator<TemplateActionEntity>(1);
            queryAction.Id = await generator.NextAsync();


            // The template, master sheet, file and action are registered in this order, followed
            // by the permission rows for the new id.
            Add(entity);
            Add(masterSheet);
            Add(fileEntity);
            Add(queryAction);
            await CreateTemplatePermissionAsync(entity.Id);


            // Children is replaced with a new list that holds only the master sheet, after
            // everything has been registered.
            entity.Children = new List<DataSheetEntity>(new []{masterSheet});
        }

        public async Task<int> UpdateTemplateTable(DataSheetEntity entity)
        {
            var operations = new List<MigrationOperation>();
            // Any other state, such as Unchanged, adds no operations; all groups stay empty and
            // the method returns 0.
            switch ((DataRowState)entity.RowState)
            {
                case DataRowState.Added:
                    _operationBuilder.CreateTable(entity, operations);
                    break;
                case DataRowState.Deleted:
                    _operationBuilder.DeleteTable(entity, operations);
                    break;
                case DataRowState.Modified:
                    _operationBuilder.AlterTable(entity, operations);
                    break;
                default:
                    break;
            }

            int result = 0;
            DbContext dbContext = DbContextProvider.Context;
            IMigrationCommandExecutor executor = dbContext.GetService<IMigrationCommandExecutor>();
            IMigrationsSqlGenerator sqlGenerator = DbContextProvider.MigrationsSqlGenerator;
            IRelationalConnection connection = dbContext.GetService<IRelationalConnection>();
            List<MigrationOperation> columnOperation = new List<MigrationOperation>();

            List<MigrationOperation> tableOperation = new List<MigrationOperation>();
            List<AddCheckedOperation> checkdOperation = new List<AddCheckedOperation>();
            List<AddColumnOperation> addOperation = new List<AddColumnOperation>();

            // Sorts the operations into groups. Primary key and unique constraint drops form one
            // group, and checked operations form another. Everything else is a column operation;
            // added columns are also kept in a separate list for the default-value update.
            for (int i = 0; i < operations.Count; i++)
            {
                MigrationOperation operacion = operations[i];
                if (operacion is DropPrimaryKeyOperation || operacion is DropUniqueConstraintOperation)
                {
                    tableOperation.Add(operacion);
                }
                else if (operacion is AddCheckedOperation addCheckedOperation)
                {
                    checkdOperation.Add(addCheckedOperation);
                }
                else
                {
                    columnOperation.Add(operacion);
                    if (operacion is AddColumnOperation addColumnOperation)
                    {
                        addOperation.Add(addColumnOperation);
                    }
                }
            }

            // Each drop command runs on its own. A failure is logged with its SQL and skipped, so
            // the remaining drops and all later groups still run.
            if (tableOperation.Any())
            {
                foreach (var command in sqlGenerator.Generate(tableOperation))
                {
                    try
                    {
                        await command.ExecuteNonQueryAsync(connection);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, command.CommandText);
                    }
                }
            }

            // Column operations run as one batch through the migration executor. An exception here
            // is not caught, so the update and the checked operations below do not run.
            if (columnOperation.Any())
            {
                IReadOnlyList<MigrationCommand> cmds = sqlGenerator.Generate(columnOperation);
                await executor.ExecuteNonQueryAsync(cmds, connection);
                // The result counts every operation, including drops and checked ones, but stays 0
                // when there is no column operation.
                result = operations.Count;
            }

            // Builds a single UPDATE with no WHERE clause that sets each newly added column to its
            // type default on every existing row.
            if (addOperation.Any())
            {
                var factory = dbContext.GetService<IRelationalCommandBuilderFactory>();
                var nameGeneratorFactory = dbContext.GetService<INameGeneratorFactory>();
                var helper = dbContext.GetService<ISqlGenerationHelper>();
                var parameterNameGenerator = nameGeneratorFactory.CreateParameterNameGenerator();

                var builder = factory.Create();
                List<string> builders = new List<string>();
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                foreach (AddColumnOperation op in addOperation)
                {
                    string parameterName = parameterNameGenerator.GenerateNext();
                    // Each added column contributes one 'column = parameter' pair; the pairs are
                    // joined with commas after SET.
                    builders.Add($"{helper.DelimitIdentifier(op.Name)} = {helper.GenerateParameterName(parameterName)}");
                    (DbType type, var value) = GetDefaultValueOfField(op);
                    builder.AddParameter(new RawExpressionParameter(parameterName, type, value));
                    // The dictionary uses the same generated names as the command parameters, so
                    // the values are bound when the command runs.
                    parameters.Add(parameterName, value);
                }

                builder.Append("UPDATE ")
                    .Append(helper.DelimitIdentifier(entity.TableName))
                    .Append(" SET ")
                    .Append(string.Join(",", builders));
                var connection1 = dbContext.GetService<IRelationalConnection>();
                var diagnostics = dbContext.GetService<IDiagnosticsLogger<DbLoggerCategory.Database.Command>>();
                var parameterObject = new RelationalCommandParameterObject(connection1, parameters, null, dbContext, diagnostics);
                await builder.Build().ExecuteNonQueryAsync(parameterObject);
            }
            
            // Checked operations run one by one after the column changes and the update. When one
            // fails, the first command's SQL is logged and its failed event is raised. The loop
            // then goes on to the next operation.
            if (checkdOperation.Any())
            {
                foreach (var checkdOp in checkdOperation)
                {
                    IReadOnlyList<MigrationCommand> commands = sqlGenerator.Generate(new[]{checkdOp.Operation});
                    try
                    {
                        await executor.ExecuteNonQueryAsync(commands, connection);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, commands.FirstOrDefault()?.CommandText);
                        checkdOp.RaiseFailedEvent();
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Chooses a parameter type and default from the column's CLR type. A string column gets an
        /// empty string, and a decimal column gets Int32 0. A DateTime column gets 1900-01-01. Any
        /// other type, including int, falls back to an empty string.
        /// </summary>
        static (DbType, object) GetDefaultValueOfField(ColumnOperation field)
        {
            if (field.ClrType == typeof(string)) return (DbType.String, string.Empty);
            if (field.ClrType == typeof(decimal)) return (DbType.Int32, 0);
            if (field.ClrType == typeof(DateTime)) return (DbType.DateTime, DateTime.Parse("1900-01-01"));
            return (DbType.String, string.Empty);
        }
        
        /// <summary>
        /// Does the same mapping as above, keyed by the field's BaseType instead of a CLR type.
        /// </summary>
        static (DbType, object) GetDefaultValueOfField(DataFieldEntity field)
        {
            switch ((TemplateFiledType)field.BaseType)
            {
                case TemplateFiledType.Char:
                case TemplateFiledType.Symbol:
                case TemplateFiledType.Text:
                    return (DbType.String, string.Empty);
                case TemplateFiledType.Decimal:
                    return (DbType.Int32, 0);
                case TemplateFiledType.Integer:
                    return (DbType.Int32, 0);
                case TemplateFiledType.Timestamp:
                    return (DbType.DateTime, DateTime.Parse("1900-01-01"));
                default:
                    return (DbType.String, string.Empty);
            }
        }

        /// <summary>
        /// Registers a sheet according to its RowState and numbers and names its newly added
        /// fields.
        /// </summary>
        public async Task UpdateSheetFields(DataSheetEntity entity, ITemplateBuilder builder)
        {
            // A new sheet with a non-zero Type is filled by the builder. Its generated fields that
            // have a NormalizedId above 0 are then marked Added so the loop below handles them.
            if (entity.RowState == (int)DataRowState.Added && entity.Type != 0)
            {
                builder.BuildSheet(entity);
                entity.Children.Where(e => e.NormalizedId > 0).All(f =>
                {
                    f.RowState = (int) DataRowState.Added;
                    return true;
                });
            }
            
            IObjectNameGenerator nameGenerator = builder.NameGeneratorFactory.CreateObjectNameGenerator();

            switch ((DataRowState) entity.RowState)
            {
                case DataRowState.Added:
                    IValueGenerator<int> generator = CreateGenerator<DataSheetEntity>(1);
                    entity.Id = await generator.NextAsync();
                    // Seq is one more than the number of sheets under the same Owner. With 3
                    // existing sheets, the new one gets 4.
                    entity.Seq = 1 + await CurrentContext.Set<DataSheetEntity>().CountAsync(t => t.Owner == entity.Owner);
                    entity.TableName = entity.NormalizedName = nameGenerator.GenerateNormalizedTableName(entity);
                    // The area alias is derived from the Type and the new Id, so the Id must be
                    // assigned first.
                    entity.AreaAlias = nameGenerator.GenerateNormalizedTableRange((int)entity.Type, entity.Id);
                    
                    await AddAsync(entity);
                    break;
                // A deleted sheet is not touched here, but its Added children are still processed
                // below.
                case DataRowState.Deleted:
                    break;
                case DataRowState.Modified:
                    Update(entity);
                    break;
            }

            // Children must not be null here; Count would throw on null.
            var addQuantity = entity.Children.Count(f => f.RowState == (int)DataRowState.Added);
            if (addQuantity > 0)
            {
                int fieldSeq = 0;
                // Modified sheets continue numbering after the highest existing field Seq, and the
                // query filters are ignored so hidden fields count too. Added sheets start at 1.
                // A modified sheet with no fields yet starts at 1.
                if (entity.RowState == (int)DataRowState.Modified)
                {
                    fieldSeq = await EntityQuery<DataFieldEntity>(false).IgnoreQueryFilters()
                        .Where(e => e.Owner == entity.Id).MaxAsync(e => (int?)e.Seq) ?? 0;
                }
                
                IValueGenerator<int> fieldGenerator = CreateGenerator<DataFieldEntity>(addQuantity);
                foreach (var field in entity.Children.Where(f => f.RowState == (int)DataRowState.Added))
                {
                    field.Id = await fieldGenerator.NextAsync();
                    field.Owner = entity.Id;
                    field.Seq = ++fieldSeq;
                    field.CreateUser = entity.CreateUser;
                    field.CreateDate = entity.CreateDate;
                    field.Visible = true;
                    
                    // Only fields with NormalizedId 0 get a generated area alias, column name and
                    // read-write access. Fields that have a NormalizedId keep the values the
                    // builder gave them.
                    if (field.NormalizedId == 0)
                    {
                        field.AreaAlias = nameGenerator.GenerateNormalizedColumnRange((int)entity.Type, field.Id);
                        field.Column = field.NormalizedName = nameGenerator.GenerateNormalizedColumnName((int)entity.Type, field.Id);
                    
                        field.DbAccess = (byte) DatabAccess.ReadWrite;
                    }
                }
                
                // Uses the same filter as the loop, so exactly the fields numbered above are
                // registered.
                await AddRangeAsync(entity.Children.Where(f => f.RowState == (int) DataRowState.Added));
            }
        }

        /// <summary>
        /// Checks each sheet's primary key constraint first, and its unique constraint only when
        /// the primary check returns null. The loop stops at the first non-empty message. An empty
        /// message does not stop it, and the next sheet overwrites that message. An empty list
        /// returns null. A non-null result is logged at Information level.
        /// </summary>
        public async Task<string> CheckDataTableConstraint(IList<DataSheetEntity> entity)
        {
            string errorMessage = null;
            IRelationalCommandBuilderFactory builderFactory = CurrentContext.GetService<IRelationalCommandBuilderFactory>();
            foreach (DataSheetEntity item in entity)
            {
                errorMessage = await CheckPrimaryConstraint(builderFactory, item);
                if (errorMessage == null)
                {
                    errorMessage = await CheckUniqueConstraint(builderFactory, item);
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    break;
                }
            }

            if (errorMessage != null && _logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Check data table primary key got error message, " + errorMessage);
            }
            return errorMessage;
        }
    }
}
