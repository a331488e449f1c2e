/*
 * Copies the rows of one registered object from an external linked server into a local SQL Server
 * table, staging them as XML files under a per-tenant, per-object directory. Execute takes the
 * registration id from the Quartz job key and calls SyncTask, which loads the registration, its
 * linked server and an optional field-name sheet, then chains the steps: read the remote schema,
 * fetch rows, write XML in chunks, read the XML back and bulk copy it, delete the directory, and
 * dispose the remote connection. The steps share instance fields (_dataTable, _path,
 * _dbConnection, _connectionString, _stopwatch), so they depend on SyncTask having set those
 * fields and on running in this order. A state.txt file in the directory records the last finished
 * step, and the next run uses it to skip steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Quartz;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using System.IO;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A Quartz job whose job key name carries the id of the registered object to sync.
    /// </summary>
    public class SyncJob : DisposeJob
    {
        public const string GroupName = "SyncJob";
        public const string ManualGroupName = "manualSyncJob";
        private readonly ILogger _logger;

        /// <summary>
        /// Maximum number of rows written to each XML data file.
        /// </summary>
        private const int Num = 1000;

        /// <summary>
        /// Destination connection string of the current tenant, set by SyncTask and used by the
        /// read-back step.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Connection to the remote linked server, built in SyncTask and disposed by the last
        /// continuation of the chain.
        /// </summary>
        private DbConnection _dbConnection;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Holds the fetched rows between the fetch and write steps; its columns come from the
        /// schema step.
        /// </summary>
        private readonly DataTable _dataTable = new DataTable();
        private readonly IServiceProvider _provider;
        private readonly IDbConnectionBuilderFactory _factory;
        private readonly ISqlBulkCopy _bulkCopy;
        private readonly ISqlGenerationHelperFactory _sqlGenerationHelperFactory;
        /// <summary>
        /// Base staging directory named "collection" under the parent of the process working
        /// directory. SyncTask extends this field in place, so it points at the object's directory
        /// only after one SyncTask call on this instance.
        /// </summary>
        private string _path = Path.Combine(new DirectoryInfo("../").FullName, "collection");

        /// <summary>
        /// Dependencies are resolved from the provider once, when the job is built.
        /// </summary>
        public SyncJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            _logger = logger;
            _provider = provider;
            _factory = (IDbConnectionBuilderFactory)provider.GetService(typeof(IDbConnectionBuilderFactory));
            var provider1 = (IDbContextProvider)provider.GetService(typeof(IDbContextProvider));
            // The bulk copier is resolved from the DbContext's own service container, not from the
            // job's provider.
            _bulkCopy = provider1.Context.GetService<ISqlBulkCopy>();
            _sqlGenerationHelperFactory =
                (ISqlGenerationHelperFactory)provider.GetService(typeof(ISqlGenerationHelperFactory));
        }

        public override async Task Execute(IJobExecutionContext context)
        {
            try
            {
                // A job key name that is not numeric leaves id at 0, so it is treated like a
                // non-positive id and the job returns without work.
                int.TryParse(context.JobDetail.Key.Name, out var id);
                if (id <= 0)
                {
                    return;
                }
                // Exceptions thrown by SyncTask are caught below and are not passed on to Quartz.
                await SyncTask(id);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Builds and awaits the step chain for one registration. Each step is a Func&lt;Task&gt;
        /// factory and is invoked only inside its continuation, so a step starts only after the one
        /// before it has finished.
        /// </summary>
        public async Task SyncTask(int id)
        {
            var serviceProvider = _provider;

            // The tenant key becomes a directory segment, and the tenant connection string is the
            // target of the bulk copy.
            var tenantInfo = serviceProvider.GetService<ICurrentDbConnection>();
            var key = tenantInfo.Key;
            _connectionString = tenantInfo.ConnectionString;
            var repository = serviceProvider.GetService<ILinkedServerRepository>();

            var entity = await repository.GetRegisteredObjectAsync(e => e.Id == id);
            var linkServer = await repository.GetEntityAsync<LinkedServerEntity>(e => e.Id == entity.Owner);

            // The sheet may be null; the schema step checks for null before using its field names.
            var fakeSheet = await repository.GetLinkServerObjectFakeSheet(entity);
            
            var factory = serviceProvider.GetService<IDbConnectionBuilderFactory>();

            var connectionBuilder = factory.Create((DatabaseServer)linkServer.Type);
            // The connection is built from the linked server record itself, using the builder that
            // matches its server type.
            _dbConnection = connectionBuilder.FromObject(linkServer).BuildDbConnection();
            // Example: key "t1" and entity 42 give ../collection/t1/42. Because this combines onto
            // the field's current value, a second call on the same instance would nest another
            // key/id pair.
            _path = System.IO.Path.Combine(_path, key, entity.Id.ToString());
            if (!System.IO.Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }

            // With no state file, or with unreadable content, every step runs.
            var state = SyncStateType.None;

            var stateFile = Path.Combine(_path, "state.txt");

            if (File.Exists(stateFile))
            {
                using (var sr = new StreamReader(stateFile, detectEncodingFromByteOrderMarks: false))
                {
                    // UpdateSyncState writes the numbers 1 or 2, which Enum.TryParse accepts as
                    // numeric strings for Write and Read.
                    if (!Enum.TryParse(sr.ReadToEnd(), true, out state))
                    {
                        state = SyncStateType.None;
                    }
                }
            }

            // Clear removes rows only, so any columns already on the table stay.
            _dataTable.Clear();

            var fullTask = Task.CompletedTask;

            // The schema step always runs, because it fills entity.Columns and the _dataTable
            // columns that the later steps need.
            var task = fullTask.ContinueWith(task =>
                {
                    return GetDataSchemaAsync(entity, linkServer, fakeSheet)();
                },
                TaskContinuationOptions.NotOnFaulted).Unwrap();

            // State 1 (Write) means the XML files from an earlier run are still on disk, so the
            // fetch and write steps are skipped and the chain goes straight to the read-back.
            if ((state & SyncStateType.Write) == 0)
            {
                task = task.ContinueWith(task =>
                    {
                        return GetDataAsync(entity, linkServer)();
                    },
                    TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();

                // OnlyOnRanToCompletion cancels this continuation when the step before it faults.
                // Every later continuation with the same option is then cancelled as well, so no
                // step runs after a failure.
                task = task.ContinueWith(task =>
                    {
                        return WriteXmlAsync()();
                    },
                    TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();
            }

            // State 2 (Read) skips the read-back. Steps 2 and 3 still run in that case, because
            // the Write bit is not set.
            if ((state & SyncStateType.Read) == 0)
            {
                task = task.ContinueWith(task =>
                    {
                        return ReadXmlAsync(entity)();
                    },
                    TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();
            }

            // Deleting the directory also deletes state.txt, so a run that reaches this step
            // leaves the next run starting from state None.
            task = task.ContinueWith(task =>
                {
                    return ClearDataAsync()();
                },
                TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();

            // This continuation has no options, so it runs after success, fault or cancellation
            // alike and always releases the remote connection.
            task = task.ContinueWith(task => { _dbConnection.Dispose(); });

            // The awaited task is the dispose continuation, which completes normally even when an
            // earlier step failed. Step errors therefore surface only in the per-step error logs.
            await task;

            _logger.LogInformation($"sync data start , entity id-{entity.Id}");
        }

        /// <summary>
        /// Step 1 reads the remote column list and merges it with the registration. It adds one
        /// _dataTable column per remote column and replaces entity.Columns with the columns that
        /// matched a registered one.
        /// </summary>
        private Func<Task> GetDataSchemaAsync(LinkServerObjectRegistration entity, LinkedServerEntity linkServer, DataSheetEntity fakeSheet)
        {
            return async () =>
            {
                try
                {
                    _stopwatch.Restart();

                    // This call closes _dbConnection in its finally block. Later Dapper queries on
                    // it work because Dapper opens a closed connection itself and closes it again
                    // afterwards.
                    var columns = await GetLinkServerObjectColumns(_dbConnection, linkServer, entity.Name, entity.Schema);

                    foreach (var column in columns)
                    {
                        // A matched column takes its Id, Owner and stored Type from the
                        // registration. The stored Type then decides the .NET type chosen below.
                        var referColumn = entity.Columns.FirstOrDefault(e => e.ColumnName == column.ColumnName);
                        if (referColumn != null)
                        {
                            column.Id = referColumn.Id;
                            column.Owner = referColumn.Owner;
                            column.State = true;
                            column.Type = referColumn.Type;
                        }

                        // A display name from the sheet overrides the column name, for each remote
                        // column found in the sheet.
                        var field = fakeSheet?.Children.FirstOrDefault(e => e.Column == column.ColumnName);
                        if (field != null)
                        {
                            column.Name = field.Name;
                        }

                        // Every remote column gets a DataTable column, including unregistered
                        // ones, which is why the written schema can hold columns that the fetch
                        // step leaves empty.
                        _dataTable.Columns.Add(new DataColumn() { ColumnName = column.ColumnName, DataType = ConvertDataType(column.Type) });
                    }

                    // The column query does not select Id, so it keeps its default unless it was
                    // copied from a registered column above. Only those columns are fetched and
                    // bulk copied.
                    entity.Columns = columns.Where(e => e.Id > 0).ToList();

                    _stopwatch.Stop();
                    _logger.LogInformation($"sync data step 1 to get data schema succeed , spend time {_stopwatch.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    _logger.LogError("sync data step 1 to get data schema error ," + ex.Message);
                    throw;
                }
            };
        }

        /// <summary>
        /// Step 2 runs the SELECT built from entity.Columns and copies each result row into
        /// _dataTable.
        /// </summary>
        private Func<Task> GetDataAsync(LinkServerObjectRegistration entity, LinkedServerEntity linkServer)
        {
            return async () =>
            {
                try
                {
                    _stopwatch.Restart();
                    _dataTable.TableName = entity.Name;
                    // Dapper's untyped QueryAsync yields rows that can be read as
                    // IDictionary<string, object> keyed by column name. The TIMESTAMP casts keep
                    // the original names as aliases, so those lookups still match.
                    var cmd = BuildLinkServerObjectCommand(entity, linkServer).ToString();

                    var dynamics = await _dbConnection.QueryAsync(cmd);

                    foreach (IDictionary<string, object> dynamic in dynamics)
                    {
                        var row = _dataTable.NewRow();
                        foreach (var column in entity.Columns)
                        {
                            // Only registered columns are set here; the other columns of the new
                            // row stay DBNull.
                            row[column.ColumnName] = dynamic[column.ColumnName] ?? DBNull.Value;
                        }
                        _dataTable.Rows.Add(row);
                    }

                    _stopwatch.Stop();
                    _logger.LogInformation($"sync data step 2 to get data succeed , spend time {_stopwatch.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    _logger.LogError("sync data step 2 to get data error ," + ex.Message);
                    throw;
                }
            };
        }

        /// <summary>
        /// Step 3 writes the schema of _dataTable, then writes its rows in chunks of Num into the
        /// Data folder, and finally records state 1.
        /// </summary>
        public Func<Task> WriteXmlAsync()
        {
            return async () =>
            {
                try
                {
                    _stopwatch.Restart();

                    // The read-back step loads this schema before any data file, so the column
                    // types survive the round trip.
                    _dataTable.WriteXmlSchema(System.IO.Path.Combine(_path, "schema.xml"));

                    var dataRowCount = _dataTable.Rows.Count;
                    var collectionPath = Path.Combine(_path, "Data");
                    if (!Directory.Exists(collectionPath))
                    {
                        Directory.CreateDirectory(collectionPath);
                    }

                    {
                        // Files from an earlier write are removed first, so the read-back sees
                        // only this run's chunks.
                        var directory = new DirectoryInfo(collectionPath);
                        var files = directory.GetFiles("*.xml");

                        foreach (var file in files)
                        {
                            file.Delete();
                        }
                    }

                    // A second table with the same columns holds one chunk at a time and is
                    // cleared after each file.
                    var useDataTable = new DataTable { TableName = _dataTable.TableName };

                    foreach (DataColumn column in _dataTable.Columns)
                    {
                        useDataTable.Columns.Add(new DataColumn() { ColumnName = column.ColumnName, DataType = column.DataType });
                    }

                    // Example: 2500 rows give Ceiling(2.5) = 3 files: collect-0 holds rows 0–999,
                    // collect-1 rows 1000–1999, and collect-2 rows 2000–2499. With zero rows the
                    // loop does not run and only schema.xml is written.
                    for (var i = 0; i < Math.Ceiling(dataRowCount / (double)Num); i++)
                    {
                        var fileName = $"collect-{i}.xml";
                        for (var j = i * Num; j < ((Num) * (i + 1)); j++)
                        {
                            // This stops the last chunk at the final row when the row count is not
                            // a multiple of Num.
                            if (j > dataRowCount - 1)
                            {
                                break;
                            }
                            var row = useDataTable.NewRow();

                            foreach (DataColumn column in _dataTable.Columns)
                            {
                                //date type
                                if (column.DataType == typeof(DateTime))
                                {
                                    if (_dataTable.Rows[j][column.ColumnName] != DBNull.Value)
                                    {
                                        // The value is passed through a string formatted to whole
                                        // seconds, so fractional seconds do not reach the XML.
                                        row[column.ColumnName] =
                                            Convert.ToDateTime(_dataTable.Rows[j][column.ColumnName])
                                                .ToString("yyyy-MM-ddTHH:mm:ss");
                                    }
                                    else
                                    {
                                        row[column.ColumnName] = DBNull.Value;
                                    }
                                }
                                else
                                {
                                    row[column.ColumnName] = _dataTable.Rows[j][column.ColumnName] ?? DBNull.Value;
                                }
                            }

                            useDataTable.Rows.Add(row);
                        }

                        useDataTable.WriteXml(Path.Combine(collectionPath, fileName));

                        // Clear removes this chunk's rows, so the next file starts empty.
                        useDataTable.Clear();
                    }

                    _stopwatch.Stop();
                    _logger.LogInformation($"sync data step 3 to write xml succeed , spend time {_stopwatch.ElapsedMilliseconds}ms");

                    // The state is recorded only after every chunk has been written. A failure
                    // partway leaves the earlier state, and the next run rewrites all files.
                    UpdateSyncState(1);
                    await Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    _logger.LogError("sync data step 3 to write xml error ," + ex.Message);
                    throw;
                }
            };
        }

        /// <summary>
        /// Step 4 rebuilds the rows from schema.xml and every data file, deletes the current
        /// contents of the destination table, and bulk copies the rows in with same-name column
        /// mappings.
        /// </summary>
        public Func<Task> ReadXmlAsync(LinkServerObjectRegistration entity)
        {
            return async () =>
            {
                try
                {
                    _stopwatch.Restart();
                    var dataTable = new DataTable();
                    // This throws when schema.xml is missing, which faults the step.
                    dataTable.ReadXmlSchema(Path.Combine(_path, "schema.xml"));

                    var collectionPath = Path.Combine(_path, "Data");
                    // A missing Data folder ends the step normally without recording state 2, so
                    // the cleanup step still runs.
                    if (!Directory.Exists(collectionPath))
                    {
                        _logger.LogInformation($"no data xml file for entity id-{entity.Id}");
                        return;
                    }

                    var dirInfo = new DirectoryInfo(collectionPath);
                    var xmlFiles = dirInfo.GetFiles("*.xml");

                    // Each ReadXml call adds its file's rows to the same table, so all chunks end
                    // up in one table before the copy.
                    foreach (var fileInfo in xmlFiles)
                    {
                        dataTable.ReadXml(fileInfo.FullName);
                    }

                    // The destination is always SQL Server, reached through the tenant connection
                    // string captured in SyncTask.
                    var connectionBuilder = _factory.Create(DatabaseProviderType.SqlServer);
                    connectionBuilder.WithConnection(_connectionString);

                    //remove old data.
                    await connectionBuilder.BuildDbConnection().ExecuteAsync($"DELETE FROM {entity.Table}");

                    // Mappings use the same name on both sides and cover only registered columns.
                    foreach (var column in entity.Columns)
                    {
                        _bulkCopy.AddColumnMapping(new BulkCopyColumnMapping(column.ColumnName, column.ColumnName));
                    }

                    await _bulkCopy.WriteToServerAsync(dataTable, entity.Table);

                    _stopwatch.Stop();
                    _logger.LogInformation($"sync data step 4 to read xml succeed , spend time {_stopwatch.ElapsedMilliseconds}ms");

                    // Recorded after the bulk copy has finished.
                    UpdateSyncState(2);
                }
                catch (Exception ex)
                {
                    _logger.LogError("sync data step 4 to read xml error ," + ex.Message);
                    throw;
                }
            };
        }

        /// <summary>
        /// Step 5 deletes the whole object directory, including the XML files and state.txt.
        /// </summary>
        private Func<Task> ClearDataAsync()
        {
            return async () =>
            {
                try
                {
                    _stopwatch.Restart();
                    Directory.Delete(_path, true);
                    _stopwatch.Stop();
                    _logger.LogInformation($"sync data step 5 to clear data succeed , spend time {_stopwatch.ElapsedMilliseconds}ms");

                    await Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    _logger.LogError("sync data step 5 to clear data error ," + ex.Message);
                    throw;
                }
            };
        }

        /// <summary>
        /// Builds the SELECT for the registered columns in the dialect of the linked server; an
        /// unknown server type is handled with PostgreSQL quoting. The table is referenced only by
        /// entity.Name, and entity.Filter is appended unchanged after it.
        /// </summary>
        private StringBuilder BuildLinkServerObjectCommand(LinkServerObjectRegistration entity, LinkedServerEntity linkServer)
        {
            ISqlGenerationHelper helper;
            switch ((DatabaseServer)linkServer.Type)
            {
                case DatabaseServer.SQLServer:
                    helper = _sqlGenerationHelperFactory.Create(DatabaseProviderType.SqlServer);
                    break;
                case DatabaseServer.Oracle:
                    helper = _sqlGenerationHelperFactory.Create(DatabaseProviderType.Oracle);
                    break;
                case DatabaseServer.MySQL:
                    helper = _sqlGenerationHelperFactory.Create(DatabaseProviderType.MySql);
                    break;
                case DatabaseServer.PostgreSQL:
                    helper = _sqlGenerationHelperFactory.Create(DatabaseProviderType.PostgreSql);
                    break;
                default:
                    helper = _sqlGenerationHelperFactory.Create(DatabaseProviderType.PostgreSql);
                    break;
            }

            var columnNames = new List<string>();
            foreach (var column in entity.Columns)
            {
                var columnName = helper.DelimitIdentifier(column.ColumnName);
                // The check is case-sensitive, so it matches upper-case types such as
                // TIMESTAMP(6). The cast keeps the quoted original name as its alias, e.g.
                // CAST("CREATED" AS DATE) AS "CREATED" with PostgreSQL-style quoting.
                if (column.DataType.Contains("TIMESTAMP"))
                {
                    columnName = "CAST(" + helper.DelimitIdentifier(column.ColumnName) + " AS DATE) AS " + helper.DelimitIdentifier(column.ColumnName);
                }
                columnNames.Add(columnName);
            }

            return new StringBuilder(" SELECT " + string.Join(',', columnNames) + " FROM " + helper.DelimitIdentifier(entity.Name) + " " + entity.Filter + " ");
        }

        /// <summary>
        /// Reads the column metadata of one table and sets both Name and Type from the column's own
        /// name and transformed data type. The connection is closed on every path, including when
        /// the query fails.
        /// </summary>
        private async Task<IList<LinkServerObjectColumns>> GetLinkServerObjectColumns(DbConnection conn, LinkedServerEntity entity, string tableName, string schema)
        {
            var columnCommand = BuildLinkServerObjectColumnCommand(entity, tableName, schema);
            try
            {
                var columns = (await conn.QueryAsync<LinkServerObjectColumns>(columnCommand.ToString(), null, null, null, CommandType.Text)).ToList();
                TransformColumnDataType(entity, columns);
                foreach (var column in columns)
                {
                    column.Name = column.ColumnName;
                    column.Type = column.DataType;
                }
                return columns;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Builds a catalog query whose aliases match the LinkServerObjectColumns properties, so
        /// Dapper can map the rows by name. Single quotes in names are doubled before they are
        /// embedded as literals.
        /// </summary>
        private static StringBuilder BuildLinkServerObjectColumnCommand(LinkedServerEntity entity, string tableName, string schema)
        {
            var builder = new StringBuilder(128);
            string safeTable;
            // Every dialect except Oracle filters only by table name, so same-named tables in
            // other schemas return rows too.
            var predicate = "table_name = '" + tableName?.Replace("'", "''") + "'";
            var safeQueryColumns = new List<string>();
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.SQLServer:
                    safeTable = "information_schema.columns";
                    // Precision is quoted in SQL Server and MySQL because it is a reserved word in
                    // those dialects.
                    safeQueryColumns.AddRange(new[]{"table_catalog as TableCatalog",
                                                                  "table_schema as TableSchema",
                                                                  "column_name as ColumnName",
                                                                  "data_type as DataType",
                                                                  "CHARACTER_MAXIMUM_LENGTH AS DataLength",
                                                                  "NUMERIC_PRECISION AS [Precision]",
                                                                  "NUMERIC_SCALE AS Scale"});
                    break;
                case DatabaseServer.Oracle:
                    safeTable = "all_tab_columns";
                    // Oracle's column view has no catalog column, so the linked server's Database
                    // value is returned as a literal.
                    safeQueryColumns.AddRange(new[]{"'" + entity.Database?.Replace("'", "''") + "' AS TableCatalog",
                                                                  "OWNER AS TableSchema",
                                                                  "COLUMN_NAME AS ColumnName",
                                                                  "DATA_TYPE AS DataType",
                                                                  "DATA_LENGTH AS DataLength",
                                                                  "DATA_PRECISION AS Precision",
                                                                  "DATA_SCALE AS Scale"});
                    // Oracle stores unquoted names in upper case, which is why the table name is
                    // upper-cased here. Unlike the other branches, a null table name throws at
                    // this point.
                    predicate = "OWNER = '" + schema?.Replace("'", "''") + "' and TABLE_NAME = '" + tableName.ToUpper().Replace("'", "''") + "'";
                    break;
                case DatabaseServer.MySQL:
                    safeTable = "information_schema.columns";
                    safeQueryColumns.AddRange(new[]{"TABLE_CATALOG AS TableCatalog",
                                                                  "TABLE_SCHEMA AS TableSchema",
                                                                  "COLUMN_NAME AS ColumnName",
                                                                  "DATA_TYPE AS DataType",
                                                                  "CHARACTER_MAXIMUM_LENGTH AS DataLength",
                                                                  "NUMERIC_PRECISION AS 'Precision'",
                                                                  "NUMERIC_SCALE AS Scale"});
                    break;
                case DatabaseServer.PostgreSQL:
                    safeTable = "information_schema.columns";
                    safeQueryColumns.AddRange(new[]{"TABLE_CATALOG AS TableCatalog",
                                                                  "TABLE_SCHEMA AS TableSchema",
                                                                  "COLUMN_NAME AS ColumnName",
                                                                  "DATA_TYPE AS DataType",
                                                                  "CHARACTER_MAXIMUM_LENGTH AS DataLength",
                                                                  "NUMERIC_PRECISION AS Precision",
                                                                  "NUMERIC_SCALE AS Scale"});
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Type");

            }
            return builder.Append(@" SELECT " + string.Join(',', safeQueryColumns) + " FROM " + safeTable + " WHERE " + predicate);
        }

        /// <summary>
        /// Appends a size to each data type so it carries length or precision, e.g. nvarchar with
        /// length 50 becomes "nvarchar(50)" and decimal 18/2 becomes "decimal(18,2)".
        /// </summary>
        private void TransformColumnDataType(LinkedServerEntity entity, IEnumerable<LinkServerObjectColumns> columns)
        {
            Regex numberTypeRegex;
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.SQLServer:
                    numberTypeRegex = new Regex("decimal|numeric|float|double");
                    break;
                case DatabaseServer.Oracle:
                    numberTypeRegex = new Regex("decimal|numeric|float");
                    break;
                case DatabaseServer.MySQL:
                    numberTypeRegex = new Regex("decimal|numeric|float");
                    break;
                case DatabaseServer.PostgreSQL:
                    numberTypeRegex = new Regex("decimal|numeric|float");
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Type");

            }
            foreach (var linkServerObjectColumns in columns)
            {
                // Both checks are case-sensitive, so upper-case names such as VARCHAR2 or NUMBER
                // are left as they are.
                if (linkServerObjectColumns.DataType.Contains("char"))
                {
                    linkServerObjectColumns.DataType = $"{linkServerObjectColumns.DataType}({linkServerObjectColumns.DataLength})";
                }
                else if (numberTypeRegex.IsMatch(linkServerObjectColumns.DataType))
                {
                    linkServerObjectColumns.DataType = $"{linkServerObjectColumns.DataType}({linkServerObjectColumns.Precision},{linkServerObjectColumns.Scale})";
                }
            }
        }

        /// <summary>
        /// Maps a database type name to the .NET type of a DataTable column by testing substrings
        /// in a fixed order, where the first match wins and anything unmatched becomes decimal.
        /// </summary>
        private static Type ConvertDataType(string typestring)
        {
            // Patterns match anywhere in the name, so "decimal(18,2)" and "NUMBER" both land here.
            var r = new Regex("smallint|int|bigint|float|decimal|real|float|number|smallmoney|money", RegexOptions.IgnoreCase);
            if (r.IsMatch(typestring))
            {
                return typeof(decimal);
            }

            r = new Regex("char|varchar|nchar|nvarchar|uniqueidentifier|xml|varchar2|nvarchar2", RegexOptions.IgnoreCase);
            if (r.IsMatch(typestring))
            {
                return typeof(string);
            }

            r = new Regex("bit", RegexOptions.IgnoreCase);
            if (r.IsMatch(typestring))
            {
                return typeof(bool);
            }

            r = new Regex("tinyint", RegexOptions.IgnoreCase);
            if (r.IsMatch(typestring))
            {
                return typeof(byte);
            }

            // This case-sensitive check runs before the binary patterns. An upper-case
            // TIMESTAMP(6) therefore becomes DateTime, while a lower-case "timestamp" reaches the
            // next test and becomes byte[].
            if (typestring.Contains("TIMESTAMP"))
            {
                return typeof(DateTime);
            }

            r = new Regex("binary|rowversion|timestamp|varbinary", RegexOptions.IgnoreCase);
            if (r.IsMatch(typestring))
            {
                return typeof(byte[]);
            }


            // This check comes after the binary one and catches "datetime", "date" and "DATE",
            // none of which matched the earlier patterns.
            r = new Regex("smalldatetime|datetime|date|datetime2", RegexOptions.IgnoreCase);
            if (r.IsMatch(typestring))
            {
                return typeof(DateTime);
            }

            r = new Regex("image", RegexOptions.IgnoreCase);
            if (r.IsMatch(typestring))
            {
                return typeof(string);
            }

            r = new Regex("text|ntext|binary|varbinary|sql_variant", RegexOptions.IgnoreCase);
            if (r.IsMatch(typestring))
            {
                return typeof(string);
            }

            return typeof(decimal);
        }

        /// <summary>
        /// Records the last finished step as a number in state.txt, overwriting the old value. The
        /// directory is recreated first in case it no longer exists.
        /// </summary>
        private void UpdateSyncState(int state)
        {
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }
            var sw = new StreamWriter(Path.Combine(_path, "state.txt"), false);
            sw.Write(state);
            sw.Close();
            sw.Dispose();
        }

        /// <summary>
        /// The values are tested as bits in SyncTask. Only 1 or 2 is ever written, never both
        /// together.
        /// </summary>
        enum SyncStateType
        {
            None = 0,
            Write = 1,
            Read = 2
        }
    }
}
