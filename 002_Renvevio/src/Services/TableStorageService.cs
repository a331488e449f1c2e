/*
 * Stores and reads form sheet rows held in relational tables, building SQL through Entity
 * Framework Core's relational services rather than a mapped model. Inserts, updates and deletes of
 * rows become ModificationCommand batches run in one transaction per save or per imported record.
 * DeleteAsync sends hand-built DELETE statements, and the DataSet import and one-time Excel import
 * use a bulk copy. Most reads build a select context through the SQL expression builder, then add
 * permission, filter, ordering and paging clauses. They then generate a command and rename or
 * convert the result columns with a table converter. Reserved column definitions, cached field
 * properties and the shared permission object live as long as the service instance.
 */
namespace Renvevio.Services
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Diagnostics;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Query;
    using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.EntityFrameworkCore.Internal;
    using Microsoft.EntityFrameworkCore.Update;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json.Linq;
    using Renvevio.DomainModels;
    using Renvevio.Expressions;
    using Renvevio.Infrastructure;
    using Renvevio.Interfaces;
    using Renvevio.Logging;
    using Renvevio.Request;
    using Renvevio.Resources;
    using CoreString = DomainModels.CoreString;

    internal partial class TableStorageService : ITableStorage
    {
        private readonly ILogger _logger;
        private readonly IDbContextProvider _provider;
        private readonly INameGeneratorFactory _nameGeneratorFactory;
        private readonly ISqlExpressionBuilder _sqlExpressionBuilder;
        /// <summary>
        /// Field properties for sheet fields, keyed by field id and filled on first use in
        /// CreateModificationCommand. Entries are never removed, so a field id keeps the mapping
        /// built the first time for the life of this instance.
        /// </summary>
        private readonly IDictionary<int, DataFieldProperty> _fieldPropertyCache;

        private readonly IInnerService<IModelGenerationHelper> _modelGenerationHelper;
        private readonly IInnerService<ISqlGeneratorFactory> _sqlGeneratorFactory;
        /// <summary>
        /// Null until the ReservedField property first runs; after that it holds the same
        /// dictionary for every later read.
        /// </summary>
        private IReadOnlyDictionary<DefinedColumn, DataFieldProperty> _reservedField;
        /// <summary>
        /// Backing store for Permission; the one object it holds serves every call that reads that
        /// property.
        /// </summary>
        private UserPermission _cachePermission;

        /// <summary>
        /// Coarse result of a permission lookup. Unknown is the default value, so a fresh
        /// UserPermission starts with it. BuildUserPermission skips filtering only for All and
        /// returns no rows only for None. Unknown falls into the same branch as a partial grant.
        /// </summary>
        public enum UserPermissionType
        {
            Unknown,
            None,
            All
        }

        public TableStorageService(
            ILogger<ITableStorage> logger,
            IDbContextProvider provider,
            INameGeneratorFactory nameGeneratorFactory,
            ISqlExpressionBuilder sqlExpressionBuilder,
            IInnerService<IModelGenerationHelper> modelGenerationHelper,
            IInnerService<ISqlGeneratorFactory> sqlGeneratorFactory)
        {
            _logger = logger;
            _provider = provider;
            _nameGeneratorFactory = nameGeneratorFactory;
            _sqlExpressionBuilder = sqlExpressionBuilder;
            _modelGenerationHelper = modelGenerationHelper;
            _sqlGeneratorFactory = sqlGeneratorFactory;
            _fieldPropertyCache = new Dictionary<int, DataFieldProperty>();
        }

        /// <summary>
        /// Created on first read and then reused. The paged GetDataAsync and GetFormDetailDataList
        /// reload it through CreateQueryPermission before each use. The other query methods make a
        /// fresh UserPermission instead.
        /// </summary>
        private UserPermission Permission
        {
            get { return _cachePermission ?? (_cachePermission = new UserPermission()); }
        }

        /// <summary>
        /// Writes the changed rows of every sheet in template from the DataSet inside one
        /// transaction. Returns the record id, the affected row count and a localized error text
        /// that is null on success. state picks which row states are written; exactly Modified
        /// widens to deletes, updates and inserts, as BatchCommands shows.
        /// </summary>
        public async Task<(int, int, string)> SaveChangesAsync(
            IList<DataSheetEntity> template, DataSet dataSet, DataRowState state)
        {
            if (template == null || !template.Any())
            {
                throw new ArgumentNullException(nameof(template));
            }

            if (dataSet == null || dataSet.IsNullOrEmpty())
            {
                throw new ArgumentNullException(nameof(dataSet));
            }

            // state may only carry the Added, Deleted and Modified bits. For example Added |
            // Deleted passes, while Unchanged or Detached fails because its bit lies outside the
            // mask.
            if (!(DataRowState.Added | DataRowState.Deleted | DataRowState.Modified).HasFlag(state))
            {
                throw new ArgumentException($"{nameof(state)} is not valid");
            }

            string error = null;
            // The record id is the RID of the first row of the first table. A deleted DataRow only
            // exposes its original version and throws when its current version is read, so the
            // Original version is used when that row is Deleted.
            var recordId = Convert.ToInt32(dataSet.Tables[0].Rows[0]["RID",
                dataSet.Tables[0].Rows[0].RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Default]);
            var affectRows = 0;
            var conn = _provider.Context.GetService<IRelationalConnection>();
            IDbContextTransaction transaction = null;

            try
            {
                var parameterNameGenerator
                    = _nameGeneratorFactory.CreateParameterNameGenerator();
                var factory = _provider.Context.GetService<IModificationCommandBatchFactory>();
                var batchExecutor = _provider.Context.GetService<IBatchExecutor>();
                // Rows are picked from the DataSet by each sheet's table name and row state while
                // the commands are built. This happens before any connection is opened, so a
                // failure while building commands leaves no transaction to roll back.
                var commands = BatchCommands(factory, parameterNameGenerator, template,
                    (sheet, rowState) => SelectRowFromTable(dataSet, sheet, rowState), state);

                // The connection is opened and the transaction begun explicitly, so every batch
                // runs on this connection inside one transaction. The commit only happens after
                // all batches have executed.
                await conn.OpenAsync(default);
                transaction = await conn.BeginTransactionAsync();
                affectRows = await batchExecutor.ExecuteAsync(commands, conn);

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                _logger.LogError(ex, "Save data to storage failed.");
                // -1 tells the caller nothing was saved. affectRows is only assigned after the
                // executor returns, so it stays 0 unless the failure came from the commit.
                recordId = -1;
                var localize = _provider.GetService<IStringLocalizer>();
                // Only a DbUpdateException wrapping a provider DbException reaches the error
                // analyzer. A nonzero status means the analyzer produced a message meant for the
                // user.
                if (ex is DbUpdateException udpEx && udpEx.InnerException is DbException dbException)
                {
                    var (status, message) = _provider.Context.GetService<IDbErrorAnalyzer>()
                        .Parse(template, localize, dbException);
                    if (status != 0)
                    {
                        error = message;
                    }
                }

                // Every other failure, or an analyzer status of 0, falls back to the localized
                // generic save error.
                if (string.IsNullOrEmpty(error))
                {
                    error = localize.GetString(LoggingEvents.SaveServerError,
                        CoreString.Field);
                }
            }
            finally
            {
                // Runs on success and failure alike: any begun transaction is disposed and the
                // connection is closed.
                transaction?.Dispose();
                conn.Close();
            }

            return (recordId, affectRows, error);
        }

        /// <summary>
        /// Bulk-copies the newly added rows of the master sheet's DataTable into its database
        /// table, without a transaction. Rows of the other sheets in the DataSet are not read.
        /// Failures are logged as warnings and rethrown to the caller.
        /// </summary>
        public async Task ImportAsync(IList<DataSheetEntity> sheets, DataSet dataSet)
        {
            if (sheets == null || !sheets.Any())
            {
                throw new ArgumentNullException(nameof(sheets));
            }

            if (dataSet == null || dataSet.IsNullOrEmpty())
            {
                throw new ArgumentNullException(nameof(dataSet));
            }

            // First throws when no sheet is of master type. The DataSet must also hold a table
            // named after the master's table name, or dataTable is null.
            var master = sheets.First(e => e.Type == (int)DataSheetType.Master);
            var dataTable = dataSet.Tables[master.TableName];

            try
            {
                var tableSchema = await _provider.Context.GetService<IInformationSchema>()
                    .GetTableSchemaAsync(_provider, master.TableName);
                // Maps each schema column name to its zero-based position, ignoring case. Only the
                // keys are used below, as bulk copy target names.
                var fieldMapping = tableSchema.ToDictionary(e => e.Column, e => e.Seq - 1,
                    StringComparer.OrdinalIgnoreCase);
                var bulkCopy = _provider.Context.GetService<ISqlBulkCopy>();
                // The column named error, if the table has one, is compared by reference below so
                // that it is never mapped.
                var exceptColumn = dataTable.Columns["error"];
                for (var i = 0; i < dataTable.Columns.Count; i++)
                {
                    var column = dataTable.Columns[i];
                    var keyValue = fieldMapping.FirstOrDefault(e =>
                        column.ColumnName.Equals(e.Key, StringComparison.OrdinalIgnoreCase));
                    // keyValue.Key is null when no schema column has the DataTable column's name,
                    // because the default KeyValuePair has a null string key.
                    if (!ReferenceEquals(exceptColumn, column) && keyValue.Key != null)
                    {
                        // Source columns are addressed by DataTable ordinal and targets by schema
                        // name. For example, a DataTable column 3 named amount maps to a schema
                        // column named AMOUNT.
                        bulkCopy.AddColumnMapping(new BulkCopyColumnMapping(i, keyValue.Key));
                    }
                }

                // Only rows in the Added state with a positive RID are written. Unchanged,
                // modified and deleted rows are left out, and so are added rows with RID 0 or
                // below.
                await bulkCopy.WriteToServerAsync(dataTable.Select("RID > 0", null,
                    DataViewRowState.Added), master.TableName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Import data into {master.TableName} failed");
                throw;
            }
        }

        /// <summary>
        /// Deletes the rows whose RID is in keys from every sheet's table in one transaction and
        /// returns the total removed across all tables. Each key becomes one parameter, and the
        /// same parameter list serves every sheet's statement. On error the transaction is rolled
        /// back, the error is logged and 0 is returned. With no sheets, 0 is returned before any
        /// connection is opened.
        /// </summary>
        public async Task<int> DeleteAsync(IList<DataSheetEntity> sheets, IReadOnlyCollection<int> keys)
        {
            var helper = _provider.RuntimeSqlGenerationHelper;
            var objectGenerator = _nameGeneratorFactory.CreateObjectNameGenerator();
            var parameterNameGenerator = _nameGeneratorFactory.CreateParameterNameGenerator();
            var commandBuilderFactory = _provider.Context.GetService<IRelationalCommandBuilderFactory>();
            // One generated name per key becomes the dictionary key, with the boxed int as its
            // value. Two keys give two distinct names.
            var paramValues = keys.ToDictionary(_ => parameterNameGenerator.GenerateNext(), e => (object) e);
            // GenerateParameterName adds the provider's parameter marker to each generated name.
            // The joined text is the comma-separated list placed inside IN(...).
            var parameterNames = string.Join(',',
                paramValues.Select(e => helper.GenerateParameterName(e.Key)));
            var commands = new List<IRelationalCommand>();
            foreach (var sheet in sheets)
            {
                var builder = commandBuilderFactory.Create();
                builder.Append("DELETE FROM ").Append(helper.DelimitIdentifier(sheet.TableName))
                    .Append($" WHERE {helper.DelimitIdentifier("RID")} IN(").Append(parameterNames)
                    .Append(')');
                // Each sheet's statement declares the same Int32 parameters by name. At execution
                // they are bound from the one parameter object made below.
                paramValues.Aggregate(builder,
                    (b, param) => b.AddRawParameter(param.Key, DbType.Int32, param.Value));
                commands.Add(builder.Build());
            }

            if (!commands.Any())
            {
                return 0;
            }

            var count = 0;
            var connection = _provider.Context.GetService<IRelationalConnection>();
            await connection.OpenAsync(default);
            var transaction = await connection.BeginTransactionAsync();

            try
            {
                // One parameter object serves every statement because all of them use the same
                // names and values.
                var paramObject = _provider.CreateParameterObject(paramValues);
                foreach (var command in commands)
                {
                    count += await command.ExecuteNonQueryAsync(paramObject);
                }

                await transaction.CommitAsync();
            }
            catch (Exception exception)
            {
                // Counts from statements that ran before the failure are dropped, matching the
                // rollback that undoes them.
                count = 0;
                await transaction.RollbackAsync();
                _logger.LogError(exception, "Delete store data error");
            }
            finally
            {
                // The connection is closed and then the transaction disposed, whether the commit
                // succeeded or not.
                await connection.CloseAsync();
                await transaction.DisposeAsync();
            }

            return count;
        }

        /// <summary>
        /// Reads one sheet's rows for record id, projecting the given fields. TableConverter then
        /// renames the columns: plain fields take their field id as name and reserved columns take
        /// fixed names such as ID or index.
        /// </summary>
        public async Task<DataTable> GetDataAsync(DataSheetEntity sheet,
            IList<DataFieldEntity> fields, int id)
        {
            Check.NotNull(sheet, nameof(sheet));
            Check.NotNull(fields, nameof(fields));

            var commandGenerator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();
            // The builder returns both the select expression and the values of the parameters it
            // bound. Both must come from the same context for the command and its parameter object
            // to agree.
            var context = _sqlExpressionBuilder.SelectRows(sheet, fields, id);
            var command = commandGenerator.GetCommand(context.SelectExpression);
            var parameter = _provider.CreateParameterObject(context.ParameterValues);
            var dataTable = new DataTable();
            using (var dataReader = await command.ExecuteReaderAsync(parameter))
            {
                dataTable.Load(dataReader.DbDataReader);
            }

            // Names are taken by position from the projection of the same select that produced the
            // command, so column ordinals and projection indexes line up.
            var converter = CreateDataConverter(
                context.SelectExpression.Projection.Select(e => e.Expression).ToList());
            converter.Convert(dataTable);

            return dataTable;
        }

        /// <summary>
        /// Reads the sheet's reserved columns for record id. Each column is renamed to the integer
        /// value of its DefinedColumn as text, so callers index the result by enum value instead of
        /// by database column name.
        /// </summary>
        public async Task<DataTable> GetDataAsync(DataSheetEntity sheet,
            ICollection<DefinedColumn> columns, int id)
        {
            Check.NotNull(sheet, nameof(sheet));
            Check.NotNull(columns, nameof(columns));

            var commandGenerator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();
            var context = _sqlExpressionBuilder.SelectMasterRows(sheet, columns, id);
            var command = commandGenerator.GetCommand(context.SelectExpression);
            var parameter = _provider.CreateParameterObject(context.ParameterValues);
            var dataTable = new DataTable();
            using (var dataReader = await command.ExecuteReaderAsync(parameter))
            {
                dataTable.Load(dataReader.DbDataReader);
            }

            foreach (var column in columns)
            {
                // The loaded column is found under ReservedField's name for that DefinedColumn. A
                // requested column missing from the result leaves Columns[...] null, and setting
                // ColumnName on null throws, so every requested column must come back.
                dataTable.Columns[ReservedField[column].Name].ColumnName = ((int) column).ToString();
            }

            return dataTable;
        }

        /// <summary>
        /// Reads every sheet of the template for record id into one DataSet. Each select context
        /// gives one table, named by its sheet id after conversion. A context whose first table id
        /// matches no sheet is skipped. The DataSet is returned as object.
        /// </summary>
        public async Task<object> GetFormDataAsync(IList<DataSheetEntity> template, int id)
        {
            Check.NotNull(template, nameof(template));

            var commandGenerator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();
            var contexts = _sqlExpressionBuilder.SelectRows(template, id);
            var dataSet = new DataSet();
            foreach (var context in contexts)
            {
                var sheet = template.FirstOrDefault(e =>
                    e.Id == ((ExtSqlTableExpression) context.SelectExpression.Tables.First()).TableId);
                if (sheet == null)
                {
                    continue;
                }

                // Non-master sheets are sorted ascending by the projected column with normalized
                // id 2, the column TableConverter names index. Without such a column, no ordering
                // is added.
                if (sheet.Type != (int)DataSheetType.Master)
                {
                    var projection = context.SelectExpression.Projection
                        .Where(e => e.Expression is ExtSqlColumnExpression ex && ex.NormalizedId == 2)
                        .Select(e => e.Expression).FirstOrDefault();
                    if (projection != null)
                    {
                        context.SelectExpression.AppendOrdering(new OrderingExpression(projection, true));
                    }
                }

                var command = commandGenerator.GetCommand(context.SelectExpression);
                var parameter = _provider.CreateParameterObject(context.ParameterValues);
                var dataTable = new DataTable();
                using (var dataReader = await command.ExecuteReaderAsync(parameter))
                {
                    dataTable.Load(dataReader.DbDataReader);
                }

                var converter = CreateDataConverter(
                    context.SelectExpression.Projection.Select(e => e.Expression).ToList());
                converter.Convert(dataTable);
                dataTable.TableName = sheet.Id.ToString();
                dataSet.Tables.Add(dataTable);
            }

            return dataSet;
        }

        /// <summary>
        /// Copies one record's field values from a source template's master sheet into a new table
        /// shaped for a destination template's master sheet, following the node list in
        /// templateConnect. The source is the master whose Owner is templateConnect.Owner and the
        /// destination the master whose Owner is templateConnect.TemplateId. Both must exist or
        /// First throws.
        /// </summary>
        public async Task<DataSet> GetTemplateConnectFormDataAsync(
            IList<DataSheetEntity> dataSheets,
            int id, TemplateConnectEntity templateConnect)
        {
            Check.NotNull(dataSheets, nameof(dataSheets));

            var fromMasterSheet = dataSheets.First(e =>
                e.Owner == templateConnect.Owner && e.Type == (int)DataSheetType.Master);
            var destMasterSheet = dataSheets.First(e =>
                e.Owner == templateConnect.TemplateId && e.Type == (int)DataSheetType.Master);
            var fromIds = templateConnect.Nodes.Select(e => e.FromField).ToList();
            // Only fields of the source master that some node names as its FromField are queried.
            var fieldProperties = fromMasterSheet.Children.Where(e =>
                e.Owner == fromMasterSheet.Id && fromIds.Contains(e.Id)).ToList();
            var commandGenerator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();
            var context = _sqlExpressionBuilder.SelectRows(fromMasterSheet, fieldProperties, id);
            var command = commandGenerator.GetCommand(context.SelectExpression);
            var parameter = _provider.CreateParameterObject(context.ParameterValues);
            var dataTable = new DataTable();
            using (var dataReader = await command.ExecuteReaderAsync(parameter))
            {
                dataTable.Load(dataReader.DbDataReader);
            }

            var converter = CreateDataConverter(
                context.SelectExpression.Projection.Select(e => e.Expression).ToList());
            converter.Convert(dataTable);

            var verifyIds = new HashSet<int>();
            var toDataTable = new DataTable(destMasterSheet.Id.ToString());
            var fieldMapping = new Dictionary<string, string>();
            // Nodes are taken in Seq order and need positive ids on both sides. A node is used
            // only when its source column came back and its DestField is not mapped yet. For nodes
            // (Seq 1: 10 to 20) and (Seq 2: 11 to 20), only 10 to 20 survives.
            foreach (var node in templateConnect.Nodes.Where(e => e.FromField > 0 && e.DestField > 0)
                .OrderBy(e => e.Seq))
            {
                // Looking up the source column by FromField id as text works because
                // TableConverter names plain field columns by their field id.
                if (dataTable.Columns.Contains(node.FromField.ToString()) && verifyIds.Add(node.DestField))
                {
                    // Added without a type, the new column gets DataTable's default string type.
                    // Its name is the destination field id.
                    toDataTable.Columns.Add(node.DestField.ToString());
                    fieldMapping.Add(node.DestField.ToString(), node.FromField.ToString());
                }
            }

            // Each source row yields one destination row filled through the DestField to FromField
            // map.
            foreach (var row in dataTable.Rows.OfType<DataRow>())
            {
                var newRow = toDataTable.NewRow();
                foreach (var (key, value) in fieldMapping)
                {
                    newRow[key] = row[value];
                }

                toDataTable.Rows.Add(newRow);
            }

            var resultSet = new DataSet();
            resultSet.Tables.Add(toDataTable);
            return resultSet;
        }

        /// <summary>
        /// Reads one page of a sheet's rows, or all of them when exporting. An unknown sheetId
        /// gives (null, 0). Without export, rows become a JArray through HistoryTableConverter and
        /// a second query counts every matching row. With request.Export above 0, a renamed
        /// DataTable is returned with count 0.
        /// </summary>
        public async Task<(object, int)> GetDataAsync(IList<DataSheetEntity> dataSheets,
            int sheetId, int id, FormRequest request)
        {
            Check.NotNull(dataSheets, nameof(dataSheets));

            var sheet = dataSheets.FirstOrDefault(e => e.Id == sheetId);
            if (sheet == null)
            {
                return (null, 0);
            }

            var commandGenerator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();
            // The field predicate is null, so the builder alone decides the projection.
            // queryContext supplies the column expressions, such as RID, fill user, fill
            // organisation and names, that the permission, filter and ordering steps refer to.
            var context = _sqlExpressionBuilder.SelectRows(sheet, null, out var queryContext);
            // The master sheet is limited by the user's query permission. Any other sheet is
            // limited to rows whose RID equals id.
            if (sheet.Type == (int)DataSheetType.Master)
            {
                var permission = Permission;
                await permission.CreateQueryPermission(_provider, sheet);
                await BuildUserPermission(context, queryContext, sheet, permission);
            }
            else
            {
                var superPredicate = _sqlExpressionBuilder.BuildRangeLimitPredicate(context,
                    queryContext.Rid, new[] {id});
                context.SelectExpression.ApplyPredicate(superPredicate);
            }

            // Advanced filtering runs whenever either filter list is present, even if it is empty.
            if (request.Filters != null || request.ClassFilters != null)
            {
                BuildAdvancedFilter(context, queryContext, dataSheets, sheetId, request);
            }

            // BuildOrdering always runs here, so the rows get a default order even when
            // request.Sort yields nothing.
            var orderParam = OrderParam.Parse(request.Sort);
            BuildOrdering(context, queryContext, sheet, orderParam);
            if (request.Export <= 0)
            {
                // Paging is clamped: PageSize 0 becomes 1, and PageIndex 0 or 1 gives offset 0.
                // For example, PageIndex 3 with PageSize 20 gives offset 40, which returns rows 41
                // to 60.
                var pageSize = Math.Max(1, request.PageSize);
                var pageOffset = Math.Max(0, (request.PageIndex - 1) * pageSize);
                _sqlExpressionBuilder.BuildSelectPagination(context, pageSize, pageOffset);
            }

            // Called after every predicate, ordering and page clause has been added and just
            // before the command is generated. The count context below gets its own call.
            context.InjectDetachParameters();
            var command = commandGenerator.GetCommand(context.SelectExpression);
            var parameter = _provider.CreateParameterObject(context.ParameterValues);
            var dataTable = new DataTable();
            using (var dataReader = await command.ExecuteReaderAsync(parameter))
            {
                dataTable.Load(dataReader.DbDataReader);
            }

            if (request.Export <= 0)
            {
                var converter = CreateHistoryDataConverter(
                    context.SelectExpression.Projection.Select(e => e.Expression).ToList(),
                    sheet.Children.ToDictionary(e => e.Id, e => e));
                var data = converter.Convert(dataTable);
                var count = 0;
                // The count query is derived from the same context, so it carries the same
                // permission and filter predicates. It is therefore run with
                // context.ParameterValues.
                var countContext = _sqlExpressionBuilder.BuildSelectCount(context);
                countContext.InjectDetachParameters();
                var countCommand = commandGenerator.GetCommand(countContext.SelectExpression);
                parameter = _provider.CreateParameterObject(context.ParameterValues);
                using (var dataCountReader = await countCommand.ExecuteReaderAsync(parameter))
                {
                    // The count query yields one row whose first column holds the total.
                    await dataCountReader.ReadAsync();
                    count = dataCountReader.DbDataReader.GetInt32(0);
                }

                return (data, count);
            }

            var converter2 = CreateDataConverter(
                context.SelectExpression.Projection.Select(e => e.Expression).ToList());

            return (converter2.Convert(dataTable), 0);
        }

        /// <summary>
        /// Returns the values of one classification level for a sheet, limited by the values the
        /// caller picked on the levels above and by the user's query permission. request.Level is
        /// one-based into list.Nodes. A level out of range, a node without a value field, or a
        /// value field missing from the sheet gives null.
        /// </summary>
        public async Task<DataTable> GetClassificationDataAsync(ClassificationEntity list,
            DataSheetEntity sheet, ClassificationRequest request)
        {
            var current = request.Level > 0 && request.Level <= list.Nodes.Count
                ? list.Nodes.ElementAt(request.Level - 1)
                : null;
            if (current == null || current.ValueFieldId == null)
            {
                return null;
            }

            var valueFieldId = current.ValueFieldId.Value;
            var orderFieldId = current.OrderFieldId ?? 0;
            var fieldMapping = sheet.Children.ToDictionary(e => e.Id, e => e);
            if (!fieldMapping.TryGetValue(valueFieldId, out var valueField))
            {
                return null;
            }

            var conditions = new List<PredicateParam>();
            var typeMapping = new Dictionary<int, RelationalTypeMapping>();
            // A filter needs both Id and Name, must name a field of the sheet, and that field's
            // Seq must be below the requested level. Every other filter is ignored.
            foreach (var filter in request.Filter.Where(e => e.Id != null && e.Name != null))
            {
                if (!fieldMapping.TryGetValue(filter.Id.Value, out var property) ||
                    property.Seq >= request.Level)
                {
                    continue;
                }

                // Fields of base type 4 use the Attachment operation; all others use equality.
                var operation = property.BaseType == 4
                    ? PredicateOperation.Attachment
                    : PredicateOperation.Equal;
                conditions.Add(
                    new PredicateParam(property.Id.ToString(), operation, filter.Name, filter.Id,
                        property.BaseType));
                // A second filter on the same field id makes Dictionary.Add throw.
                typeMapping.Add(property.Id, GetFieldTypeMapping(property.BaseType));
            }

            // Exactly one usable filter is required per level above the requested one. For Level 3
            // that means two filters; one or three gives null instead of running a query.
            if (conditions.Count != request.Level - 1)
            {
                return null;
            }

            // Only the value field is projected, so the first projection used below is that
            // field's column.
            var context = _sqlExpressionBuilder.SelectRows(sheet, e => e.Id == valueFieldId,
                out var queryContext);
            var select = context.SelectExpression;
            var permission = new UserPermission();
            await permission.CreateQueryPermission(_provider, sheet);
            await BuildUserPermission(context, queryContext, sheet, permission);
            if (conditions.Any())
            {
                var predicates = _sqlExpressionBuilder.BuildPredicate(context, sheet, conditions, typeMapping);
                var predicate = _sqlExpressionBuilder.BuildLogicPredicate(predicates, true);
                if (predicate != null)
                {
                    select.ApplyPredicate(predicate);
                }
            }

            SqlExpression binding = null;
            // When the order field is on the sheet and differs from the value field, the query
            // groups by the value column and adds MIN(order column) as MIN_COLUMN. Each value then
            // appears once and sorts by its smallest order value. The ordering refers to the new
            // projection by position: with one value column, adding MIN makes the count 2, so the
            // fragment is 2.
            if (fieldMapping.TryGetValue(orderFieldId, out var orderField) && orderFieldId != valueFieldId)
            {
                select.ApplyGrouping(select.Projection.First().Expression);
                var mapping = GetFieldTypeMapping(orderField.BaseType);
                var column = new ExtSqlColumnExpression(orderField.Id, orderField.Column,
                    queryContext.Main, orderField.NormalizedId);
                var projection = new ProjectionExpression(
                    _sqlExpressionBuilder.ExpressionFactory.Function("MIN", new[] {column},
                        mapping.ClrType, mapping), "MIN_COLUMN");
                (select.Projection as IList<ProjectionExpression>)?.Add(projection);
                binding = _sqlExpressionBuilder.ExpressionFactory.Fragment(select.Projection.Count.ToString());
            }
            else
            {
                // Otherwise DISTINCT removes repeated values and the ordering binds to the value
                // column itself.
                select.ApplyDistinct();
                binding = select.Projection.Select(e => e.Expression).OfType<ExtSqlColumnExpression>()
                    .FirstOrDefault(e => e.ColumnId == valueFieldId);
            }

            if (binding != null)
            {
                // SortOrder 1 sorts ascending; any other value sorts descending.
                var order = new OrderingExpression(binding, 1 == current.SortOrder);
                select.AppendOrdering(order);
            }

            context.InjectDetachParameters();
            var commandGenerator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();
            var command = commandGenerator.GetCommand(select);
            var parameter = _provider.CreateParameterObject(context.ParameterValues);

            var dataTable = new DataTable();
            using (var dataReader = await command.ExecuteReaderAsync(parameter))
            {
                dataTable.Load(dataReader.DbDataReader);
            }

            return dataTable;
        }

        /// <summary>
        /// Reads a sheet's rows across every record the user may see, optionally filtered and
        /// ordered, without paging. Fields with Hide set to true are not projected. An unknown
        /// sheetId gives an empty table. The query permission is loaded for the requested sheet but
        /// applied with the master sheet, whose fields resolve the names in permission filters.
        /// </summary>
        public async Task<DataTable> GetFormDetailDataList(IList<DataSheetEntity> dataSheets,
            int sheetId, FormRequest request)
        {
            Check.NotNull(dataSheets, nameof(dataSheets));

            var sheet = dataSheets.FirstOrDefault(e => e.Id == sheetId);
            var master = dataSheets.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
            if (sheet == null)
            {
                return new DataTable();
            }

            var commandGenerator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();
            bool Predicate(DataFieldEntity e) => e.Hide != true;
            var context = _sqlExpressionBuilder.SelectDetailRows(dataSheets, sheetId, Predicate,
                out var queryContext);
            var permission = Permission;
            await permission.CreateQueryPermission(_provider, sheet);
            await BuildUserPermission(context, queryContext, master, permission);
            if (request.Filters != null || request.ClassFilters != null)
            {
                BuildAdvancedFilter(context, queryContext, dataSheets, sheetId, request);
            }

            var orderParam = OrderParam.Parse(request.Sort);
            // Unlike the paged read, ordering is added only when the sort text parses to at least
            // one term, so no default order applies here.
            if (orderParam.Any())
            {
                BuildOrdering(context, queryContext, sheet, orderParam);
            }

            context.InjectDetachParameters();
            var command = commandGenerator.GetCommand(context.SelectExpression);
            var parameter = _provider.CreateParameterObject(context.ParameterValues);
            var dataTable = new DataTable();

            using (var dataReader = await command.ExecuteReaderAsync(parameter))
            {
                dataTable.Load(dataReader.DbDataReader);
            }

            var converter = CreateDataConverter(
                context.SelectExpression.Projection.Select(e => e.Expression).ToList());
            converter.Convert(dataTable);

            return dataTable;
        }

        /// <summary>
        /// Returns the id, fill user, fill organisation, workflow and state columns of the master
        /// records among id that are unlocked and that the user may delete. The id range and unlock
        /// predicates are joined with the true flag and applied first. The delete permission then
        /// adds its own predicate.
        /// </summary>
        public async Task<DataTable> GetFormDeleteListAsync(IList<DataSheetEntity> sheets, int[] id)
        {
            var columns = new List<DefinedColumn>
            {
                DefinedColumn.Id, DefinedColumn.FillUid, DefinedColumn.FillOid,
                DefinedColumn.Workflow, DefinedColumn.State
            };
            var sheet = sheets.First(e => e.Type == (int)DataSheetType.Master);
            var commandGenerator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();
            var context = _sqlExpressionBuilder.SelectMasterRows(sheet, columns);
            var masterTable = context.SelectExpression.Tables.First();
            // The master must have reserved fields for the id, fill user and fill organisation
            // columns. They build the query context that the range and permission predicates use.
            var fieldProperty = sheet.Children.FirstOrDefault(e => e.NormalizedId == (int) DefinedColumn.Id);
            var rid = new ExtSqlColumnExpression(fieldProperty.Id, fieldProperty.Column, masterTable,
                fieldProperty.NormalizedId);
            fieldProperty = sheet.Children.FirstOrDefault(e => e.NormalizedId == (int) DefinedColumn.FillUid);
            var fillUid = new ExtSqlColumnExpression(fieldProperty.Id,
                fieldProperty.Column, masterTable, fieldProperty.NormalizedId);
            fieldProperty = sheet.Children.FirstOrDefault(e => e.NormalizedId == (int) DefinedColumn.FillOid);
            var fillOrg = new ExtSqlColumnExpression(fieldProperty.Id,
                fieldProperty.Column, masterTable, fieldProperty.NormalizedId);
            // Only the main table, RID, fill user and fill organisation slots are set; the
            // remaining slots are null.
            var queryContext = new QuerySourceContext(masterTable, null, rid, fillUid, fillOrg, null, null);
            var rangePredicate = _sqlExpressionBuilder.BuildRangeLimitPredicate(context,
                queryContext.Rid, id);
            var unlockPredicate = _sqlExpressionBuilder.BuildUnlockPredicate(context, sheet);
            var predicate = _sqlExpressionBuilder.BuildLogicPredicate(new[]
            {
                rangePredicate, unlockPredicate
            }, true);
            context.SelectExpression.ApplyPredicate(predicate);
            var permission = new UserPermission();
            await permission.CreateDeletePermission(_provider, sheet);
            await BuildUserPermission(context, queryContext, sheet, permission);
            var command = commandGenerator.GetCommand(context.SelectExpression);
            var parameter = _provider.CreateParameterObject(context.ParameterValues);
            // The reader stays open until the method returns, after the table has been loaded.
            using var dataReader = await command.ExecuteReaderAsync(parameter);
            var dataTable = new DataTable();
            dataTable.Load(dataReader.DbDataReader);

            return dataTable;
        }

        /// <summary>
        /// Returns one page of master record ids plus the total count of records that pass the same
        /// permission and filters. Without a master sheet, the result is an empty list and 0.
        /// Paging is clamped as in the paged GetDataAsync.
        /// </summary>
        public async Task<Tuple<IList<int>, int>> GetFormPageAsync(IList<DataSheetEntity> dataSheets,
            FormRequest request)
        {
            var count = 0;
            IList<int> result = new List<int>();
            Check.NotNull(dataSheets, nameof(dataSheets));

            var sheet = dataSheets.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
            if (sheet == null)
            {
                return Tuple.Create(result, count);
            }

            var commandGenerator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();
            // Only the field with normalized id 1 is projected, so column 0 of each row is read as
            // an int id.
            var context = _sqlExpressionBuilder.SelectRows(sheet, e => e.NormalizedId == 1,
                out var queryContext);
            var permission = new UserPermission();
            await permission.CreateQueryPermission(_provider, sheet);
            await BuildUserPermission(context, queryContext, sheet, permission);
            if (request.Filters != null || request.ClassFilters != null)
            {
                BuildAdvancedFilter(context, queryContext, dataSheets, sheet.Id, request);
            }

            var orderParam = OrderParam.Parse(request.Sort);
            BuildOrdering(context, queryContext, sheet, orderParam);
            var pageSize = Math.Max(1, request.PageSize);
            var pageOffset = Math.Max(0, (request.PageIndex - 1) * pageSize);
            _sqlExpressionBuilder.BuildSelectPagination(context, pageSize, pageOffset);
            context.InjectDetachParameters();
            var idCommand = commandGenerator.GetCommand(context.SelectExpression);
            var parameter = _provider.CreateParameterObject(context.ParameterValues);
            var dataTable = new DataTable();
            using (var dataReader = await idCommand.ExecuteReaderAsync(parameter))
            {
                while (await dataReader.ReadAsync())
                {
                    result.Add(dataReader.DbDataReader.GetInt32(0));
                }
            }

            // The count context comes from the paged context and keeps its predicates. The total
            // is the first column of its single row.
            var countContext = _sqlExpressionBuilder.BuildSelectCount(context);
            countContext.InjectDetachParameters();
            idCommand = commandGenerator.GetCommand(countContext.SelectExpression);
            parameter = _provider.CreateParameterObject(context.ParameterValues);
            using (var dataReader = await idCommand.ExecuteReaderAsync(parameter))
            {
                await dataReader.ReadAsync();
                count = dataReader.DbDataReader.GetInt32(0);
            }

            return Tuple.Create(result, count);
        }

        /// <summary>
        /// Builds an export DataSet. The master table comes from the paged GetDataAsync with id 0,
        /// then each non-master sheet adds one table from GetFormDetailDataList, all named by sheet
        /// id. The cast to DataTable needs request.Export above 0, since otherwise GetDataAsync
        /// returns a JArray. The master sheet must exist.
        /// </summary>
        public async Task<DataSet> GetExportDataAsync(IList<DataSheetEntity> sheet, FormRequest request)
        {
            var resultDataSet = new DataSet();
            var masterSheet = sheet.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
            var (mainDataTable, _) = await GetDataAsync(sheet, masterSheet.Id, 0, request);
            var masterTable = (DataTable) mainDataTable;
            masterTable.TableName = masterSheet.Id.ToString();
            resultDataSet.Tables.Add(masterTable);
            foreach (var entity in sheet.Where(e => e.Type != (int)DataSheetType.Master))
            {
                var detailDataTable = await GetFormDetailDataList(sheet, entity.Id, request);
                detailDataTable.TableName = entity.Id.ToString();
                resultDataSet.Tables.Add(detailDataTable);
            }

            return resultDataSet;
        }

        /// <summary>
        /// Adds the row-level permission predicate to the select. All adds nothing, and None adds
        /// the always-false "1 = 0". Any other value, Unknown included, collects one predicate per
        /// kind of grant. If none comes out, "1 = 0" is used. The collected predicates are joined
        /// with BuildLogicPredicate's false flag and applied once.
        /// </summary>
        private async Task BuildUserPermission(SelectContext context, QuerySourceContext queryContext,
            DataSheetEntity sheet, UserPermission userPermission)
        {
            var predicates = new List<SqlExpression>();
            if (userPermission.Permission != UserPermissionType.All)
            {
                if (userPermission.Permission == UserPermissionType.None)
                {
                    predicates.AddRange(_sqlExpressionBuilder.BuildExpressions(new[] {"1 = 0"}, true));
                }
                else
                {
                    if (userPermission.UserSet.Any())
                    {
                        // A user grant limits rows to those whose fill user id is in UserSet.
                        var inUid = _sqlExpressionBuilder.BuildRangeLimitPredicate(context, queryContext.FillUid,
                            userPermission.UserSet);
                        predicates.Add(inUid);
                    }

                    if (userPermission.DeptSet.Any())
                    {
                        // A department grant limits rows to those whose fill organisation id is in
                        // DeptSet.
                        var inDept = _sqlExpressionBuilder.BuildRangeLimitPredicate(context, queryContext.FillOid,
                            userPermission.DeptSet);
                        predicates.Add(inDept);
                    }

                    if (userPermission.DeptPathSet.Any())
                    {
                        // The department path column name comes from the department entity type's
                        // DeptPath property. It is read from the department slot of the query
                        // context, queryContext.Dept.
                        var deptProperty = _sqlExpressionBuilder.DeptEntityType.FindProperty("DeptPath");
                        var deptPath = deptProperty.GetColumnName();
                        var deptMatch = new ExtSqlColumnExpression(0, deptPath, queryContext.Dept, 0);
                        var deptLikeOrPredicate = _sqlExpressionBuilder.BuildLeftMatchPredicate(context, deptMatch,
                            userPermission.DeptPathSet);
                        if (deptLikeOrPredicate != null)
                        {
                            // When the department-path predicate cannot be built, it is skipped
                            // and the other collected conditions still apply.
                            predicates.Add(deptLikeOrPredicate);
                        }
                    }

                    if (userPermission.ViewCommands.Any())
                    {
                        // Commands with filter text and no parsed AST are turned into predicates
                        // from that text. The two local converters tell the builder how to resolve
                        // identifiers in it.
                        var definedFilters = userPermission.ViewCommands
                            .Where(e => e.AstFilter == null && !string.IsNullOrEmpty(e.Filter))
                            .Select(e => e.Filter).ToList();
                        if (definedFilters.Any())
                        {
                            // Every id reference resolves to the alias of the select's first
                            // table, whatever its text.
                            string IdValueConverter(string s) => context.SelectExpression.Tables.First().Alias;

                            // A field name resolves to the column of the first sheet field with
                            // that name, or to null when no field has it.
                            string RawNameConverter(string s) =>
                                sheet.Children.Where(e => e.Name == s).Select(e => e.Column).FirstOrDefault();

                            var userContext = _provider.Context.GetService<IUserContextAccessor>();
                            var helper = _provider.RuntimeSqlGenerationHelper;
                            var definedExpressions = _sqlExpressionBuilder.BuildExpressions(context, definedFilters,
                                IdValueConverter, RawNameConverter, userContext, _provider, true);
                            predicates.AddRange(definedExpressions);
                        }

                        // Each command with a parsed AST builds its own select of permitted
                        // records. These are chained with ApplyUnion into one select.
                        var commandList = userPermission.ViewCommands.Where(e => e.AstFilter != null).ToList();
                        if (commandList.Any())
                        {
                            SelectExpression unionSelect = null;
                            var commandRepository = _provider.Context.GetService<ICommandRepository>();
                            for (var i = 0; i < commandList.Count; i++)
                            {
                                var command = commandList[i];
                                // The command's stored expression parts are decompressed before
                                // its permission context can be built.
                                await commandRepository.DecompressEntityAsync(command, (int)ExpressionPart.All);
                                var commandContext = await commandRepository.BuildPermissionContext(context, command);
                                if (unionSelect == null)
                                {
                                    unionSelect = commandContext.SelectExpression;
                                }
                                else
                                {
                                    unionSelect.ApplyUnion(commandContext.SelectExpression, true);
                                }
                            }

                            // The normalized id column is projected on the union select and on its
                            // branches, so the join below can compare record ids.
                            var nameGenerator = _nameGeneratorFactory.CreateObjectNameGenerator();
                            var table = unionSelect.Tables.First();
                            var idColumn = new ExtSqlColumnExpression(0,
                                nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id), table, 0);
                            unionSelect.AddToProjection(idColumn);
                            if (table is UnionExpression tableExpression)
                            {
                                PatchFormPermissionUnionExpression(tableExpression, nameGenerator);
                            }

                            // Walks a union tree. For a union node it projects the id column on
                            // Source1, recurses when Source1's first table is itself a union, and
                            // then projects the id on Source2. For a plain select it projects the
                            // id on that select.
                            void PatchFormPermissionUnionExpression(TableExpressionBase tableBase, IObjectNameGenerator nameGenerator)
                            {
                                if (tableBase is UnionExpression unionExpression)
                                {
                                    var primary = unionExpression.Source1.Tables.First();
                                    var primeryId = new ExtSqlColumnExpression(0,
                                        nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id), primary, 0);
                                    unionExpression.Source1.AddToProjection(primeryId);
                                    if (primary is UnionExpression superExpression)
                                    {
                                        PatchFormPermissionUnionExpression(superExpression, nameGenerator);
                                    }

                                    var source = unionExpression.Source2.Tables.First();
                                    var sourceId = new ExtSqlColumnExpression(0,
                                        nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id), source, 0);
                                    unionExpression.Source2.AddToProjection(sourceId);
                                    return;
                                }

                                if (tableBase is SelectExpression selectExpression)
                                {
                                    var primary = selectExpression.Tables.First();
                                    var primeryId = new ExtSqlColumnExpression(0,
                                        nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id), primary, 0);
                                    selectExpression.AddToProjection(primeryId);
                                }
                            }

                            // The join compares the main table's id with the union's id as a
                            // boolean binary expression. The left join keeps every main row, and
                            // the IS NOT NULL added below keeps only rows that some command
                            // returned.
                            var mapping = _sqlExpressionBuilder.ExpressionFactory.FindMapping(typeof(bool));
                            var primaryTable = unionSelect.Tables.First();
                            var primaryKey = new ExtSqlColumnExpression(0,
                                nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id), primaryTable, 0);
                            var secondaryTable = context.SelectExpression.Tables.First();
                            var secondaryKey = new ExtSqlColumnExpression(0,
                                nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id), secondaryTable, 0);
                            var equalExpression = _sqlExpressionBuilder.ExpressionFactory.MakeBinary(
                                ExpressionType.Equal, secondaryKey, primaryKey, mapping);
                            context.SelectExpression.AddLeftJoin(unionSelect, equalExpression, null);
                            // The join just added is the last table. Its predicate's right operand
                            // is the union's id column, because MakeBinary received the main key
                            // first.
                            if (context.SelectExpression.Tables.Last() is PredicateJoinExpressionBase outer &&
                                outer.JoinPredicate is SqlBinaryExpression binaryExpression)
                            {
                                predicates.Add(_sqlExpressionBuilder.ExpressionFactory.IsNotNull(binaryExpression.Right));
                            }
                        }
                    }

                    // Falls back to the always-false predicate when no grant produced one, so
                    // empty grant sets hide every row.
                    if (!predicates.Any())
                    {
                        predicates.AddRange(_sqlExpressionBuilder.BuildExpressions(new[] {"1 = 0"}, true));
                    }
                }
            }

            if (predicates.Any())
            {
                // A null result from BuildLogicPredicate leaves the select without a permission
                // filter.
                var arrayPredicate = _sqlExpressionBuilder.BuildLogicPredicate(predicates, false);
                if (arrayPredicate != null)
                {
                    context.SelectExpression.ApplyPredicate(arrayPredicate);
                }
            }
        }

        /// <summary>
        /// Adds the user's search filters to the select. Only the first entry of Filters and of
        /// ClassFilters is parsed, and nothing is added without a master sheet. Terms on the
        /// requested sheet filter it directly. Terms on other sheets become RID IN (a subquery over
        /// that sheet). All parts are joined with the true flag and applied once.
        /// </summary>
        private void BuildAdvancedFilter(SelectContext context, QuerySourceContext queryContext,
            IList<DataSheetEntity> sheets, int sheetId, FormRequest request)
        {
            var allFilters = request.Filters;
            var classFilters = request.ClassFilters;
            var main = sheets.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
            var detail = sheets.FirstOrDefault(e => e.Id == sheetId);
            if (main == null)
            {
                return;
            }

            var accumulatePredicates = new List<SqlExpression>();
            var tableWhere = PredicateParam.Parse(allFilters?.FirstOrDefault());
            var classWhere = PredicateParam.Parse(classFilters?.FirstOrDefault());
            var predicateByTotal = new Dictionary<int, List<PredicateParam>>();
            // A single term with no field identifier is a keyword search. It is matched with like
            // predicates across the master's queryable plain fields, and those predicates are
            // joined with the false flag.
            if (tableWhere.Count == 1 && tableWhere[0].Identifier == null)
            {
                var standard =
                    main.Children.Where(e => e.NormalizedId == 0 && e.Query == true).ToList();
                var mappingStandard =
                    _sqlExpressionBuilder.BuildLikePredicate(context, standard, tableWhere[0]);
                accumulatePredicates.Add(_sqlExpressionBuilder.BuildLogicPredicate(mappingStandard, false));
            }
            else if (tableWhere.Count >= 1)
            {
                var typeMapping = new Dictionary<int, RelationalTypeMapping>();
                // Terms without an identifier are counted as 0 here and then skipped by the loop.
                var identifiers = new HashSet<int>(tableWhere.Select(e => e.Identifier ?? 0));
                var fieldMapping = sheets.SelectMany(e => e.Children)
                    .Where(e => identifiers.Contains(e.Id)).ToDictionary(e => e.Id, e => e);
                foreach (var param in tableWhere)
                {
                    if (param.Identifier == null || !fieldMapping.TryGetValue(param.Identifier.Value,
                        out var fieldProperty))
                    {
                        continue;
                    }

                    // Fill user, fill organisation and modifying user fields get base type 1's
                    // string mapping and the LikeAny operation, whatever their own base type.
                    var isApprove = fieldProperty.NormalizedId == (int) DefinedColumn.FillUid ||
                                    fieldProperty.NormalizedId == (int) DefinedColumn.FillOid ||
                                    fieldProperty.NormalizedId == (int) DefinedColumn.ModUid;
                    if (!typeMapping.ContainsKey(fieldProperty.Id))
                    {
                        var baseType = isApprove ? 1 : fieldProperty.BaseType;
                        typeMapping.Add(fieldProperty.Id, GetFieldTypeMapping(baseType));
                    }

                    // Base types 1, 5 and 6 also switch to LikeAny. Other types keep the operation
                    // parsed from the filter.
                    if (isApprove || fieldProperty.BaseType == 1 ||
                        fieldProperty.BaseType == 5 ||
                        fieldProperty.BaseType == 6)
                    {
                        param.WithOperation(PredicateOperation.LikeAny);
                    }

                    // Terms are grouped by the sheet that owns the field, one list per owner id.
                    if (predicateByTotal.TryGetValue(fieldProperty.Owner, out var list))
                    {
                        list.Add(param);
                    }
                    else
                    {
                        predicateByTotal[fieldProperty.Owner] = new List<PredicateParam> {param};
                    }
                }

                // 构造各类型的过滤子句
                foreach (var item in predicateByTotal)
                {
                    // detail is the sheet being read. When sheetId is the master's id, master
                    // terms land here too.
                    if (item.Key == detail?.Id)
                    {
                        var whereMain = _sqlExpressionBuilder.BuildPredicate(context, detail,
                            item.Value, typeMapping);
                        accumulatePredicates.Add(
                            _sqlExpressionBuilder.BuildLogicPredicate(whereMain, true));
                    }
                    else
                    {
                        var detailSheet = sheets.FirstOrDefault(e => e.Id == item.Key);
                        if (detailSheet != null)
                        {
                            // The subquery projects only that sheet's id column, which is compared
                            // with the main RID.
                            static bool DataFieldPredicate(DataFieldEntity e)
                            {
                                return e.NormalizedId == (int) DefinedColumn.Id;
                            }

                            RelationalTypeMapping DataFieldMapping(DataFieldEntity e)
                            {
                                return GetFieldTypeMapping(e.BaseType);
                            }

                            var subContext = _sqlExpressionBuilder.SelectRows(context,
                                detailSheet, DataFieldPredicate, DataFieldMapping);
                            var wherePerSheet = _sqlExpressionBuilder.BuildPredicate(subContext,
                                detailSheet, item.Value, typeMapping);
                            var wherePerSheetConnect =
                                _sqlExpressionBuilder.BuildLogicPredicate(wherePerSheet, true);
                            subContext.SelectExpression.ApplyPredicate(wherePerSheetConnect);
                            // The false argument marks the IN as not negated: a main row passes
                            // when its RID is among the ids the subquery returns.
                            var containsExpression =
                                _sqlExpressionBuilder.ExpressionFactory.In(queryContext.Rid,
                                    subContext.SelectExpression, false);
                            accumulatePredicates.Add(containsExpression);
                        }
                    }
                }
            }

            if (classWhere.Any())
            {
                var typeMapping = new Dictionary<int, RelationalTypeMapping>();
                foreach (var param in classWhere)
                {
                    // Only plain master fields (normalized id 0) get a type mapping here. Those of
                    // base type 4 switch to the Attachment operation.
                    var fieldProperty = main.Children.FirstOrDefault(e => e.Id == param.Identifier &&
                        e.NormalizedId == 0);
                    if (fieldProperty == null)
                    {
                        continue;
                    }

                    if (!typeMapping.ContainsKey(fieldProperty.Id))
                    {
                        typeMapping.Add(fieldProperty.Id, GetFieldTypeMapping(fieldProperty.BaseType));
                    }

                    if (fieldProperty.BaseType == 4)
                    {
                        param.WithOperation(PredicateOperation.Attachment);
                    }
                }

                var predicates = _sqlExpressionBuilder.BuildPredicate(context, main, classWhere, typeMapping);
                accumulatePredicates.Add(_sqlExpressionBuilder.BuildLogicPredicate(predicates, true));
            }

            if (accumulatePredicates.Any())
            {
                var joinPredicate = _sqlExpressionBuilder.BuildLogicPredicate(accumulatePredicates, true);
                if (joinPredicate != null)
                {
                    context.SelectExpression.ApplyPredicate(joinPredicate);
                }
            }
        }

        /// <summary>
        /// Appends ORDER BY terms from the parsed sort. A term without an identifier names a
        /// reserved column through GetReservedFieldsForOrderby. A term with one names a sheet
        /// field, read from the select's first table. Unknown names and ids are skipped.
        /// </summary>
        private void BuildOrdering(SelectContext context, QuerySourceContext queryContext,
            DataSheetEntity sheet, IReadOnlyList<OrderParam> orderParam)
        {
            var select = context.SelectExpression;
            var masterAlias = select.Tables.First();
            foreach (var orderBy in orderParam)
            {
                if (orderBy.Identifier == null)
                {
                    var reservedExpression = GetReservedFieldsForOrderby(orderBy.Expression, queryContext);
                    if (reservedExpression != null)
                    {
                        select.AppendOrdering(new OrderingExpression(reservedExpression, orderBy.IsAscending));
                    }
                    continue;
                }

                var target = sheet.Children.FirstOrDefault(e => e.Id == orderBy.Identifier);
                if (target == null)
                {
                    continue;
                }

                // The column always refers to the select's first table with normalized id 0.
                var column = new ExtSqlColumnExpression(orderBy.Identifier.Value, target.Column, masterAlias, 0);
                select.AppendOrdering(new OrderingExpression(column, orderBy.IsAscending));
            }

            // The sheet's configured orderings apply only when nothing is ordered yet. They go in
            // Seq order, OrderBy 1 ascending and any other nonzero value descending.
            if (!select.Orderings.Any())
            {
                foreach (var field in sheet.Children.Where(e =>
                    e.NormalizedId == 0 && e.OrderBy != 0).OrderBy(e => e.Seq))
                {
                    var sheetColumn =
                        new ExtSqlColumnExpression(field.Id, field.Column, queryContext.Main, 0);
                    select.AppendOrdering(new OrderingExpression(sheetColumn, field.OrderBy == 1));
                }
            }

            // RID descending is the last fallback when no ordering exists and the context has a
            // RID column.
            if (!select.Orderings.Any() && queryContext.Rid != null)
            {
                var defaultOrder = queryContext.Rid ?? _sqlExpressionBuilder.ExpressionFactory.Fragment("1");
                select.AppendOrdering(new OrderingExpression(defaultOrder, false));
            }
        }

        /// <summary>
        /// Maps a reserved sort name, compared without case, to its expression in the query
        /// context. For example, rid or RID gives queryContext.Rid, and an unknown name gives null,
        /// which BuildOrdering skips.
        /// </summary>
        private static SqlExpression GetReservedFieldsForOrderby(string column, QuerySourceContext queryContext)
        {
            return column.ToUpper() switch
            {
                "USER_NAME" => queryContext.FillUserName,
                "DEPT_NAME" => queryContext.FillDeptName,
                "LASTMODUSER" => queryContext.ModifyUserName,
                "LASTMODDATE" => queryContext.ModifyDate,
                "RID" => queryContext.Rid,
                _ => null
            };
        }

        /// <summary>
        /// Maps numeric field base types to relational type mappings: 1, 5 and 6 are strings, 2 is
        /// int, 3 is double, 4 is DateTime and 7 is bool.
        /// </summary>
        private static IReadOnlyDictionary<int, RelationalTypeMapping> CreateFieldTypeMapping(ISqlExpressionFactory factory)
        {
            return new Dictionary<int, RelationalTypeMapping>
            {
                [1] = factory.FindMapping(typeof(string)),
                [2] = factory.FindMapping(typeof(int)),
                [3] = factory.FindMapping(typeof(double)),
                [4] = factory.FindMapping(typeof(DateTime)),
                [5] = factory.FindMapping(typeof(string)),
                [6] = factory.FindMapping(typeof(string)),
                [7] = factory.FindMapping(typeof(bool)),
            };
        }

        /// <summary>
        /// The body runs on each read, so every access makes a new Lazy and builds the dictionary
        /// again once Value is read.
        /// </summary>
        private Lazy<IReadOnlyDictionary<int, RelationalTypeMapping>> FieldTypeMapping =>
            new Lazy<IReadOnlyDictionary<int, RelationalTypeMapping>>(
                () => CreateFieldTypeMapping(_sqlExpressionBuilder.ExpressionFactory));

        /// <summary>
        /// Returns null for any base type outside 1 to 7, for example 0 or 8.
        /// </summary>
        private RelationalTypeMapping GetFieldTypeMapping(int type)
        {
            if (!FieldTypeMapping.Value.TryGetValue(type, out var mapping))
            {
                return null;
            }

            return mapping;
        }

        /// <summary>
        /// Resets the parameter name generator, then returns a new batch holding just this command.
        /// </summary>
        private ModificationCommandBatch StartNewBatch(
            IModificationCommandBatchFactory factory,
            IParameterNameGenerator parameterNameGenerator,
            ModificationCommand modificationCommand)
        {
            parameterNameGenerator.Reset();
            var commandBatch = factory.Create();

            commandBatch.AddCommand(modificationCommand);

            return commandBatch;
        }

        /// <summary>
        /// Builds commands sheet by sheet: for each sheet it handles deletes, then updates, then
        /// inserts, but only for states flagged in state. func supplies the rows. Commands are
        /// grouped by sheet, whereas BatchCommands groups them by state across all sheets.
        /// </summary>
        private IEnumerable<ModificationCommand> CreateModificationCommands(
            IEnumerable<DataSheetEntity> templates,
            Func<DataSheetEntity, DataRowState, IEnumerable<DataRow>> func, DataRowState state,
            Func<string> generateParameterName)
        {
            var commands = new List<ModificationCommand>();
            foreach (var sheet in templates)
            {
                if (state.HasFlag(DataRowState.Deleted))
                {
                    var deleteRows = func.Invoke(sheet, DataRowState.Deleted);
                    if (deleteRows.Any())
                    {
                        CreateModificationCommand(sheet, deleteRows,
                            DataRowState.Deleted, generateParameterName, commands);
                    }
                }

                if (state.HasFlag(DataRowState.Modified))
                {
                    var modifiedRows = func.Invoke(sheet, DataRowState.Modified);
                    if (modifiedRows.Any())
                    {
                        CreateModificationCommand(sheet, modifiedRows, DataRowState.Modified, generateParameterName, commands);
                    }
                }

                if (state.HasFlag(DataRowState.Added))
                {
                    var addedRows = func.Invoke(sheet, DataRowState.Added);
                    if(addedRows.Any())
                    {
                        CreateModificationCommand(sheet, addedRows, DataRowState.Added, generateParameterName, commands);
                    }
                }
            }

            return commands;
        }

        /// <summary>
        /// Picks the sheet table's rows in the given state from the DataSet. A missing or empty
        /// table, or any other state, gives an empty list. Modified rows are taken through their
        /// current version.
        /// </summary>
        private static IEnumerable<DataRow> SelectRowFromTable(DataSet dataSet,
            DataSheetEntity sheet, DataRowState state)
        {
            var dataTable = dataSet.Tables[sheet.TableName];
            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                return new List<DataRow>(0);
            }

            return state switch
            {
                DataRowState.Deleted => dataTable.Select(null, null, DataViewRowState.Deleted),
                DataRowState.Modified => dataTable.Select(null, null, DataViewRowState.ModifiedCurrent),
                DataRowState.Added => dataTable.Select(null, null, DataViewRowState.Added),
                _ => new List<DataRow>(0)
            };
        }

        /// <summary>
        /// The modification commands of the rows selectSource gives for each sheet and state, in
        /// batches. Saving a modified record also deletes and adds rows; deletes run first and
        /// take the detail sheets before the master, the other states the master first.
        /// </summary>
        private IEnumerable<ModificationCommandBatch> BatchCommands(IModificationCommandBatchFactory factory,
            IParameterNameGenerator parameterNameGenerator, IEnumerable<DataSheetEntity> sheets,
            Func<DataSheetEntity, DataRowState, IEnumerable<DataRow>> selectSource, DataRowState state)
        {
            var commands = new List<ModificationCommand>();
            // When state is exactly Modified, all three steps run. Otherwise only the flagged ones
            // run, so Added | Deleted runs Deleted and then Added.
            var states = new[] { DataRowState.Deleted, DataRowState.Modified, DataRowState.Added }
                .Where(e => state == DataRowState.Modified || state.HasFlag(e));
            foreach (var rowState in states)
            {
                // With sheets [M, D], where M is the master, deletes run D then M, while updates
                // and inserts run M then D.
                var ordered = rowState == DataRowState.Deleted
                    ? sheets.Where(e => e.Type != (int)DataSheetType.Master).Concat(sheets.Where(e => e.Type == (int)DataSheetType.Master))
                    : sheets.Where(e => e.Type == (int)DataSheetType.Master).Concat(sheets.Where(e => e.Type != (int)DataSheetType.Master));
                foreach (var sheet in ordered)
                {
                    // A null row set counts as empty. All commands share one parameter name
                    // generator, so parameter names stay distinct across every batch.
                    var rows = selectSource(sheet, rowState)?.ToList();
                    if (rows != null && rows.Any())
                    {
                        CreateModificationCommand(sheet, rows, rowState, parameterNameGenerator.GenerateNext, commands);
                    }
                }
            }

            var batches = new List<ModificationCommandBatch>();
            // AddCommand returns false when the batch cannot take the command. The full batch is
            // kept and the command starts a new one. A batch left with no commands is not
            // returned, so no commands give an empty list.
            var batch = factory.Create();
            foreach (var command in commands)
            {
                if (!batch.AddCommand(command))
                {
                    batches.Add(batch);
                    batch = factory.Create();
                    batch.AddCommand(command);
                }
            }
            if (batch.ModificationCommands.Count > 0)
            {
                batches.Add(batch);
            }
            return batches;
        }

        /// <summary>
        /// Turns each row into a DbModificationCommand for the sheet's table. properties holds the
        /// reserved columns chosen by state and sheet type. values holds the sheet's own fields,
        /// and condFields the field ids that become conditions.
        /// </summary>
        private void CreateModificationCommand(DataSheetEntity sheet, IEnumerable<DataRow> data,
            DataRowState state, Func<string> generateParameterName, IList<ModificationCommand> commands)
        {
            // Properties are cached per field id on the instance, so each field's relational
            // mapping is resolved once.
            DataFieldProperty GetPropertiesFromCache(DataFieldEntity field)
            {
                if (!_fieldPropertyCache.TryGetValue(field.Id, out var property))
                {
                    property = new DataFieldProperty(field);
                    property.WithRelationalMapping(_provider.RelationalTypeMappingSource,
                        _modelGenerationHelper.Service.PropertyWithoutValueGeneration);
                    _fieldPropertyCache[field.Id] = property;
                }

                return property;
            }

            var condFields = new HashSet<int>();
            IList<DataFieldProperty> properties = new List<DataFieldProperty>();
            var values = Enumerable.Empty<DataFieldProperty>();
            var commandState = EntityState.Unchanged;
            switch (state)
            {
                // An insert writes the id column. The master also gets fill user, organisation,
                // workflow, fill date, state and tag. Detail sheets add the index, and context
                // sheets add index, sequence and depth.
                case DataRowState.Added:
                    commandState = EntityState.Added;
                    properties.Add(ReservedField[DefinedColumn.Id]);
                    if (sheet.Type == (int)DataSheetType.Master)
                    {
                        properties.Add(ReservedField[DefinedColumn.FillUid]);
                        properties.Add(ReservedField[DefinedColumn.FillOid]);
                        properties.Add(ReservedField[DefinedColumn.Workflow]);
                        properties.Add(ReservedField[DefinedColumn.FiilDate]);
                        properties.Add(ReservedField[DefinedColumn.State]);
                        properties.Add(ReservedField[DefinedColumn.Tag]);
                    }
                    else if (sheet.Type == (int)DataSheetType.Detail)
                    {
                        properties.Add(ReservedField[DefinedColumn.Index]);
                    }
                    else if (sheet.Type == (int)DataSheetType.Context)
                    {
                        properties.Add(ReservedField[DefinedColumn.Index]);
                        properties.Add(ReservedField[DefinedColumn.Seq]);
                        properties.Add(ReservedField[DefinedColumn.Depth]);
                    }

                    // values is a lazy Select that runs again for every row; the cache keeps that
                    // from rebuilding properties.
                    values = sheet.Children.Select(e => GetPropertiesFromCache(e));

                    break;
                // A delete writes no column. condFields gets -1, plus -2 on detail and context
                // sheets. ReservedFieldFactory gives each reserved field its negated enum value as
                // id, so these mark the reserved fields of enum values 1 and 2 as conditions.
                case DataRowState.Deleted:
                    commandState = EntityState.Deleted;
                    properties.Add(ReservedField[DefinedColumn.Id]);
                    condFields.Add(-1);
                    if (sheet.Type == (int)DataSheetType.Detail || sheet.Type == (int)DataSheetType.Context)
                    {
                        properties.Add(ReservedField[DefinedColumn.Index]);
                        condFields.Add(-2);
                    }

                    break;
                // An update uses the same conditions, writes every plain field and, on the master,
                // the modifying user and date.
                case DataRowState.Modified:
                    commandState = EntityState.Modified;
                    properties.Add(ReservedField[DefinedColumn.Id]);
                    condFields.Add(-1);
                    if (sheet.Type == (int)DataSheetType.Master)
                    {
                        properties.Add(ReservedField[DefinedColumn.ModUid]);
                        properties.Add(ReservedField[DefinedColumn.ModDate]);
                    }
                    else if (sheet.Type == (int)DataSheetType.Detail || sheet.Type == (int)DataSheetType.Context)
                    {
                        properties.Add(ReservedField[DefinedColumn.Index]);
                        condFields.Add(-2);
                    }

                    values = sheet.Children.Select(e => GetPropertiesFromCache(e));

                    break;
            }

            // A reserved column is written only when it is not a condition and the command is not
            // a delete. For an update of a master row, the id serves only as a condition while the
            // modifying user and date are written.
            bool IsSuperPermission(DataFieldProperty e) =>
                !condFields.Contains(e.DataField.Id) && !(commandState == EntityState.Deleted);

            // Deleted rows only have an original version, so their condition values are read from
            // it. Other rows use current values.
            var version = commandState != EntityState.Deleted ? DataRowVersion.Current : DataRowVersion.Original;
            foreach (var row in data)
            {
                var columns = new List<ColumnModification>();
                // Values are read from the row by property name, so the DataTable needs a column
                // under every property's name, reserved ones included, or the indexer throws.
                columns.AddRange(properties.Select(e =>
                    new DbColumnModification(e.Name, null, row[e.Name, version], e, generateParameterName,
                        isRead: false, isWrite: IsSuperPermission(e), isKey: false,
                        isCondition: condFields.Contains(e.DataField.Id))));
                columns.AddRange(values.Select(e =>
                    new DbColumnModification(e.Name, null, row[e.Name, version], e, generateParameterName,
                        isRead: false, isWrite: true, isKey: false, isCondition: false)));
                commands.Add(new DbModificationCommand(sheet.TableName, commandState, columns));
            }
        }

        /// <summary>
        /// Built on first access with the provider's relational type mapping source. Every later
        /// read returns that same dictionary.
        /// </summary>
        private IReadOnlyDictionary<DefinedColumn, DataFieldProperty> ReservedField
        {
            get
            {
                return NonCapturingLazyInitializer.EnsureInitialized(ref _reservedField,
                    _provider.RelationalTypeMappingSource, ReservedFieldFactory);
            }
        }

        /// <summary>
        /// Makes a synthetic field and property for each DefinedColumn value from 1 to 15 except
        /// ModOid, giving 14 entries. Each field's id is the negated enum value, so value 3 gets id
        /// -3. Name is the generated native name, and Column and NormalizedName are the normalized
        /// column name.
        /// </summary>
        private IReadOnlyDictionary<DefinedColumn, DataFieldProperty> ReservedFieldFactory(
            IRelationalTypeMappingSource mappingSource)
        {
            var objectNameGenerator = _nameGeneratorFactory.CreateObjectNameGenerator();
            var reservedFieldCache =
                new Dictionary<DefinedColumn, DataFieldProperty>();
            foreach (var i in Enumerable.Range(1, 15))
            {
                var defined = (DefinedColumn) i;
                if (defined == DefinedColumn.ModOid)
                {
                    continue;
                }

                var field = new DataFieldEntity
                {
                    Id = -i, Name = objectNameGenerator.GenerateNativedName(defined),
                    NormalizedId = i, Column = objectNameGenerator.GenerateNormalizedColumnName(defined)
                };
                field.NormalizedName = field.Column;
                var property = new DataFieldProperty(field);
                property.WithRelationalMapping(mappingSource,
                    _modelGenerationHelper.Service.PropertyWithoutValueGeneration);
                reservedFieldCache[defined] = property;
            }

            return reservedFieldCache;
        }

        /// <summary>
        /// Imports Excel rows of several sheets as form records. Each master row identifier, in
        /// order, becomes one record with a RID from a sequence generator. The matching rows of
        /// every sheet get reserved values and serial numbers. Returns importCount, failedCount and
        /// timecost, plus error after a failed one-time import.
        /// </summary>
        public async Task<object> ImportAsync(
            IDictionary<DataSheetEntity, IList<ExcelDataRow>> source, FormImportRequest parameter)
        {
            var tableSource = source.ToDictionary(e => e.Key, e => new TableSource(e.Key, e.Value));
            source.ToDictionary(e => e.Key, e => e.Value.First().DataRow.Table);

            var master = source.First(e => e.Key.Type == (int)DataSheetType.Master);
            // One entry per master row. The count sizes the RID sequence request below.
            var mappingRid = master.Value.Select(e => e.Identifier).ToList();

            // 附加额外属性
            var specification = _provider.Context.GetService<IDataSpecRepository>();
            var sequenceValueGeneratorFactory = _provider.Context.GetService<ISequenceValueGeneratorFactory>();
            var generator = sequenceValueGeneratorFactory.Create(GeneratorIdentity.FormReport,
                mappingRid.Count, _logger);
            var fieldNumbering = new Dictionary<DataFieldEntity, NumberingSource>();
            var sheetNumbering = new Dictionary<int, Action<ExcelDataRow>>();
            var sheetAdditional = new Dictionary<int, Action<ExcelDataRow, ReservedSource>>();
            // Fields with SpecType 4 are bound to a serial number spec. Each maps to its spec id
            // and to the row count of its sheet, which is how many numbers it needs.
            var fieldSpec = source.SelectMany(e => e.Key.Children.Where(f => f.SpecType == 4)
                    .Select(f => (f, f.SpecId(), e.Value.Count)))
                .ToDictionary(e => e.Item1, e => (e.Item2, e.Count));
            var templateId = source.First().Key.Owner;
            if (fieldSpec.Any())
            {
                var specSet = fieldSpec.Select(e => e.Value.Item1).ToHashSet();
                var entities = await specification
                    .GetEntityListAsync<DataSpecSerialEntity>(e => specSet.Contains(e.Id));
                // Throws when any bound spec id has no stored entity.
                var removeItem = fieldSpec.FirstOrDefault(e => entities.All(x => x.Id != e.Value.Item1));
                if (removeItem.Key != null)
                {
                    throw new ArgumentException("Error:字段上绑定的自动编号规范已不存在");
                }

                var specParameter = new DataSpecSerialRequest
                {
                    Uid = parameter.Uid, TemplateId = templateId, State = 2
                };
                // Fields sharing a spec get one block of numbers: their row counts are summed,
                // requested once, and served by one shared NumberingSource. A spec used by a
                // master field over 10 rows and a detail field over 25 rows requests 35 numbers.
                // Removing the spec id from specSet stops a later binding from requesting again.
                foreach (var item in fieldSpec)
                {
                    var specId = item.Value.Item1;
                    if (!specSet.Contains(specId))
                    {
                        continue;
                    }

                    specSet.Remove(specId);
                    var bindings = fieldSpec.Where(e => e.Value.Item1 == specId);
                    var sum = bindings.Sum(e => e.Value.Item2);
                    if (sum <= 0)
                    {
                        continue;
                    }

                    specParameter.Num = sum;
                    specParameter.FieldId = 0;
                    specParameter.RecordId = 0;
                    var updatable = new NumberingSource(
                        await specification.GetSerialNumber(entities.First(e => e.Id == specId), specParameter));
                    foreach (var binding in bindings)
                    {
                        fieldNumbering[binding.Key] = updatable;
                    }
                }
            }

            var reservedColumns = new[]
            {
                DefinedColumn.Id, DefinedColumn.FillUid, DefinedColumn.FillOid,
                DefinedColumn.FiilDate, DefinedColumn.Workflow,
                DefinedColumn.State, DefinedColumn.Tag
            };
            var detailColumns = new[] {DefinedColumn.Id, DefinedColumn.Index};

            foreach (var (key, value) in tableSource)
            {
                // Only fields owned by this sheet take part in its numbering action.
                var mapping =
                    fieldNumbering.Where(e => key.Id == e.Key.Owner).ToDictionary(e => e.Key.Id, e => e.Value);
                if (mapping.Any())
                {
                    sheetNumbering[key.Id] = row => { UpdateRowNumbering(row, mapping); };
                }

                if (key.Type == (int)DataSheetType.Master)
                {
                    // UpdateReservedColumn adds the reserved columns to the sheet's Excel
                    // DataTable, which changes that table. The master gets id, fill user,
                    // organisation, date, workflow, state and tag; other sheets get id and index.
                    var mainMapping = UpdateReservedColumn(value.DataTable, reservedColumns);
                    sheetAdditional[key.Id] = (row, reserved) =>
                    {
                        UpdateRowReserved(row, reserved, mainMapping);
                    };
                    continue;
                }

                var detailMapping = UpdateReservedColumn(value.DataTable, detailColumns);
                sheetAdditional[key.Id] = (row, reserved) =>
                {
                    UpdateRowReserved(row, reserved, detailMapping);
                };
            }

            var stopWatch = new Stopwatch();
            stopWatch.Start();
            var importCount = 0;
            var failedCount = 0;
            // One ReservedSource is reused for every record. Only its RID and index change per
            // record, and the fill date is taken once, here.
            var reserved = new ReservedSource(0, 0, (int) parameter.Uid, parameter.DeptId, DateTime.Now);
            var report = new Dictionary<DataSheetEntity, IList<ExcelDataRow>>();
            // Each sheet's TableSource advances its own cursor, so every sheet must list its rows
            // in the same identifier order as the master rows.
            foreach (var identifier in mappingRid)
            {
                if (report.Any())
                {
                    report.Clear();
                }

                foreach (var (dataSheet, tableSlice) in tableSource)
                {
                    var dataRows = tableSlice.GetNextDataRows(identifier);
                    if (dataRows.Any())
                    {
                        report[dataSheet] = dataRows;
                    }
                }

                if (!report.Any())
                {
                    continue;
                }

                // A RID is drawn only for identifiers that produced rows.
                reserved.ResetRid(generator.Next());
                // Numbers drawn for this record form a scope. It is committed on success or
                // rewound on failure.
                NumberingSource.BeginScopes(fieldNumbering.Values);
                UpdateReport(report, reserved, sheetNumbering, sheetAdditional);
                // Step mode writes and commits this record alone. On success its numbers are
                // stamped with the user, template, new RID and state 2, and the context is saved.
                if (!parameter.ImportOneTime())
                {
                    var importException = await ImportReportAsync(report);
                    if (importException == null)
                    {
                        importCount++;
                        NumberingSource.CommitScopes(fieldNumbering.Values, parameter.Uid,
                            templateId, reserved.Rid, 2);
                        await _provider.Context.SaveChangesAsync();
                        continue;
                    }

                    // On failure the scope is rewound, so the next record reuses the same numbers.
                    // The error text goes to the first master row of the report.
                    failedCount++;
                    NumberingSource.ReleaseScopes(fieldNumbering.Values);
                    var mainRow = report.First(e => e.Key.Type == (int)DataSheetType.Master).Value
                        .FirstOrDefault();
                    mainRow.Error = importException.Message;
                    _logger.LogInformation("Failed step import total count {0}, current data identifier {0}",
                        failedCount, mainRow.Identifier);
                    continue;
                }

                // One-time mode writes nothing yet and stamps this record's numbers with its RID
                // now.
                NumberingSource.UpdateScopes(fieldNumbering.Values, parameter.Uid,
                    templateId, reserved.Rid, 2);
            }

            stopWatch.Stop();

            var result = new Dictionary<string, object>();
            if (parameter.ImportOneTime())
            {
                _logger.LogInformation("One-time import preprocess finished in {0}ms",
                    stopWatch.ElapsedMilliseconds);
                // Start resumes the stopped stopwatch, so timecost covers preprocessing plus the
                // bulk copy.
                stopWatch.Start();
                var importException = await ImportReportAsync(tableSource.Values);
                stopWatch.Stop();
                // In one-time mode all master rows succeed or fail together, so both counts start
                // at the master row count.
                importCount = failedCount = tableSource.First(e => e.Key.Type == (int)DataSheetType.Master).Value
                    .GetRowCount();
                if (importException == null)
                {
                    _logger.LogInformation(
                        "Successed one-time import total count {0}, finished in {1}ms", importCount,
                        stopWatch.ElapsedMilliseconds);
                    failedCount = 0;
                }
                else
                {
                    _logger.LogInformation(
                        "Failed one-time import total count {0}, finished in {1}ms", failedCount,
                        stopWatch.ElapsedMilliseconds);
                    importCount = 0;
                    result["error"] = importException.Message;
                    // In one-time mode the scope the constructor opened is still open, since
                    // BeginScopes does nothing while a scope is open. It spans every number drawn
                    // from position 0. Committing with zeros resets the user, template, record and
                    // state of every drawn number that has an Id.
                    NumberingSource.CommitScopes(fieldNumbering.Values, 0, 0, 0, 0);
                }
            }
            else
            {
                _logger.LogInformation("Successed step import total count {0},finished in {1}ms",
                    importCount, stopWatch.ElapsedMilliseconds);
                NumberingSource.BeginScopes(fieldNumbering.Values);
                NumberingSource.CommitScopes(fieldNumbering.Values, 0, 0, 0, 0);
            }

            // Saves the context in both modes before the result is built.
            await _provider.Context.SaveChangesAsync();
            result["importCount"] = importCount;
            result["failedCount"] = failedCount;
            result["timecost"] = stopWatch.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Inserts one record's rows in one transaction through BatchCommands with the Added state,
        /// so the master goes in before the other sheets. Returns null on success. On failure it
        /// rolls back, logs, and returns the inner exception when there is one, else the exception
        /// itself.
        /// </summary>
        private async Task<Exception> ImportReportAsync(
            IReadOnlyDictionary<DataSheetEntity, IList<ExcelDataRow>> report)
        {
            var dataSheets = report.Keys;
            var conn = _provider.Context.GetService<IRelationalConnection>();
            IDbContextTransaction transaction = null;
            Exception error = null;
            try
            {
                var parameterNameGenerator = _nameGeneratorFactory.CreateParameterNameGenerator();
                var factory = _provider.Context.GetService<IModificationCommandBatchFactory>();
                var batchExecutor = _provider.Context.GetService<IBatchExecutor>();
                var commands = BatchCommands(factory, parameterNameGenerator, dataSheets,
                    (sheet, state) => report[sheet].Select(e => e.DataRow), DataRowState.Added);

                await conn.OpenAsync(default);
                transaction = await conn.BeginTransactionAsync();
                await batchExecutor.ExecuteAsync(commands, conn);
                transaction.Commit();
            }
            catch (Exception exception)
            {
                transaction?.Rollback();
                _logger.LogError(exception, "Import single report error");
                return exception.InnerException ?? exception;
            }
            finally
            {
                transaction?.Dispose();
                conn.Close();
            }

            return error;
        }

        /// <summary>
        /// Bulk-copies every source's rows inside one transaction and bulk scope. Each source's
        /// columns are mapped by name, ignoring case, to its database table's schema, and unmatched
        /// columns stay unmapped. Sources without rows are skipped. Returns null on success, or the
        /// inner or outer exception after rollback and logging.
        /// </summary>
        private async Task<Exception> ImportReportAsync(IEnumerable<TableSource> sources)
        {
            var conn = _provider.Context.GetService<IRelationalConnection>();
            IDbContextTransaction transaction = null;
            IDisposable bulkScope = null;
            try
            {
                var schema = _provider.Context.GetService<IInformationSchema>();
                var bulkCopy = _provider.Context.GetService<ISqlBulkCopy>();
                await conn.OpenAsync(default);
                transaction = await conn.BeginTransactionAsync();
                bulkScope = bulkCopy.BeginBulkScope();
                foreach (var source in sources)
                {
                    var rows = source.GetDataRows();
                    if (!rows.Any())
                    {
                        continue;
                    }

                    var sheet = source.SheetEntity;
                    var targetTable = source.DataTable;
                    var tableSchema = await schema.GetTableSchemaAsync(_provider, sheet.TableName);
                    var fieldMapping =
                        tableSchema.ToDictionary(e => e.Column, e => e.Seq - 1,
                            StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < targetTable.Columns.Count; i++)
                    {
                        var column = targetTable.Columns[i];
                        var keyValue = fieldMapping.FirstOrDefault(e =>
                            column.ColumnName.Equals(e.Key, StringComparison.OrdinalIgnoreCase));
                        if (keyValue.Key != null)
                        {
                            bulkCopy.AddColumnMapping(new BulkCopyColumnMapping(i, keyValue.Key));
                        }
                    }

                    await bulkCopy.WriteToServerAsync(rows, sheet.TableName);
                }

                await transaction.CommitAsync();
            }
            catch (Exception exception)
            {
                if (transaction != null)
                {
                    await transaction.RollbackAsync();
                }

                _logger.LogWarning(exception, "Import bulk report error");
                return exception.InnerException ?? exception;
            }
            finally
            {
                bulkScope?.Dispose();
                conn.Close();
            }

            return null;
        }

        /// <summary>
        /// Writes the next serial code into the row's column for each numbered field. Fields
        /// missing from the row's column mapping are skipped and consume no number.
        /// </summary>
        private static void UpdateRowNumbering(ExcelDataRow row, IDictionary<int, NumberingSource> mapping)
        {
            if (mapping == null || !mapping.Any())
            {
                return;
            }

            foreach (var (key, value) in mapping)
            {
                if (!row.ColumnMapping.TryGetValue(key, out var column))
                {
                    continue;
                }

                row.DataRow[column] = value.Next(key);
            }
        }

        /// <summary>
        /// Copies reserved values into the columns that UpdateReservedColumn added. Reading
        /// source.Index advances it, so a sheet whose mapping includes Index gets 0, 1, 2 on its
        /// rows after ResetIndex.
        /// </summary>
        private static void UpdateRowReserved(ExcelDataRow row, ReservedSource source,
            IReadOnlyDictionary<DefinedColumn, DataColumn> mapping)
        {
            if (mapping == null || !mapping.Any())
            {
                return;
            }

            foreach (var (key, value) in mapping)
            {
                switch (key)
                {
                    case DefinedColumn.Id:
                        row.DataRow[value] = source.Rid;
                        break;
                    case DefinedColumn.Index:
                        row.DataRow[value] = source.Index;
                        break;
                    case DefinedColumn.FillUid:
                        row.DataRow[value] = source.FillUid;
                        break;
                    case DefinedColumn.FillOid:
                        row.DataRow[value] = source.FillOrg;
                        break;
                    case DefinedColumn.FiilDate:
                        row.DataRow[value] = source.FillDate;
                        break;
                    case DefinedColumn.Workflow:
                        row.DataRow[value] = source.Workflow;
                        break;
                    case DefinedColumn.State:
                        row.DataRow[value] = source.State;
                        break;
                    case DefinedColumn.Tag:
                        row.DataRow[value] = source.Tag;
                        break;
                }
            }
        }

        /// <summary>
        /// Adds one typed column per listed reserved column, named by its reserved database column,
        /// and returns the new columns keyed by DefinedColumn. Integer kinds become int, workflow
        /// becomes bool and dates become DateTime. Values outside the switch add nothing. A name
        /// the table already holds makes Columns.Add throw.
        /// </summary>
        private IReadOnlyDictionary<DefinedColumn, DataColumn> UpdateReservedColumn(DataTable table,
            DefinedColumn[] columns)
        {
            if (table == null || columns.Length == 0)
            {
                return null;
            }

            var mapping = new Dictionary<DefinedColumn, DataColumn>();
            foreach (var defined in columns)
            {
                DataColumn column = null;
                switch (defined)
                {
                    case DefinedColumn.Id:
                    case DefinedColumn.Index:
                    case DefinedColumn.Depth:
                    case DefinedColumn.Seq:
                    case DefinedColumn.FillUid:
                    case DefinedColumn.FillOid:
                    case DefinedColumn.ModUid:
                    case DefinedColumn.State:
                    case DefinedColumn.Tag:
                        column = table.Columns.Add(ReservedField[defined].DataField.Column, typeof(int));
                        break;
                    case DefinedColumn.Workflow:
                        column = table.Columns.Add(ReservedField[defined].DataField.Column, typeof(bool));
                        break;
                    case DefinedColumn.FiilDate:
                    case DefinedColumn.ModDate:
                        column = table.Columns.Add(ReservedField[defined].DataField.Column, typeof(DateTime));
                        break;
                }

                if (column != null)
                {
                    mapping[defined] = column;
                }
            }

            return mapping;
        }

        /// <summary>
        /// Applies numbering, then reserved values, to each row of every sheet in the report,
        /// restarting the index at 0 per sheet. Sheets with no rows or with neither action are
        /// skipped.
        /// </summary>
        private static void UpdateReport(IDictionary<DataSheetEntity, IList<ExcelDataRow>> report,
            ReservedSource reservedSource, IDictionary<int, Action<ExcelDataRow>> sheetNumbering,
            IDictionary<int, Action<ExcelDataRow, ReservedSource>> sheetAdditional)
        {
            foreach (var (sheet, rows) in report)
            {
                if (!rows.Any())
                {
                    continue;
                }

                sheetNumbering.TryGetValue(sheet.Id, out var numbering);
                sheetAdditional.TryGetValue(sheet.Id, out var additional);
                if (numbering == null && additional == null)
                {
                    continue;
                }

                reservedSource.ResetIndex();
                foreach (var row in rows)
                {
                    numbering?.Invoke(row);
                    additional?.Invoke(row, reservedSource);
                }
            }
        }

        /// <summary>
        /// TableConverter renames columns in place and returns the same DataTable.
        /// </summary>
        private static ITableConverter CreateDataConverter(IReadOnlyList<SqlExpression> projects)
        {
            return new TableConverter(projects);
        }

        private static ITableConverter CreateHistoryDataConverter(IReadOnlyList<SqlExpression> projects,
            IReadOnlyDictionary<int, DataFieldEntity> mapping)
        {
            return new HistoryTableConverter(projects, mapping);
        }

        private partial class UserPermission
        {
            /// <summary>
            /// Stays Unknown, the enum default, until something sets it.
            /// </summary>
            public UserPermissionType Permission { get; private set; }

            /// <summary>
            /// Hash of the last user, template and form ids given to TryUpdateCode; 0 before the
            /// first call.
            /// </summary>
            private int _cacheCode = 0;

            public IReadOnlyCollection<int> DeptSet => _deptSet;

            public IReadOnlyCollection<string> DeptPathSet => _deptPathSet;

            public IReadOnlyCollection<int> UserSet => _userSet;

            public IReadOnlyCollection<CommandEntity> ViewCommands => _viewCommands;

            private readonly HashSet<int> _userSet = new HashSet<int>();
            private readonly HashSet<int> _deptSet = new HashSet<int>(16);
            private readonly HashSet<string> _deptPathSet = new HashSet<string>(16, StringComparer.OrdinalIgnoreCase);
            private readonly List<CommandEntity> _viewCommands = new List<CommandEntity>();

            /// <summary>
            /// Stores the new hash and returns true when the uid, tid and fid combination hashes
            /// differently from the stored one. Returns false when the hash matches.
            /// HashCode.Combine gives equal results only within one process, which fits an
            /// in-memory check.
            /// </summary>
            private bool TryUpdateCode(int uid, int tid, int fid)
            {
                var code = HashCode.Combine(uid, tid, fid);
                var flag = code != _cacheCode;
                if (flag)
                {
                    _cacheCode = code;
                }

                return flag;
            }
        }

        /// <summary>
        /// Holds the reserved values written into imported rows. Only the RID and the row index
        /// change after construction. Workflow is always false, State defaults to 1 and Tag to 0.
        /// </summary>
        private class ReservedSource
        {
            private int _index;

            public ReservedSource(int rid, int index, int fillUid, int fillOrg, DateTime fillDate,
                int state = 1, int tag = 0)
            {
                _index = index;
                Rid = rid;
                FillUid = fillUid;
                FillOrg = fillOrg;
                FillDate = fillDate;
                Workflow = false;
                State = state;
                Tag = tag;
            }

            public int Rid { get; private set; }

            /// <summary>
            /// Post-increment: each read returns the current value and then advances it, so
            /// successive reads give 0, 1, 2.
            /// </summary>
            public int Index => _index++;

            public int FillUid { get; }

            public int FillOrg { get; }

            public DateTime FillDate { get; }

            public bool Workflow { get; }

            public int State { get; }

            public int Tag { get; }

            public void ResetIndex()
            {
                _index = 0;
            }

            public void ResetRid(int value)
            {
                Rid = value;
            }
        }

        /// <summary>
        /// Wraps one sheet's Excel rows with a forward-only cursor that hands them out one
        /// identifier group at a time.
        /// </summary>
        private class TableSource
        {
            private int m_index = 0;
            private readonly IList<ExcelDataRow> _data;

            public TableSource(DataSheetEntity sheetEntity, IList<ExcelDataRow> dataRows)
            {
                SheetEntity = sheetEntity;
                _data = dataRows;
            }

            public DataSheetEntity SheetEntity { get; }

            /// <summary>
            /// The table of the first row, or null when the sheet has no rows.
            /// </summary>
            public DataTable DataTable => _data.FirstOrDefault()?.DataRow.Table;

            public int GetRowCount()
            {
                return _data.Count;
            }

            public DataRow[] GetDataRows()
            {
                return _data.Select(e => e.DataRow).ToArray();
            }

            public IList<ExcelDataRow> GetNextDataRows(int identifier)
            {
                // Takes the consecutive rows from the cursor that carry the identifier and moves
                // past them. For identifiers [1, 1, 2], asking for 1 returns two rows. Asking for
                // 3 next returns nothing and leaves the cursor on the row with 2.
                var data = _data.Skip(m_index).TakeWhile(e => e.Identifier == identifier).ToList();
                m_index += data.Count;
                return data;
            }
        }

        /// <summary>
        /// Hands out a block of reserved serial entities in order and tracks which belong to the
        /// record being imported. m_next points at the next unused entity. m_start marks the first
        /// entity of the open scope. m_update marks the first entity UpdateScope has not stamped
        /// yet.
        /// </summary>
        private class NumberingSource
        {
            private bool m_inscope = false;
            private int m_start = 0, m_next = 0, m_update = 0;
            private readonly IList<DataSpecSerialSetEntity> _numberings;

            public NumberingSource(IList<DataSpecSerialSetEntity> source)
            {
                _numberings = source;
                m_start = m_next = 0;
                // A new source starts with a scope already open at position 0.
                m_inscope = true;
            }

            /// <summary>
            /// Records which field took the number and returns its code. Asking for more numbers
            /// than the list holds makes the indexer throw.
            /// </summary>
            public string Next(int field)
            {
                var entity = _numberings[m_next++];
                entity.FieldId = field;
                return entity.SerialCode;
            }

            /// <summary>
            /// Opening a scope while one is open keeps the earlier start.
            /// </summary>
            public void BeginScope()
            {
                if (!m_inscope)
                {
                    m_start = m_next;
                    m_inscope = true;
                }
            }

            /// <summary>
            /// Rewinds to the scope start so the same numbers are handed out again. With a scope
            /// starting at 4 after numbers 4 and 5 were taken, the next number is 4.
            /// </summary>
            public void ReleaseScope()
            {
                if (m_inscope)
                {
                    m_next = m_start;
                    m_inscope = false;
                }
            }

            /// <summary>
            /// Stamps the entities taken since the scope opened that pass filter, then closes the
            /// scope at the current position. Does nothing when no scope is open.
            /// </summary>
            public void CommitScope(int uid, int tid, int rid, int state, Predicate<DataSpecSerialSetEntity> filter = null)
            {
                if (!m_inscope)
                {
                    return;
                }

                for (var i = m_start; i < m_next; i++)
                {
                    var entity = _numberings[i];
                    if (filter != null && !filter.Invoke(entity))
                    {
                        continue;
                    }

                    entity.UserId = uid;
                    entity.TemplateId = tid;
                    entity.RecordId = rid;
                    entity.State = state;
                }

                m_start = m_next;
                m_inscope = false;
            }

            /// <summary>
            /// Stamps entities from the last update position up to the current one, ignoring the
            /// scope, and moves the update position forward.
            /// </summary>
            public void UpdateScope(int uid, int tid, int rid, int state)
            {
                for (var i = m_update; i < m_next; i++)
                {
                    var entity = _numberings[i];
                    entity.UserId = uid;
                    entity.TemplateId = tid;
                    entity.RecordId = rid;
                    entity.State = state;
                }

                m_update = m_next;
            }

            public static void BeginScopes(IEnumerable<NumberingSource> sources)
            {
                foreach (var source in sources)
                {
                    source.BeginScope();
                }
            }

            public static void ReleaseScopes(IEnumerable<NumberingSource> sources)
            {
                foreach (var source in sources)
                {
                    source.ReleaseScope();
                }
            }

            public static void CommitScopes(IEnumerable<NumberingSource> sources,
                int uid, int tid, int rid, int state)
            {
                // CommitScopes stamps only entities whose Id is not null.
                static bool Predicate(DataSpecSerialSetEntity e) => e.Id != null;
                foreach (var source in sources)
                {
                    source.CommitScope(uid, tid, rid, state, Predicate);
                }
            }

            public static void UpdateScopes(IEnumerable<NumberingSource> sources, int uid, int tid,
                int rid, int state)
            {
                foreach (var source in sources)
                {
                    source.UpdateScope(uid, tid, rid, state);
                }
            }

        }

        /// <summary>
        /// Turns a loaded DataTable into the value a read returns: either the renamed table or a
        /// JSON array.
        /// </summary>
        private interface ITableConverter
        {
            object Convert(DataTable table);
        }

        /// <summary>
        /// Renames columns by ordinal from the select projection. Projections that are not
        /// ExtSqlColumnExpression keep the names the reader gave them.
        /// </summary>
        private class TableConverter : ITableConverter
        {
            private readonly IDictionary<int, string> _nameMapping;

            /// <summary>
            /// Ordinal i is paired with projection i, which matches the column order the reader
            /// returns.
            /// </summary>
            public TableConverter(IReadOnlyList<SqlExpression> projects)
            {
                var nameMapping = new Dictionary<int, string>();
                for (var i = 0; i < projects.Count; i++)
                {
                    if (projects[i] is not ExtSqlColumnExpression expression)
                    {
                        continue;
                    }

                    nameMapping[i] = GetOutputName(expression);
                }

                _nameMapping = nameMapping;
            }

            public object Convert(DataTable table)
            {
                foreach (var column in table.Columns.OfType<DataColumn>())
                {
                    if (_nameMapping.TryGetValue(column.Ordinal, out var name))
                    {
                        column.ColumnName = name;
                    }
                }

                return table;
            }

            /// <summary>
            /// Plain fields with normalized id 0 take their field id as text, so field 17 gives
            /// "17". Ids 1 to 4 take fixed names. Any other id becomes "r" plus the number, so 5
            /// gives "r5".
            /// </summary>
            private static string GetOutputName(ExtSqlColumnExpression expression)
            {
                switch (expression.NormalizedId)
                {
                    case 0:
                        return expression.ColumnId.ToString();
                    case 1:
                        return "ID";
                    case 2:
                        return "index";
                    case 3:
                        return "row";
                    case 4:
                        return "col";
                    default:
                        return "r" + expression.NormalizedId;
                }
            }
        }

        /// <summary>
        /// Turns rows into a JArray of JObjects. Only projections that are columns of fields on the
        /// sheet are kept, keyed by their column ordinal.
        /// </summary>
        private class HistoryTableConverter : ITableConverter
        {
            private readonly IReadOnlyDictionary<int, Tuple<string, Func<object, JToken>>> _rowConverter;

            public HistoryTableConverter(IReadOnlyList<SqlExpression> projects,
                IReadOnlyDictionary<int, DataFieldEntity> mapping)
            {
                var rowConverter = new Dictionary<int, Tuple<string, Func<object, JToken>>>(projects.Count);
                for (var i = 0; i < projects.Count; i++)
                {
                    if (projects[i] is not ExtSqlColumnExpression expression
                        || !mapping.TryGetValue(expression.ColumnId, out var property))
                    {
                        continue;
                    }

                    Func<object, JToken> func = null;
                    // Base types 5 and 6 are parsed from JSON text into an object. Every other
                    // type is copied as a plain value.
                    if (property.BaseType == 5 ||
                        property.BaseType == 6)
                    {
                        func = ReadObjectValue;
                    }
                    else
                    {
                        func = ReadPlainValue;
                    }

                    var outputName = GetOutputName(expression);
                    rowConverter[i] = Tuple.Create(outputName, func);
                }

                _rowConverter = rowConverter;
            }

            public object Convert(DataTable table)
            {
                var result = new JArray();
                foreach (var row in table.Rows.OfType<DataRow>())
                {
                    var jsonRow = new JObject();
                    // JObject.TryAdd keeps the first value when two projections share an output
                    // name.
                    foreach (var (key, value) in _rowConverter)
                    {
                        var converted = value.Item2(row[key]);
                        jsonRow.TryAdd(value.Item1, converted);
                    }

                    result.Add(jsonRow);
                }

                return result;
            }

            /// <summary>
            /// Reserved normalized ids get fixed names. Plain fields and unlisted ids become "f-"
            /// plus the field id, for example "f-17".
            /// </summary>
            private static string GetOutputName(ExtSqlColumnExpression expression)
            {
                switch (expression.NormalizedId)
                {
                    case 1:
                        return "rid";
                    case 2:
                        return "index";
                    case 3:
                        return "row";
                    case 4:
                        return "col";
                    case 5:
                        return "user_name";
                    case 7:
                        return "fillDate";
                    case 6:
                        return "dept_name";
                    case 8:
                        return "lastModUser";
                    case 10:
                        return "lastModDate";
                    case 14:
                        return "tag";
                    case 12:
                        return "lockState";
                    case 13:
                        return "reportStatus";
                    case 11:
                        return "inWorkflow";
                    case 15:
                        return "workflowStatus";
                    default:
                        return $"f-{ expression.ColumnId}";
                }
            }

            private static JToken ReadPlainValue(object o)
            {
                // DBNull becomes a JSON null; any other value is wrapped as it is.
                return new JValue(o == DBNull.Value ? null : o);
            }

            /// <summary>
            /// Returns null for anything that is not a string, DBNull included. Text that does not
            /// parse as a JSON object, such as an array or invalid JSON, also gives null.
            /// </summary>
            private static JToken ReadObjectValue(object o)
            {
                try
                {
                    return o is string convert ? JObject.Parse(convert) : null;
                }
                catch (Exception)
                {
                }

                return null;
            }
        }
    }
}
