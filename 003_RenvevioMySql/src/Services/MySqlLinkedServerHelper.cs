/*
 * Implements the linked-server helper for MySQL. It reads catalog, table and column metadata from
 * a remote server through information_schema, and it creates or drops local FEDERATED tables that
 * point at remote tables. Remote queries run on connections built by the factory, chosen by the
 * entity's Type. Local DDL and registration lookups use the DbContext's own connection. Object
 * listings are merged with stored registrations, then filtered, sorted and paged in memory.
 * Several interface members do nothing and return fixed values.
 */
using Renvevio.Infrastructure;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.MySql.Services
{
    /// <summary>
    /// 连接服务器帮助类
    /// </summary>
    public class MySqlLinkedServerHelper : ILinkedServerHelper
    {
        /// <summary>
        /// Logs connection-test failures and the DDL issued against the local database.
        /// </summary>
        private readonly ILogger _logger;
        private readonly DbContext _dbContext;
        private readonly IDbConnectionBuilderFactory _factory;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MySqlLinkedServerHelper(
            ILogger<MySqlLinkedServerHelper> logger, IRelationalConnection connection, IDbConnectionBuilderFactory factory)
        {
            _logger = logger;
            // The context comes from the relational connection, so registration queries and local
            // DDL share that context's database connection.
            _dbContext = connection.Context;
            _factory = factory;
        }

        /// <summary>
        /// 获取连接服务器数据库列表,根据服务器类型，过滤掉系统自带数据库
        /// </summary>
        public async Task<IList<string>> GetLinkServerCatalogs(LinkedServerEntity entity)
        {
            // The connection is not opened here; Dapper opens a closed connection for the call and
            // closes it afterwards. The CATALOG_NAME alias is the member name read from each
            // dynamic row below.
            var result = await _factory.Create((DatabaseServer)entity.Type).FromObject(entity).BuildDbConnection().QueryAsync(@"SELECT schema_name as 'CATALOG_NAME' FROM information_schema.SCHEMATA");
            // Rows with blank names are dropped, and the dynamic values are cast so that the
            // system-database filter works on strings.
            var list = result.Where(row => !string.IsNullOrWhiteSpace(row.CATALOG_NAME)).Select(row => row.CATALOG_NAME).Cast<string>();
            // ToList runs the lazy Except filter before returning.
            return ExcludeSystemDatabase(entity, list).ToList();
        }

        /// <summary>
        /// 获取连接服务器表（视图）列表
        /// </summary>
        public async Task<PagingResult<LinkServerObject>> GetLinkServerObjectList(LinkServerObjectPagingRequest request)
        {
            var entity = await _dbContext.FindAsync<LinkedServerEntity>(request.Owner);
            //获取连接服务器对象列表
            var key = BuildLinkServerObjectSelectCommand(entity, request);
            // The @schema parameter is bound to the server's configured Database, so only objects
            // in that one schema are listed.
            var result = await _factory.Create((DatabaseServer)entity.Type).FromObject(entity).BuildDbConnection().QueryAsync(key.ToString(), new { schema = entity.Database });
            //获取已注册连接数据对象
            var registrations = await _dbContext.Set<LinkServerObjectRegistration>().Where(e => e.Owner == entity.Id).ToListAsync();
            //合并连接服务器数据库中的数据对象
            var collection = ParseLinkServerObject(result, registrations, request);
            //分页
            var skipNum = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            // The total count covers the whole filtered list. For example, PageIndex 3 with
            // PageSize 20 skips 40 items, and PageIndex 0 gives -20, which is clamped to 0.
            return new PagingResult<LinkServerObject>(request.PageIndex, request.PageSize, collection.Count, collection.Skip(skipNum).Take(request.PageSize));
        }

        /// <summary>
        /// 测试连接配置是否成功
        /// </summary>
        public async Task<Tuple<bool, Exception>> TestLinkServerConnection(LinkedServerEntity entity)
        {
            // The connection is declared outside the try so that the finally block can close it.
            // It stays null if creating the builder or the connection throws.
            DbConnection conn = null;
            try
            {
                var factory = _factory.Create((DatabaseServer)entity.Type);
                conn = factory.FromObject(entity).BuildDbConnection();
                await conn.OpenAsync();
                return Tuple.Create<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                // The log records name, type, server and port, but not the login credentials.
                _logger.LogError(ex, "Test link server connection failed." + string.Format(" name {0}, type {1}, server {2}, port {3}", entity.Name, (DatabaseServer)entity.Type, entity.Server, entity.Port));
                return Tuple.Create<bool, Exception>(false, ex);
            }
            finally
            {
                // The null-conditional call covers failures that happen before any connection
                // exists.
                conn?.Close();
            }
        }

        /// <summary>
        /// 测试数据库配置是否成功
        /// </summary>
        public async Task<Tuple<bool, Exception>> TestDatabaseServerConnection(LinkedServerEntity entity)
        {
            // Uses exactly the same open-and-close check as the linked-server test.
            return await TestLinkServerConnection(entity);
        }

        /// <summary>
        /// 获取连接对象列名
        /// </summary>
        public async Task<IList<LinkServerObjectColumns>> GetLinkServerObjectColumns(LinkedServerEntity entity, string tableName, string schema)
        {
            var cmd = BuildLinkServerObjectColumnCommand(entity, tableName, schema);
            var connBuilder = _factory.Create((DatabaseServer)entity.Type);
            var conn = connBuilder.FromObject(entity).BuildDbConnection();
            try
            {
                // Dapper maps the aliased columns (ColumnName, DataType, DataLength, Precision,
                // Scale) onto LinkServerObjectColumns properties, with tableName and schema bound
                // as parameters.
                var results = (await conn.QueryAsync<LinkServerObjectColumns>(cmd.ToString(), new { tableName, schema })).ToList();
                // Type formatting must run before Type is copied from DataType, so that Type
                // carries the length or precision suffix.
                TransformColumnDataType(entity, results);
                foreach (var column in results)
                {
                    column.Name = column.ColumnName;
                    column.Type = column.DataType;
                }
                return results;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 删除连接服务器对象视图
        /// </summary>
        public async Task DeleteLinkServerObjectTableView(LinkServerObjectRegistration entity)
        {
            // The same name generator is used by the create path and by GetFormatViewName, so the
            // dropped table matches the one that was created.
            var generator = _dbContext.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var tableName = generator.GenerateNormalizedTableName<LinkServerObjectRegistration>(entity);
            var command = new StringBuilder("DROP", 32);
            command.Append(" TABLE ");
            command.Append(tableName);
            // A result of 0 means not yet set, and -2 marks failure. Otherwise it holds Dapper's
            // affected-row count.
            var result = 0;
            var conn = _dbContext.Database.GetDbConnection();
            try
            {
                result = await conn.ExecuteAsync(command.ToString());
            }
            catch (Exception ex)
            {
                // The exception is swallowed: a failed drop is only logged and is never raised to
                // the caller.
                result = -2;
                _logger.LogError(ex, "Delete link server object dataview error");
            }
            finally
            {
                conn.Close();
                // Logging in finally records the command and its result on both success and
                // failure.
                _logger.LogInformation($"delete link server object dataview command {command}, result {result}");
            }
        }

        /// <summary>
        /// 创建连接服务器对象视图
        /// </summary>
        public async Task CreateLinkServerObjectDataView(LinkServerObjectRegistration entity)
        {
            // Creating a view is the same as creating the FEDERATED table.
            await CreateLinkServerObjectDataTable(entity);
        }

        /// <summary>
        /// 创建连接数据服务器数据表
        /// </summary>
        public async Task CreateLinkServerObjectDataTable(LinkServerObjectRegistration entity)
        {
            var nameGen = _dbContext.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var tableName = nameGen.GenerateNormalizedTableName<LinkServerObjectRegistration>(entity);
            // Column names are backtick-quoted, and each type is validated. An invalid type throws
            // here, before the server lookup and before any SQL runs.
            var addColumns = entity.Columns.Select(column => QuoteIdentifier(column.ColumnName) + " " + CheckColumnType(column.Type)).ToList();
            // IF EXISTS lets a re-create replace an existing table without error.
            var dropTable = new StringBuilder("DROP TABLE IF EXISTS " + tableName + " ");
            _logger.LogInformation("Drop link server object view command " + tableName);
            // The remote server is the registration's Owner; its credentials and address go into
            // the FEDERATED connection URL.
            var server = await _dbContext.Set<LinkedServerEntity>().AsQueryable().Where(e => e.Id == entity.Owner).FirstOrDefaultAsync();
            var connection = $"mysql://{server.LoginName}:{server.LoginPassword}@{server.Server}:{server.Port}/{server.Database}/{entity.Name}";
            // The whole URL is escaped as a double-quoted string literal, so quotes or backslashes
            // in the password cannot end the literal.
            var sqlCmd = new StringBuilder($"CREATE TABLE {tableName} ({string.Join(",", addColumns)}) ENGINE=federated connection=\"{EscapeStringLiteral(connection)}\";");
            // The password is masked using its escaped form, because that is what appears in the
            // command. For example, the password a"b appears as a\"b.
            _logger.LogInformation($"Create link server object table command {sqlCmd.ToString().Replace($":{EscapeStringLiteral(server.LoginPassword)}@", ":******@")}");
            var conn = _dbContext.Database.GetDbConnection();
            try
            {
                // The drop must run before the create, since CREATE TABLE fails if a table with
                // the same name still exists.
                await conn.ExecuteAsync(dropTable.ToString());
                await conn.ExecuteAsync(sqlCmd.ToString());
                // Table is set only when both statements succeed. On failure the error is logged
                // and rethrown, and Table keeps its earlier value.
                entity.Table = tableName;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Create link server object data table faided");
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Embedded backticks are doubled, so a`b becomes `a``b`. A null name gives the empty
        /// identifier ``.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "`" + (name ?? string.Empty).Replace("`", "``") + "`";
        }

        private static string EscapeStringLiteral(string value)
        {
            // Backslashes are escaped first so that the backslashes added for quotes are not
            // doubled again. For example, a"b becomes a\"b.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
        }

        private static string CheckColumnType(string type)
        {
            // Only letters, digits, underscore, space, parentheses and commas are allowed. For
            // example, decimal(10,2) passes, while a semicolon or quote makes the type rejected. A
            // null type throws too.
            if (type == null || !Regex.IsMatch(type, @"^[A-Za-z0-9_ (),]+$"))
            {
                throw new ArgumentException($"Invalid column type '{type}'.");
            }
            return type;
        }

        /// <summary>
        /// 修改连接服务器对象视图
        /// </summary>
        public async Task UpdateLinkServerObjectDataView(LinkServerObjectRegistration entity, DataSheetEntity dataSheet)
        {
            // dataSheet is ignored; an update is a full drop and re-create.
            await CreateLinkServerObjectDataTable(entity);
        }

        /// <summary>
        /// 修改连接服务器对象数据表
        /// </summary>
        public async Task UpdateLinkServerObjectDataTable(LinkServerObjectRegistration entity, DataSheetEntity dataSheet)
        {
            // Same as the view update: dataSheet is unused, and the table is dropped and
            // recreated.
            await CreateLinkServerObjectDataTable(entity);
        }

        /// <summary>
        /// 修改连接服务器对象聚合数据
        /// </summary>
        public async Task UpdateLinkServerObjectCollection(LinkServerObjectRegistration entity)
        {
            // No-op for this provider.
            await Task.CompletedTask;
        }

        /// <summary>
        /// 创建数据库连接
        /// </summary>
        public DbConnection BuildDatabaseConnection(LinkedServerEntity entity)
        {
            // The connection is returned unopened, and the caller owns opening, closing and
            // disposing it.
            return _factory.Create((DatabaseServer)entity.Type).FromObject(entity).BuildDbConnection();
        }

        /// <summary>
        /// 创建连接服务器对象
        /// </summary>
        public async Task AddLinkServerImp(LinkedServerEntity entity)
        {
            // No server-side object is created for MySQL.
            await Task.CompletedTask;
        }

        /// <summary>
        /// 删除连接服务器对象
        /// </summary>
        public async Task<bool> DeleteLinkServerImp(LinkedServerEntity entity)
        {
            // Nothing is removed, and success is always reported.
            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// 排除系统自带数据
        /// </summary>
        /// <param name="entity">连接服务器对象</param>
        /// <param name="list">数据库列表</param>
        public IEnumerable<string> ExcludeSystemDatabase(LinkedServerEntity entity, IEnumerable<string> list)
        {
            // Except also drops duplicate names and compares them case-sensitively. Oracle keeps
            // every name, and unknown types throw.
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.SqlServer2019:
                    list = list.Except(new string[] { "master", "model", "msdb", "tempdb" });
                    break;
                case DatabaseServer.MySql:
                    list = list.Except(new string[] { "information_schema", "mysql", "performance_schema", "sys" });
                    break;
                case DatabaseServer.PostgreSQL:
                    list = list.Except(new string[] { "postgres", "template1", "template0" });
                    break;
                case DatabaseServer.Oracle:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }
            return list;
        }

        private StringBuilder BuildLinkServerObjectSelectCommand(LinkedServerEntity entity, PagingRequestBase request)
        {
            var sqlCmd = new StringBuilder(128);
            // When LocalDb is true, or for SQL Server and Oracle, the builder stays empty.
            if (!entity.LocalDb)
            {
                switch ((DatabaseServer)entity.Type)
                {
                    case DatabaseServer.SqlServer2019:
                    case DatabaseServer.Oracle:
                        break;
                    case DatabaseServer.MySql:
                        // The lower-case aliases must match the dynamic member names that
                        // ParseLinkServerObject reads: catalog, tablename, type and schema.
                        sqlCmd.Append("SELECT TABLE_CATALOG as 'catalog',TABLE_NAME as 'tablename',trim(TABLE_TYPE) as 'type',TABLE_SCHEMA as 'schema' " +
                            "FROM information_schema.tables WHERE TABLE_SCHEMA = @schema ");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(entity.Type));
                }
            }
            return sqlCmd;
        }

        private static IList<LinkServerObject> ParseLinkServerObject(IEnumerable<dynamic> collection, IList<LinkServerObjectRegistration> registrations, PagingRequestBase request)
        {
            var list = new List<LinkServerObject>();
            var useFilter = !string.IsNullOrWhiteSpace(request.Filter);
            foreach (var item in collection)
            {
                var serverObject = new LinkServerObject
                {
                    Id = 0,
                    Catalog = (string)item?.catalog,
                    Name = (string)item?.tablename,
                    Type = (string)item?.type,
                    Schema = (string)item?.schema,
                    State = false
                };

                //按过滤规则，移除不符合条件的视图名称
                if (useFilter)
                {
                    // The filter is a case-sensitive substring match on Name. Objects with a null
                    // Name are kept, because null == false is false.
                    if (serverObject.Name?.Contains(request.Filter) == false)
                    {
                        continue;
                    }
                }
                // A registration matches on both Name and Schema, and the first match wins.
                // Unmatched objects keep Id 0 and State false.
                var registration = registrations.FirstOrDefault(e => e.Name == serverObject.Name && e.Schema == serverObject.Schema);
                if (registration != null)
                {
                    serverObject.Id = registration.Id;
                    serverObject.State = registration.State;
                    serverObject.NativeName = registration.NativeName;
                    serverObject.Collect = registration.Collect;
                }
                list.Add(serverObject);
            }

            //按字段进行排序(支持多字段排序，以“,”分割排序字符串实现多个字段的排序)
            var sortCommand = request.Sort.Trim('0');
            if (!string.IsNullOrEmpty(sortCommand))
            {
                var commands = sortCommand.Split(',', StringSplitOptions.RemoveEmptyEntries);
                // Keys are applied last-first, and OrderBy is stable, so the first key ends up
                // primary. For "name,type desc", the list is sorted by type descending, then by
                // name, and ties in name keep the type order.
                foreach (var command in commands.Reverse())
                {
                    //根据排序字符串信息，获取要排序的字段信息
                    var cmd = command.Trim();
                    // Descending is detected by a case-sensitive "desc" suffix, so both "name
                    // desc" and "name|desc" sort descending.
                    var idx = cmd.EndsWith("desc");
                    // The property name is the text before the first space or pipe.
                    var idx1 = cmd.IndexOfAny(new char[] { ' ', '|' });
                    var property = idx1 == -1 ? cmd : cmd.Substring(0, idx1);
                    // Property names match case-insensitively, and an unknown name is silently
                    // ignored.
                    var prop = typeof(LinkServerObject).GetProperties().FirstOrDefault(e => string.Equals(e.Name, property, StringComparison.CurrentCultureIgnoreCase));
                    if (prop != null)
                    {
                        //排序
                        list = idx ? list.OrderByDescending(p => prop.GetValue(p)).ToList() : list.OrderBy(p => prop.GetValue(p)).ToList();
                    }
                }
            }
            return list;
        }

        private static StringBuilder BuildLinkServerObjectColumnCommand(LinkedServerEntity entity, string tableName, string schema)
        {
            var sqlCmd = new StringBuilder(128);
            var viewName = string.Empty;
            // Both parameters are filled by the Dapper anonymous object in
            // GetLinkServerObjectColumns.
            var appendix = "table_name = @tableName and table_schema = @schema";
            var columns = new List<string>();
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.SqlServer2019:
                    break;
                case DatabaseServer.Oracle:
                    break;
                case DatabaseServer.MySql:
                    viewName = "information_schema.columns";
                    // The aliases match LinkServerObjectColumns properties. Precision is quoted
                    // because PRECISION is a reserved word in MySQL.
                    columns.AddRange(new string[] { "TABLE_CATALOG AS TableCatalog", "TABLE_SCHEMA AS TableSchema", "COLUMN_NAME AS ColumnName", "DATA_TYPE AS DataType", "CHARACTER_MAXIMUM_LENGTH AS DataLength", "NUMERIC_PRECISION AS 'Precision'", "NUMERIC_SCALE AS Scale" });
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }
            // Only MySQL fills columns and viewName; for other types the command has an empty
            // select list and source.
            return sqlCmd.Append($"SELECT {string.Join<string>(',', columns)} FROM {viewName} WHERE {appendix}");
        }

        private void TransformColumnDataType(LinkedServerEntity entity, IEnumerable<LinkServerObjectColumns> columns)
        {
            Regex regJudge;
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.SqlServer2019:
                    // Only the SQL Server pattern includes double. The patterns are unanchored and
                    // case-sensitive.
                    regJudge = new Regex("decimal|numeric|float|double");
                    break;
                case DatabaseServer.Oracle:
                    regJudge = new Regex("decimal|numeric|float");
                    break;
                case DatabaseServer.MySql:
                    regJudge = new Regex("decimal|numeric|float");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }
            foreach (var column in columns)
            {
                // Any type containing "char" (char, varchar, nchar) gets its length. For example,
                // varchar with DataLength 255 becomes varchar(255). This check runs before the
                // numeric one.
                if (column.DataType.Contains("char"))
                {
                    column.DataType = string.Format("{0}({1})", column.DataType, column.DataLength);
                }
                else
                {
                    if (regJudge.IsMatch(column.DataType))
                    {
                        // For example, decimal with Precision 10 and Scale 2 becomes
                        // decimal(10,2). Other types keep their bare name.
                        column.DataType = string.Format("{0}({1},{2})", column.DataType, column.Precision, column.Scale);
                    }
                }
            }
        }

        /// <summary>
        /// 是否支持收集
        /// </summary>
        public async Task<bool> IsSupportCollectAsync(LinkedServerEntity entity)
        {
            await Task.CompletedTask;
            // Collection is never supported by this provider.
            return false;
        }

        /// <summary>
        /// 当前连接服务是否可以创建数据库连接
        /// </summary>
        public async Task<bool> IsSupportLinkServerAsync(LinkedServerEntity entity)
        {
            await Task.CompletedTask;
            // Only MySQL servers can back FEDERATED tables here.
            return entity.Type == (int)DatabaseServer.MySql;
        }

        /// <summary>
        /// 获取连接服务器支持的类型
        /// </summary>
        public async Task<Dictionary<int, string>> GetLinkServerSupportType()
        {
            await Task.CompletedTask;
            // MySQL is the single supported type, keyed by its enum value and named by its enum
            // name.
            var list = new Dictionary<int, string>
            {
                { (int)DatabaseServer.MySql, Enum.GetName(typeof(DatabaseServer), DatabaseServer.MySql) }
            };
            return list;
        }

        /// <summary>
        /// 获取格式化视图名称
        /// </summary>
        public string GetFormatViewName(LinkServerObjectRegistration entity)
        {
            // Uses the same generator as create and drop, so callers get the exact local table
            // name.
            var generator = _dbContext.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            return generator.GenerateNormalizedTableName<LinkServerObjectRegistration>(entity);
        }
    }
}
