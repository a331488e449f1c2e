/*
 * Links a local PostgreSQL database to remote servers through postgres_fdw. It lists a remote
 * server's schemas, tables and columns over connections built by the factory, registers the server
 * locally with CREATE SERVER and a user mapping, and creates or drops local foreign tables for
 * registered remote objects. Remote reads go through factory-built connections, while all DDL runs
 * on the DbContext's own connection. Object listing runs from the select command to the query,
 * merges the result with stored registrations, then filters, sorts and pages it in memory. Foreign
 * table names always come from the context's name generator, so create, delete and
 * GetFormatViewName agree on the name.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Renvevio.Request;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.Postgre.Services
{
    public class PostgreLinkedServerHelper : ILinkedServerHelper
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Taken from the relational connection's context; its connection runs local DDL, and its
        /// sets hold the linked servers and their registrations.
        /// </summary>
        private readonly DbContext _dbContext;
        /// <summary>
        /// Gives a connection builder per DatabaseServer type; used only to reach the remote server
        /// described by an entity.
        /// </summary>
        private readonly IDbConnectionBuilderFactory _factory;

        public PostgreLinkedServerHelper(ILogger<PostgreLinkedServerHelper> logger,
            IRelationalConnection connection,
            IDbConnectionBuilderFactory factory)
        {
            _logger = logger;
            _dbContext = connection.Context;
            _factory = factory;
        }

        #region LinkedServer

        // Entity 為連結伺服器
        public async Task<IList<string>> GetLinkServerCatalogs(LinkedServerEntity entity)
        {
            // Schema names are aliased to a quoted CATALOG_NAME so the dynamic rows expose exactly
            // that upper-case member; Dapper opens and closes the still-closed connection around
            // the query.
            var rows = await _factory
                .Create((DatabaseServer)entity.Type)
                .FromObject(entity)
                .BuildDbConnection()
                .QueryAsync("SELECT schema_name as \"CATALOG_NAME\" FROM information_schema.SCHEMATA");

            // Rows are dynamic, so the names are filtered for blanks and then cast to string for
            // the typed exclusion step.
            var cataLogNames = rows.Where(row => !string.IsNullOrWhiteSpace(row.CATALOG_NAME)).Select(row => row.CATALOG_NAME).Cast<string>();
            // Removes the engine's system names for entity.Type; ToList forces the deferred Except
            // chain before returning.
            return ExcludeSystemDatabase(entity, cataLogNames).ToList();
        }

        public async Task<PagingResult<LinkServerObject>> GetLinkServerObjectList(LinkServerObjectPagingRequest request)
        {
            // request.Owner is used as the linked server's primary key.
            LinkedServerEntity entity = await _dbContext.FindAsync<LinkedServerEntity>(request.Owner);
            // The builder holds SQL only for a non-local PostgreSQL entity; for a local entity or
            // any other known type it stays empty.
            var cmd = BuildLinkServerObjectSelectCommand(entity, request);

            var result = await _factory.Create((DatabaseServer)entity.Type)
                .FromObject(entity)
                .BuildDbConnection()
                .QueryAsync(cmd.ToString());

            // All registrations for this server are loaded once so each remote row can be matched
            // in memory.
            List<LinkServerObjectRegistration> registrations = await _dbContext
                .Set<LinkServerObjectRegistration>()
                .Where(e => e.Owner == entity.Id)
                .ToListAsync(); // all object which have been registered
            IList<LinkServerObject> serverobjects = ParseLinkServerObject(result, registrations, request);

            // Paging runs in memory after filtering and sorting, with a 1-based PageIndex:
            // PageIndex 3 and PageSize 20 skip 40 items, and PageIndex 0 or below clamps to 0. The
            // total passed on is the filtered count before paging.
            int skipCount = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            return new PagingResult<LinkServerObject>(
                request.PageIndex,
                request.PageSize,
                serverobjects.Count,
                serverobjects.Skip(skipCount).Take(request.PageSize));
        }

        /// <summary>
        /// Any exception from building or opening the connection is caught and logged, so callers
        /// get (true, null) on success and (false, exception) on failure instead of a throw.
        /// </summary>
        public async Task<Tuple<bool, Exception>> TestLinkServerConnection(LinkedServerEntity entity)
        {
            DbConnection conn = null;
            try
            {
                var builder = _factory.Create((DatabaseServer)entity.Type);
                conn = builder.FromObject(entity)
                .BuildDbConnection();

                await conn.OpenAsync();
                return Tuple.Create(true, (Exception)null);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Test link server connection failed." +
                    $" name {entity.Name}, type {(DatabaseServer)entity.Type}, server {entity.Server}, port {entity.Port}");
                return Tuple.Create(false, e);
            }
            finally
            {
                // conn is still null when building the connection threw, hence the
                // null-conditional close.
                conn?.Close();
            }
        }

        public async Task<Tuple<bool, Exception>> TestDatabaseServerConnection(LinkedServerEntity entity)
        {
            // A database server test is the same as a link server test: open a connection and
            // report the outcome.
            return await TestLinkServerConnection(entity);
        }

        public async Task<IList<LinkServerObjectColumns>> GetLinkServerObjectColumns(LinkedServerEntity entity, string tableName, string schema)
        {
            var cmd = BuildLinkServerObjectColumnCommand(entity, tableName, schema);
            var builder = _factory.Create((DatabaseServer)entity.Type);
            var conn = builder.FromObject(entity).BuildDbConnection();

            try
            {
                // The anonymous object supplies @tableName; the SQL aliases match
                // LinkServerObjectColumns property names so Dapper maps the columns.
                var columns = (await conn.QueryAsync<LinkServerObjectColumns>(cmd.ToString(), new { tableName })).ToList();

                // DataType is decorated before the copy below, so Name and Type start out equal to
                // ColumnName and the decorated DataType, e.g. "character varying(50)".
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

        public async Task DeleteLinkServerObjectTableView(LinkServerObjectRegistration entity)
        {
            // The name comes from the same generator that CreateLinkServerObjectDataTable uses, so
            // the dropped name matches the created one.
            var generator = _dbContext.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            string tableName = generator.GenerateNormalizedTableName(entity);

            var builder = new StringBuilder("DROP", 32);
            builder.Append(" FOREIGN TABLE ");
            builder.Append(tableName);
            // result stays 0 until the command runs; -2 marks a failure in the closing log line.
            // Failures are logged and not rethrown, unlike on the create path.
            int result = 0;
            DbConnection conn = _dbContext.Database.GetDbConnection();
            try
            {
                result = await conn.ExecuteAsync(builder.ToString());
            }
            catch (Exception e)
            { 
            result = -2;
            _logger.LogError(e, "Delete link server object dataview error");
            }
            finally
            {
                conn.Close();
                // Logging in finally records the command and result for both success and failure.
                _logger.LogInformation($"delete link server object dataview command {builder}, result {result}");
            }
        }

        public async Task CreateLinkServerObjectDataView(LinkServerObjectRegistration entity)
        {
            // A data view is realised as a foreign table, so this reuses the table path.
            await CreateLinkServerObjectDataTable(entity);
        }

        public async Task CreateLinkServerObjectDataTable(LinkServerObjectRegistration entity)
        {
            List<string> selectColumnLists = new();
            List<string> viewColumnLists = new();
            List<string> addColumns = new();

            foreach (var item in entity.Columns)
            {
                string push_on = item.ColumnName;

                if (item.Type != item.DataType)
                {
                    if (item.DataType.Contains("TIMESTAMP"))
                    {
                        push_on = $"CAST({item.DataType} AS DATE) AS {item.ColumnName}";
                    }
                    else
                    {
                        push_on = $"CAST({item.DataType} AS {item.Type}) AS {item.ColumnName}";
                    }
                }
                else if (item.ColumnName != item.Name)
                {
                    push_on = item.ColumnName;
                }

                selectColumnLists.Add(push_on);

                var push_on_2 = item.ColumnName;
                if (item.DataType.Contains("TIMESTAMP"))
                {
                    push_on_2 = $"CAST({item.ColumnName} AS DATE) AS {item.ColumnName}";
                }
                viewColumnLists.Add(push_on_2);
                // Column definitions pair the quoted column name with Type, e.g. OrderDate with
                // type date gives "OrderDate" date.
                addColumns.Add(QuoteIdentifier(item.ColumnName) + " " + item.Type);
            }

            var generator = _dbContext.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var tableName = generator.GenerateNormalizedTableName(entity);
            var viewName = generator.GenerateNormalizedViewName(entity);
            // IF EXISTS lets this method be rerun to replace an existing foreign table; the update
            // methods rely on that.
            var dropView = new StringBuilder($"DROP FOREIGN TABLE IF EXISTS {tableName}");
            _logger.LogInformation($"Drop link server object view command {dropView}");

            // The owning server's NativeName is the server name given to CREATE SERVER in
            // AddLinkServerImp, and the foreign table binds to it.
            var nativeName = await _dbContext.Set<LinkedServerEntity>()
            .AsQueryable()
            .Where(e => e.Id == entity.Owner)
            .Select(e => e.NativeName)
            .FirstOrDefaultAsync();

            // The remote table is read from schema public under entity.Name, escaped as a literal;
            // columns keep the order of entity.Columns.
            var sqlCmd = new StringBuilder($"CREATE FOREIGN TABLE {tableName} ({string.Join(",", addColumns)}) SERVER {nativeName} options(schema_name 'public',table_name '{EscapeLiteral(entity.Name)}')");
            _logger.LogInformation($"Create link server object table command {sqlCmd}");

            DbConnection conn = _dbContext.Database.GetDbConnection();
            try
            {
                // Each distinct type is resolved with to_regtype before any DDL runs; an unknown
                // type yields null and aborts with ArgumentException before the drop. Types
                // integer, integer and text give two lookups.
                foreach (var type in entity.Columns.Select(c => c.Type).Distinct())
                {
                    var resolved = await conn.ExecuteScalarAsync<string>("SELECT to_regtype(@type)::text", new { type });
                    if (resolved == null)
                    {
                        throw new ArgumentException($"Unknown column type {type}");
                    }
                }
                // Drop runs before create, so if the create fails the old foreign table is already
                // gone and the exception is rethrown to the caller.
                await conn.ExecuteAsync(dropView.ToString());
                await conn.ExecuteAsync(sqlCmd.ToString());
                // Table is set only after both statements succeed.
                entity.Table = tableName;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Create link server object data table faided");
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        public async Task UpdateLinkServerObjectDataView(LinkServerObjectRegistration entity, DataSheetEntity dataSheet)
        {
            // The sheet argument does not take part; an update rebuilds the foreign table from the
            // registration's columns.
            await CreateLinkServerObjectDataTable(entity);
        }

        public async Task UpdateLinkServerObjectDataTable(LinkServerObjectRegistration entity, DataSheetEntity dataSheet)
        {
            await CreateLinkServerObjectDataTable(entity);
        }

        public async Task UpdateLinkServerObjectCollection(LinkServerObjectRegistration entity)
        {
            // Collection updates do nothing here, in line with IsSupportCollectAsync returning
            // false.
            await Task.CompletedTask;
        }

        public DbConnection BuildDatabaseConnection(LinkedServerEntity entity)
        {
            // Returns the connection as the builder made it; this method neither opens nor closes
            // it.
            return _factory.Create((DatabaseServer)entity.Type)
                .FromObject(entity)
                .BuildDbConnection();
        }
        public async Task AddLinkServerImp(LinkedServerEntity entity)
        {
            var conn = _dbContext.Database.GetDbConnection();

            // Registers the remote host, port and database with postgres_fdw; text values have
            // single quotes doubled, and the port is inserted as is.
            var impCmd = $"CREATE SERVER {entity.NativeName} FOREIGN DATA WRAPPER postgres_fdw OPTIONS(host '{EscapeLiteral(entity.Server)}', port '{entity.Port}', dbname '{EscapeLiteral(entity.Database)}'); ";
            await conn.ExecuteAsync(impCmd);
            // The mapping for public gives every local role these remote credentials; it must come
            // after the server it names. The two statements are separate, so if the mapping fails
            // the server remains.
            var mapping = $@"CREATE USER MAPPING FOR public SERVER {entity.NativeName} OPTIONS(user '{EscapeLiteral(entity.LoginName)}', password '{EscapeLiteral(entity.LoginPassword)}');";
            await conn.ExecuteAsync(mapping);
        }

        public async Task<bool> DeleteLinkServerImp(LinkedServerEntity entity)
        {
            // A local database has no fdw server, so there is nothing to drop and the call reports
            // success.
            if (entity.LocalDb == true)
            {
                return true;
            }

            bool dropSuccess = true;
            var conn = _dbContext.Database.GetDbConnection();
            await conn.OpenAsync();
            try
            {
                // IF EXISTS makes a missing server count as success; CASCADE also drops objects
                // depending on the server, such as its foreign tables and user mappings.
                string dropLinkServerCmd = $"DROP SERVER IF EXISTS " + entity.NativeName + " CASCADE;";
                await conn.ExecuteAsync(dropLinkServerCmd);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to drop link server. name {entity.NativeName}, type {(DatabaseServer)entity.Type}, server {entity.Server}, port {entity.Port}");
                dropSuccess = false;
            }
            finally
            {
                conn.Close();
            }
            return dropSuccess;
        }

        #endregion

        /// <summary>
        /// Each engine case removes its own names, then jumps to the Oracle case, which returns the
        /// list; Oracle removes nothing, and unknown types throw. Except also removes duplicates,
        /// so for PostgreSQL public, postgres, public gives public.
        /// </summary>
        public IEnumerable<string> ExcludeSystemDatabase(LinkedServerEntity entity, IEnumerable<string> list)
        {
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.SQLServer:

                    list = list.Except(new[] { "master", "model", "msdb", "tempdb" });
                    goto case DatabaseServer.Oracle;

                case DatabaseServer.MySQL:

                    list = list.Except(new[] { "information_schema", "mysql", "performance_schema", "sys" });
                    goto case DatabaseServer.Oracle;

                case DatabaseServer.PostgreSQL:

                    list = list.Except(new[] { "postgres", "template1", "template0" });
                    goto case DatabaseServer.Oracle;

                case DatabaseServer.Oracle:
                    return list;

                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }
        }

        #region Command Builder

        private StringBuilder BuildLinkServerObjectSelectCommand(LinkedServerEntity entity, PagingRequestBase request)
        {
            StringBuilder sb = new StringBuilder(128);
            int index = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            if (!entity.LocalDb)
            {
                switch ((DatabaseServer)entity.Type)
                {
                    case DatabaseServer.SQLServer:
                        break;
                    case DatabaseServer.Oracle:
                        break;
                    case DatabaseServer.MySQL:
                        break;
                    case DatabaseServer.PostgreSQL:

                        // Lists only tables and views in schema public; the lower-case aliases
                        // become the dynamic members catalog, tablename, type and schema read by
                        // ParseLinkServerObject.
                        sb.Append("SELECT TABLE_CATALOG as catalog,TABLE_NAME as tablename,trim(TABLE_TYPE) as type,TABLE_SCHEMA as schema FROM information_schema.tables where TABLE_SCHEMA ='public'");

                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(entity.Type));
                }
            }

            return sb;
        }

        /// <summary>
        /// Each row becomes an object with Id 0 and State false unless a registration matches; the
        /// request's filter and sort are applied here, but not its paging.
        /// </summary>
        private static IList<LinkServerObject> ParseLinkServerObject(IEnumerable<dynamic> collection, IList<LinkServerObjectRegistration> registrations, PagingRequestBase request)
        {
            List<LinkServerObject> list = new ();
            bool hasFilter = !string.IsNullOrWhiteSpace(request.Filter);
            foreach (var row in collection)
            {
                var serverObject = new LinkServerObject()
                {
                    Id = 0,
                    Catalog = row?.catalog,
                    Name = row?.tablename,
                    Type = row?.type,
                    Schema = row?.schema,
                    State = false
                };
                // The filter is a case-sensitive substring match; a null name is kept, because
                // null?.Contains yields null and null == false is false.
                if (hasFilter && serverObject.Name?.Contains(request.Filter) == false)
                {
                    continue;
                }
                // A registration matches on both Name and Schema; the first match wins.
                var reg = registrations.FirstOrDefault(e => e.Name == serverObject.Name && e.Schema == serverObject.Schema);
                if (reg != null)
                {
                    serverObject.Id = reg.Id;
                    serverObject.State = reg.State;
                    serverObject.NativeName = reg.NativeName;
                    serverObject.Collect = reg.Collect;
                }
                list.Add(serverObject);
            }
            // Sort is a comma list of keys such as "Name desc" or "Name|desc", with any '0'
            // characters trimmed from both ends first.
            string sort = request.Sort.Trim('0');
            if (!string.IsNullOrEmpty(sort))
            {
                // Keys are applied in reverse and OrderBy is stable, so the first key ends up
                // primary: "State desc,Name" sorts by Name, then by State descending, leaving
                // State primary and Name secondary.
                var properties = sort.Split(',', StringSplitOptions.RemoveEmptyEntries).AsEnumerable().Reverse();
                foreach (var item in properties)
                {
                    var p = item.Trim();
                    // Direction is read from a case-sensitive "desc" suffix; anything else sorts
                    // ascending.
                    bool isDesc = p.EndsWith("desc");
                    int findIndex = p.IndexOfAny(new[] { ' ', '|' });
                    var property = findIndex == -1 ? p : p.Substring(0, findIndex);
                    // The key is matched case-insensitively against LinkServerObject's public
                    // properties; an unknown key is skipped.
                    var info = typeof(LinkServerObject).GetProperties().FirstOrDefault(e => string.Equals(e.Name, property, StringComparison.CurrentCultureIgnoreCase));
                    if (info == null)
                        continue;
                    list = isDesc ? list.OrderByDescending(o => info.GetValue(o)).ToList() : list.OrderBy(o => info.GetValue(o)).ToList();

                }
            }
            return list;

        }


        private static StringBuilder BuildLinkServerObjectColumnCommand(LinkedServerEntity entity, string tableName, string schema)
        {
            StringBuilder sb = new StringBuilder(128);
            string viewName = string.Empty;
            string predication = "table_name = @tableName";
            List<string> columnLists = new List<string>();
            // Only PostgreSQL fills the view and column list; the other known types leave both
            // empty, and unknown types throw.
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.PostgreSQL:
                    {
                        viewName = "information_schema.columns";
                        columnLists.AddRange(new[]
                        {
                            "TABLE_CATALOG AS TableCatalog",
                            "TABLE_SCHEMA AS TableSchema",
                            "COLUMN_NAME AS ColumnName",
                            "DATA_TYPE AS DataType",
                            "CHARACTER_MAXIMUM_LENGTH AS DataLength",
                            "NUMERIC_PRECISION AS Precision",
                            "NUMERIC_SCALE AS Scale"
                        });
                        break;
                    }
                case DatabaseServer.SQLServer:
                case DatabaseServer.Oracle:
                case DatabaseServer.MySQL:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }

            return sb.Append($@"SELECT {string.Join<string>(',', columnLists)} FROM {viewName} WHERE {predication}");
        }

        private void TransformColumnDataType(LinkedServerEntity entity, IEnumerable<LinkServerObjectColumns> columns)
        {
            // The pattern picks the numeric types that take precision and scale; the match is
            // unanchored, so any type name containing one of these words counts.
            Regex typeRecord = (DatabaseServer)entity.Type switch
            {
                DatabaseServer.SQLServer => new Regex(@"decimal|numeric|float|double"),
                DatabaseServer.Oracle => new Regex(@"decimal|numeric|float"),
                DatabaseServer.MySQL => new Regex(@"decimal|numeric|float"),
                DatabaseServer.PostgreSQL => new Regex(@"decimal|numeric|float"),
                _ => throw new ArgumentOutOfRangeException(nameof(entity.Type)),
            };

            foreach (var column in columns)
            {
                // Character types come first: "character varying" with length 50 becomes
                // "character varying(50)". Numeric types with a precision get both values, so
                // "numeric" with 10 and 2 becomes "numeric(10,2)"; others stay as they are.
                if (column.DataType.Contains("char") && column.DataLength != null)
                {
                    column.DataType = string.Format("{0}({1})", column.DataType, column.DataLength);
                }
                else if (typeRecord.IsMatch(column.DataType) && column.Precision != null)
                {
                    column.DataType = string.Format("{0}({1},{2})", column.DataType, column.Precision, column.Scale);
                }
            }
        }

        private static string EscapeLiteral(string value)
        {
            // Doubles single quotes for SQL string literals, so O'Brien becomes O''Brien; null
            // stays null.
            return value?.Replace("'", "''");
        }

        private static string QuoteIdentifier(string value)
        {
            // Wraps the name in double quotes and doubles any inside, so my"col becomes "my""col";
            // null becomes "".
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        #endregion

        public async Task<bool> IsSupportCollectAsync(LinkedServerEntity entity)
        {
            await Task.CompletedTask;
            // Collection is not supported by this helper.
            return false;
        }
        public async Task<bool> IsSupportLinkServerAsync(LinkedServerEntity entity)
        {
            await Task.CompletedTask;
            // Linking is supported only when the entity's type is PostgreSQL.
            return (int)entity.Type == (int)DatabaseServer.PostgreSQL;
        }
        public async Task<Dictionary<int, string>> GetLinkServerSupportType()
        {
            await Task.CompletedTask;
            
            // A single entry maps the PostgreSQL enum value to its name.
            return new Dictionary<int, string>
            {
                { (int)DatabaseServer.PostgreSQL, Enum.GetName(typeof(DatabaseServer), DatabaseServer.PostgreSQL) }
            };
        }

        public string GetFormatViewName(LinkServerObjectRegistration entity)
        {
            // Uses the same generator call as create and delete, so the returned name is the
            // foreign table's name.
            return _dbContext.GetService<INameGeneratorFactory>().CreateObjectNameGenerator().GenerateNormalizedTableName(entity);
        }
        
    }
}
