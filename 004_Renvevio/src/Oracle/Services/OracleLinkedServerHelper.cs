/*
 * Manages Oracle database links for the application's own Oracle database and reads metadata from
 * the remote servers they point to. Remote connections come from the connection builder factory
 * keyed by the entity's server type, while links and synonyms are created and dropped through the
 * EF Core context's connection. A link is created first with AddLinkServerImp, and each registered
 * remote object is then exposed locally as a synonym over that link. Remote object lists are
 * merged in memory with stored registrations, then filtered, sorted and paged. Only Oracle is
 * reported as a supported link type, though several helpers still branch on MSSQL, MySQL and
 * PostgreSQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data.Common;

using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Oracle.Services
{
    /// <summary>
    /// Implements the link-server contract for Oracle, where a linked object becomes a synonym of
    /// the form name@dblink in the local schema.
    /// </summary>
    public class OracleLinkedServerHelper : ILinkedServerHelper
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Taken from the relational connection's context, so DDL here runs against the
        /// application's own database, not the remote one.
        /// </summary>
        private readonly DbContext _dbContext;
        /// <summary>
        /// Builds connections to remote servers from a LinkedServerEntity, selected by its
        /// DatabaseServer type.
        /// </summary>
        private readonly IDbConnectionBuilderFactory _factory;

        public OracleLinkedServerHelper(ILogger<OracleLinkedServerHelper> logger,
            IRelationalConnection connection,
            IDbConnectionBuilderFactory factory)
        {
            _logger = logger;
            _dbContext = connection.Context;
            _factory = factory;
        }

        /// <summary>
        /// Queries v$database on the remote server, drops blank names, then removes system
        /// databases for the entity's type.
        /// </summary>
        public async Task<IList<string>> GetLinkServerCatalogs(LinkedServerEntity entity)
        {
            var list = (
                    from row in await _factory.Create((DatabaseServer)entity.Type).FromObject(entity).BuildDbConnection()
                        .QueryAsync(@"SELECT name as ""CATALOG_NAME"" FROM v$database")
                    where !string.IsNullOrWhiteSpace(row.CATALOG_NAME)
                    select (string)row.CATALOG_NAME)
                .ToList();

            return ExcludeSystemDatabase(entity, list).ToList();
        }

        /// <summary>
        /// Loads the link by request.Owner, lists its remote objects, and merges them with stored
        /// registrations. Paging then happens in memory, and the count passed to PagingResult is
        /// taken after filtering.
        /// </summary>
        public async Task<PagingResult<LinkServerObject>> GetLinkServerObjectList(LinkServerObjectPagingRequest request)
        {
            var entity = await _dbContext.FindAsync<LinkedServerEntity>(request.Owner);

            var sql = BuildLinkServerObjectSelectCommand(entity, request);

            var conn = BuildDatabaseConnection(entity);
            IEnumerable<dynamic> result;
            try
            {
                // The remote connection is closed in finally, so it is released even when the
                // query throws.
                result = await conn.QueryAsync(sql.ToString());
            }
            finally
            {
                conn.Close();
            }

            var registrations = await _dbContext.Set<LinkServerObjectRegistration>().Where(e => e.Owner == entity.Id)
                .ToListAsync();

            var serverObjects = ParseLinkServerObject(result, registrations, request);

            // Turns a one-based page into an offset, for example page 3 of size 20 skips 40 rows.
            // Page 0 would give -20 and is clamped to 0.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            return new PagingResult<LinkServerObject>(request.PageIndex, request.PageSize, serverObjects.Count,
                serverObjects.Skip(skip).Take(request.PageSize).ToList());
        }

        /// <summary>
        /// Reports success as (true, null). Any failure while building or opening the connection is
        /// logged and returned as (false, exception) rather than thrown.
        /// </summary>
        public async Task<Tuple<bool, Exception>> TestLinkServerConnection(LinkedServerEntity entity)
        {
            DbConnection conn = null;
            try
            {
                var factory = _factory.Create((DatabaseServer)entity.Type);
                conn = factory.FromObject(entity).BuildDbConnection();
                await conn.OpenAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e,
                    "Test link server connection failed." +
                    $" name {entity.Name}, type {(DatabaseServer)entity.Type}, server {entity.Server}, port {entity.Port}");
                return Tuple.Create(false, e);
            }
            finally
            {
                // The null-conditional is needed because conn stays null when building the
                // connection throws.
                conn?.Close();
            }

            return Tuple.Create(true, (Exception)null);
        }

        public async Task<Tuple<bool, Exception>> TestDatabaseServerConnection(LinkedServerEntity entity)
        {
            return await TestLinkServerConnection(entity);
        }

        /// <summary>
        /// Reads column metadata for one remote table and appends size suffixes to the type names.
        /// Name and Type are copied only after TransformColumnDataType, so Type carries the
        /// suffixed form, such as decimal(10,2).
        /// </summary>
        public async Task<IList<LinkServerObjectColumns>> GetLinkServerObjectColumns(LinkedServerEntity entity,
            string tableName, string schema)
        {
            var sql = BuildLinkServerObjectColumnCommand(entity, tableName, schema);
            var factory = _factory.Create((DatabaseServer)entity.Type);
            var conn = factory.FromObject(entity).BuildDbConnection();
            try
            {
                var list = (await conn.QueryAsync<LinkServerObjectColumns>(sql.ToString())).ToList();

                TransformColumnDataType(entity, list);

                foreach (var column in list)
                {
                    column.Name = column.ColumnName;
                    column.Type = column.DataType;
                }

                return list;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Drops the synonym named by the same normalized name used at creation. Errors are logged
        /// with result -2 rather than rethrown, so callers are not told about a failure.
        /// </summary>
        public async Task DeleteLinkServerObjectTableView(LinkServerObjectRegistration entity)
        {
            var nameGenerator = _dbContext.GetService<INameGeneratorFactory>()
                .CreateObjectNameGenerator();
            var table = nameGenerator.GenerateNormalizedTableName(entity);
            var builder = new StringBuilder(" drop synonym \"" + table + "\" ");

            var result = 0;
            var conn = _dbContext.Database.GetDbConnection();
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
                _logger.LogInformation($"delete link server object dataview command {builder}, result {result}");
            }
        }

        /// <summary>
        /// Views and tables both map to the same synonym here, so this delegates to the table
        /// creator.
        /// </summary>
        public async Task CreateLinkServerObjectDataView(LinkServerObjectRegistration entity)
        {
            await CreateLinkServerObjectDataTable(entity);
        }

        /// <summary>
        /// Points a synonym named by the normalized table name at entity.Name over the owning
        /// link's NativeName. Because of "create or replace", calling it again with the same name
        /// rebuilds the synonym instead of failing.
        /// </summary>
        public async Task CreateLinkServerObjectDataTable(LinkServerObjectRegistration entity)
        {
            var nameGenerator = _dbContext.GetService<INameGeneratorFactory>()
                .CreateObjectNameGenerator();
            var table = nameGenerator.GenerateNormalizedTableName(entity);
            var link = await _dbContext.Set<LinkedServerEntity>().AsQueryable()
                .Where(e => e.Id == entity.Owner).FirstOrDefaultAsync();

            var conn = _dbContext.Database.GetDbConnection();
            try
            {
                // All three identifiers go through QuoteIdentifier, so they are kept
                // case-sensitive as given.
                await conn.ExecuteAsync("create or replace synonym " + QuoteIdentifier(table) + " for " + QuoteIdentifier(entity.Name) + "@" + QuoteIdentifier(link.NativeName));
                // Set only after the DDL succeeds, so a failed creation leaves entity.Table
                // unchanged.
                entity.Table = table;
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, including the case where no link matches
                // entity.Owner and link is null.
                _logger.LogError(e, "Create link server object data table faided");
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Updating rebuilds the synonym, and the sheet argument does not affect it.
        /// </summary>
        public async Task UpdateLinkServerObjectDataView(LinkServerObjectRegistration entity, DataSheetEntity sheet)
        {
            await CreateLinkServerObjectDataTable(entity);
        }

        public async Task UpdateLinkServerObjectDataTable(LinkServerObjectRegistration entity, DataSheetEntity sheet)
        {
            await CreateLinkServerObjectDataTable(entity);
        }

        public async Task UpdateLinkServerObjectCollection(LinkServerObjectRegistration entity)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Except has set semantics, so for MSSQL, MySQL and PostgreSQL duplicates are also
        /// removed. Oracle names are returned unchanged, and an unknown type throws.
        /// </summary>
        public IEnumerable<string> ExcludeSystemDatabase(LinkedServerEntity entity, IEnumerable<string> list)
        {
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.Mssql:
                    list = list.Except(new[] { "master", "model", "msdb", "tempdb" });
                    break;

                case DatabaseServer.Mysql:
                    list = list.Except(new[] { "information_schema", "mysql", "performance_schema", "sys" });
                    break;

                case DatabaseServer.Postgre:
                    list = list.Except(new[] { "postgres", "template1", "template0" });
                    break;

                case DatabaseServer.Oracle:
                    return list;

                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }

            return list;
        }

        /// <summary>
        /// Only the Oracle branch adds SQL. It lists tables and views from all_tab_comments owned
        /// by the login user, with single quotes doubled to keep the literal closed. LocalDb
        /// entities get an empty builder.
        /// </summary>
        public StringBuilder BuildLinkServerObjectSelectCommand(LinkedServerEntity entity, PagingRequestBase request)
        {
            var sql = new StringBuilder(128);
            if (!entity.LocalDb)
            {
                switch ((DatabaseServer)entity.Type)
                {
                    case DatabaseServer.Mssql:
                    case DatabaseServer.Mysql:
                    case DatabaseServer.Postgre:
                        break;
                    case DatabaseServer.Oracle:
                        // The lowercase quoted aliases must match the dynamic member names read in
                        // ParseLinkServerObject.
                        sql.Append(@"SELECT OWNER as ""catalog"",TABLE_NAME as ""tablename"",TABLE_TYPE as ""type"",OWNER as ""schema"" FROM all_tab_comments WHERE OWNER = '" + entity.LoginName?.Replace("'", "''") + "'");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(entity.Type));
                }
            }
            return sql;
        }

        /// <summary>
        /// For Oracle, selects from all_tab_columns for one owner and table. The aliases match
        /// LinkServerObjectColumns properties so Dapper can map rows by name.
        /// </summary>
        public StringBuilder BuildLinkServerObjectColumnCommand(LinkedServerEntity entity, string tableName,
            string schema)
        {

            var type = (DatabaseServer)entity.Type;
            var sql = new StringBuilder(128);
            string subQuery = null;
            string condtion = null;
            var selects = new List<string>();
            switch (type)
            {
                case DatabaseServer.Oracle:
                    subQuery = "all_tab_columns";
                    // The catalog is not a column of all_tab_columns, so entity.Database is
                    // emitted as a quoted literal on every row.
                    selects.AddRange(new[]
                    {
                        "'" + entity.Database?.Replace("'", "''") + "' AS TableCatalog","OWNER AS TableSchema",  "COLUMN_NAME AS ColumnName", "DATA_TYPE AS DataType",
                        "DATA_LENGTH AS DataLength", "DATA_PRECISION AS Precision", "DATA_SCALE AS Scale"
                    });
                    condtion = $"OWNER = '{schema?.Replace("'", "''")}' and TABLE_NAME = '{tableName?.Replace("'", "''")}'";
                    break;
                case DatabaseServer.Mssql:
                case DatabaseServer.Mysql:
                case DatabaseServer.Postgre:
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }

            return sql.Append("SELECT " + string.Join(',', selects) + " FROM " + subQuery + " WHERE " + condtion);
        }

        /// <summary>
        /// Maps rows to LinkServerObject, applies the filter, attaches any registration, then
        /// sorts. With no sort keys the list keeps the query's order.
        /// </summary>
        public IList<LinkServerObject> ParseLinkServerObject(IEnumerable<dynamic> collection,
            IList<LinkServerObjectRegistration> registrations, PagingRequestBase request)
        {
            var serverObjects = new List<LinkServerObject>();
            var filterable = !string.IsNullOrWhiteSpace(request.Filter);
            foreach (var serverObject in collection.Select(row => new LinkServerObject
                     {
                         Id = 0,
                         Catalog = (string)row?.catalog,
                         Name = (string)row?.tablename,
                         Type = (string)row?.type,
                         Schema = (string)row?.schema,
                         State = false
                     }))
            {
                if (filterable)
                {
                    // The match is case-sensitive. A row with a null Name gives null rather than
                    // false, so it is kept.
                    if (serverObject.Name?.Contains(request.Filter) == false)
                        continue;
                }

                // Registrations are matched on both Name and Schema, and the first match wins.
                // Unmatched objects keep Id 0 and State false.
                var registration = registrations.FirstOrDefault(e =>
                    e.Name == serverObject.Name && e.Schema == serverObject.Schema);

                if (registration != null)
                {
                    serverObject.Id = registration.Id;
                    serverObject.State = registration.State;
                    serverObject.NativeName = registration.NativeName;
                    serverObject.Collect = registration.Collect;
                }

                serverObjects.Add(serverObject);
            }

            // Trim('0') strips leading and trailing '0' characters from the sort string before it
            // is checked for emptiness.
            var sort = request.Sort.Trim('0');

            if (string.IsNullOrEmpty(sort))
                return serverObjects;

            // Keys are applied last to first. Because OrderBy is stable, the first key ends up as
            // the primary order. For example, "name,type desc" sorts by type descending, then by
            // name, so name leads and type breaks ties.
            foreach (var field in sort.Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                var part = field.Trim();
                var reverse = part.EndsWith("desc");
                // The property name ends at the first space or '|'. A key is descending when it
                // ends with "desc", such as "state desc" or "state|desc".
                var pos = part.IndexOfAny(new[] { ' ', '|' });
                var property = pos == -1 ? part : part.Substring(0, pos);
                var propertyInfo = typeof(LinkServerObject).GetProperties()
                    .FirstOrDefault(e => string.Equals(e.Name, property, StringComparison.CurrentCultureIgnoreCase));
                // Keys that match no LinkServerObject property, compared ignoring case, are
                // skipped rather than rejected.
                if (propertyInfo == default(PropertyInfo))
                    continue;

                serverObjects = reverse
                    ? serverObjects.OrderByDescending(p => propertyInfo.GetValue(p)).ToList()
                    : serverObjects.OrderBy(p => propertyInfo.GetValue(p)).ToList();
            }

            return serverObjects;
        }


        /// <summary>
        /// Returns an unopened connection, and the caller owns closing it.
        /// </summary>
        public DbConnection BuildDatabaseConnection(LinkedServerEntity entity)
        {
            var factory = _factory.Create((DatabaseServer)entity.Type);
            var conn = factory.FromObject(entity).BuildDbConnection();
            return conn;
        }

        /// <summary>
        /// Creates a public database link using a TNS descriptor built from the entity. NativeName
        /// and LoginName are spliced in unquoted, so they are first passed through
        /// DBMS_ASSERT.SIMPLE_SQL_NAME, which raises an Oracle error for anything that is not a
        /// simple name.
        /// </summary>
        public async Task AddLinkServerImp(LinkedServerEntity entity)
        {
            var conn = _dbContext.Database.GetDbConnection();
            await AssertSimpleSqlName(conn, entity.NativeName);
            await AssertSimpleSqlName(conn, entity.LoginName);
            // The password is wrapped in double quotes in the DDL, so a double quote inside it
            // would end the identifier early.
            if (entity.LoginPassword != null && entity.LoginPassword.Contains('"'))
                throw new ArgumentException("The password must not contain double quotes.", nameof(entity));

            var sql = new StringBuilder();
            sql.Append(" create public database link " + entity.NativeName + " connect to " + entity.LoginName + " identified by \"" + entity.LoginPassword + "\"");
            // The descriptor sits inside a single-quoted literal, so each value has its single
            // quotes doubled. Only the part of Server before the first "/" is used as the host, so
            // "host/xyz" yields "host".
            sql.Append($" using '(DESCRIPTION =" +
                        $"(ADDRESS_LIST =" +
                        $"(ADDRESS =" +
                        $"(PROTOCOL = TCP)" +
                        $"(HOST = {EscapeLiteral(entity.Server.Split("/", StringSplitOptions.None).FirstOrDefault())})" +
                        $"(PORT = {EscapeLiteral(Convert.ToString(entity.Port))})))" +
                        $"(CONNECT_DATA =" +
                        $"(SERVICE_NAME = {EscapeLiteral(entity.Database)})))'");
            await conn.ExecuteAsync(sql.ToString());
        }

        /// <summary>
        /// The selected value is discarded, and the call exists only so Oracle can raise an error
        /// for an invalid name.
        /// </summary>
        private static async Task AssertSimpleSqlName(DbConnection conn, string name)
        {
            await conn.ExecuteScalarAsync<string>("SELECT DBMS_ASSERT.SIMPLE_SQL_NAME(:name) FROM dual", new { name });
        }

        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Double-quoting makes the identifier case-sensitive. An embedded double quote is rejected
        /// because it would end the quoted name.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            if (name != null && name.Contains('"'))
                throw new ArgumentException("An identifier must not contain double quotes.", nameof(name));
            return "\"" + name + "\"";
        }

        /// <summary>
        /// Returns true without touching the database for LocalDb entities. Otherwise it reports
        /// whether the drop succeeded, and a name rejected by DBMS_ASSERT also counts as a failure
        /// because the check runs inside the try.
        /// </summary>
        public async Task<bool> DeleteLinkServerImp(LinkedServerEntity entity)
        {
            if (entity.LocalDb)
                return true;

            var dropSuccess = true;
            var conn = _dbContext.Database.GetDbConnection();
            await conn.OpenAsync();
            try
            {
                await AssertSimpleSqlName(conn, entity.NativeName);
                await conn.ExecuteAsync("drop  public database link  " + entity.NativeName);
            }
            catch (Exception e)
            {
                _logger.LogError(e,
                    $"Failed to drop link server. name {entity.NativeName}, type {(DatabaseServer)entity.Type}, server {entity.Server}, port {entity.Port}");
                dropSuccess = false;
            }
            finally
            {
                conn.Close();
            }

            return dropSuccess;
        }

        /// <summary>
        /// Appends size information to type names in place. A type containing lowercase "char"
        /// gains its length, for example varchar with length 50 becomes varchar(50). Other types
        /// matching the numeric pattern gain precision and scale, for example decimal 10 and 2
        /// becomes decimal(10,2). The char check runs first, and unmatched types are left alone.
        /// </summary>
        public void TransformColumnDataType(LinkedServerEntity entity,
            IEnumerable<LinkServerObjectColumns> columns)
        {
            Regex regex;
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.Mssql:
                    // Only MSSQL also matches "double", and the other three types share the same
                    // pattern.
                    regex = new Regex("decimal|numeric|float|double");
                    break;

                case DatabaseServer.Oracle:
                    regex = new Regex("decimal|numeric|float");
                    break;

                case DatabaseServer.Mysql:
                    regex = new Regex("decimal|numeric|float");
                    break;

                case DatabaseServer.Postgre:
                    regex = new Regex("decimal|numeric|float");
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }

            foreach (var column in columns)
            {
                if (column.DataType.Contains("char"))
                {
                    column.DataType = $"{column.DataType}({column.DataLength})";
                }
                else if (regex.IsMatch(column.DataType))
                {
                    column.DataType = $"{column.DataType}({column.Precision},{column.Scale})";
                }
            }
        }

        /// <summary>
        /// Collection is reported as supported for every entity regardless of type.
        /// </summary>
        public async Task<bool> IsSupportCollectAsync(LinkedServerEntity entity)
        {
            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Only Oracle entities can be linked by this helper.
        /// </summary>
        public async Task<bool> IsSupportLinkServerAsync(LinkedServerEntity entity)
        {
            await Task.CompletedTask;
            return entity.Type == (int)DatabaseServer.Oracle;
        }

        /// <summary>
        /// Maps the numeric DatabaseServer value to its enum name and lists Oracle alone, matching
        /// IsSupportLinkServerAsync.
        /// </summary>
        public async Task<Dictionary<int, string>> GetLinkServerSupportType()
        {
            await Task.CompletedTask;

            return new Dictionary<int, string>()
            {
                { (int)DatabaseServer.Oracle, Enum.GetName(typeof(DatabaseServer), DatabaseServer.Oracle) },
            };
        }

        /// <summary>
        /// Returns the same normalized name that the synonym create and drop methods use, so
        /// callers can refer to the local object.
        /// </summary>
        public string GetFormatViewName(LinkServerObjectRegistration entity)
        {
            var nameGenerator = _dbContext.GetService<INameGeneratorFactory>()
                .CreateObjectNameGenerator();
            var table = nameGenerator.GenerateNormalizedTableName(entity);
            return table;
        }
    }
}
