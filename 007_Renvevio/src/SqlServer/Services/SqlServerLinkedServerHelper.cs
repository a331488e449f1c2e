/*
 * Manages SQL Server linked servers that point at SQL Server, Oracle, MySQL or PostgreSQL
 * databases. It registers and drops them through system stored procedures, tests whether they can
 * be reached, and lists their catalogs, tables and columns. It also creates, alters or drops local
 * views and tables that expose a remote table. Remote reads are T-SQL text wrapping an OPENQUERY
 * call, so the remote query sits inside a string literal and its quotes must be doubled. SQL runs
 * through Dapper on the connection borrowed from the EF Core DbContext, and most methods close
 * that connection in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.SqlServer.Services
{
    /// <summary>
    /// The class is stateless beyond its injected services. Column metadata returned by
    /// GetLinkServerObjectColumns later comes back inside LinkServerObjectRegistration.Columns and
    /// drives the view, table and select builders below.
    /// </summary>
    public class SqlServerLinkedServerHelper : ILinkedServerHelper
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Every statement against the hosting SQL Server runs on this context's database
        /// connection, so these methods share one connection object rather than opening their own.
        /// </summary>
        private readonly DbContext _dbContext;

        /// <summary>
        /// Supplies per-database-type connection builders. These are used only when a method
        /// connects straight to the remote server instead of going through the linked server.
        /// </summary>
        private readonly IDbConnectionBuilderFactory _factory;

        public SqlServerLinkedServerHelper(ILogger<SqlServerLinkedServerHelper> logger, IRelationalConnection connection, IDbConnectionBuilderFactory factory)
        {
            _logger = logger;
            _dbContext = connection.Context;
            _factory = factory;
        }

        public async Task<IList<string>> GetLinkServerCatalogs(LinkedServerEntity entity)
        {
            var param = new
            {
                server = entity.Name
            };
            var collection = await _dbContext.Database.GetDbConnection().QueryAsync("sp_catalogs", param, commandType: CommandType.StoredProcedure);
            // The dynamic projection yields objects, so Cast<string> is needed before the list can
            // be handed to ExcludeSystemDatabase.
            var catalogs = collection.Where(row => !string.IsNullOrWhiteSpace(row.CATALOG_NAME)).Select(row => row.CATALOG_NAME).Cast<string>();
            return ExcludeSystemDatabase(entity, catalogs).ToList();
        }

        /// <summary>
        /// Loads the linked server by the request's Owner key, runs the per-type listing query, and
        /// merges in the registrations stored for that server. Filtering, sorting and paging all
        /// happen in memory on the full remote result.
        /// </summary>
        public async Task<PagingResult<LinkServerObject>> GetLinkServerObjectList(LinkServerObjectPagingRequest request)
        {
            var entity = await _dbContext.FindAsync<LinkedServerEntity>(request.Owner);
            var command = BuildLinkServerObjectSelectCommand(entity, request);
            var result = await _dbContext.Database.GetDbConnection().QueryAsync(command.ToString());
            var registered = await _dbContext.Set<LinkServerObjectRegistration>().Where(e => e.Owner == entity.Id).ToListAsync();
            var collection = ParseLinkServerObject(result, registered, request);
            // Example: PageIndex 3 with PageSize 20 skips 40 rows. PageIndex 0 gives -20, which is
            // clamped to 0 so the first page is returned. The total passed on is the filtered
            // count before paging.
            var offset = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            return new PagingResult<LinkServerObject>(request.PageIndex, request.PageSize, collection.Count, collection.Skip(offset).Take(request.PageSize));
        }

        /// <summary>
        /// sp_testlinkedserver raises an error when the remote side cannot be reached, so success
        /// means no exception was thrown. Failures are logged and returned in the tuple rather than
        /// rethrown.
        /// </summary>
        public async Task<Tuple<bool, Exception>> TestLinkServerConnection(LinkedServerEntity entity)
        {
            DbConnection conn = null;
            try
            {
                conn = _dbContext.Database.GetDbConnection();
                var param = new
                {
                    srvname = entity.NativeName
                };
                await conn.ExecuteAsync("sp_testlinkedserver", param, commandType: CommandType.StoredProcedure);
                return Tuple.Create(true, default(Exception));
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Test link server connection failed." + $" name {entity.Name}, type {entity.Type}, server {entity.Server}, port {entity.Port}");
                return Tuple.Create(false, e);
            }
            finally
            {
                conn?.Close();
            }
        }

        /// <summary>
        /// Bypasses the linked server and connects straight to the remote database with a
        /// connection built from the entity by the factory. A successful OpenAsync is the whole
        /// test; this connection is separate from the context's connection.
        /// </summary>
        public async Task<Tuple<bool, Exception>> TestDatabaseServerConnection(LinkedServerEntity entity)
        {
            DbConnection conn = null;
            try
            {
                var builder = _factory.Create(entity.Type);
                var parsed = builder.FromObject(entity);
                conn = parsed.BuildDbConnection();
                await conn.OpenAsync();
                return Tuple.Create(true, default(Exception));
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Failed to connect database server." + $"name {entity.Name}, type {entity.Type}, server {entity.Server}, port {entity.Port}");
                return Tuple.Create(false, e);
            }
            finally
            {
                conn?.Close();
            }
        }

        /// <summary>
        /// The remote catalog query aliases its columns to LinkServerObjectColumns property names,
        /// so Dapper maps them by name. DataType is then widened with length or precision. Name and
        /// Type are copied from ColumnName and that widened DataType, so Type starts equal to
        /// DataType. The view and select builders cast a column only when a caller later changes
        /// Type.
        /// </summary>
        public async Task<IList<LinkServerObjectColumns>> GetLinkServerObjectColumns(LinkedServerEntity entity, string tableName, string schema)
        {
            var command = BuildLinkServerObjectColumnCommand(entity, tableName, schema);
            var conn = _dbContext.Database.GetDbConnection();
            try
            {
                var result = (await conn.QueryAsync<LinkServerObjectColumns>(command.ToString())).ToList();
                TransformColumnDataType(entity, result);
                foreach (var e in result)
                {
                    e.Name = e.ColumnName;
                    e.Type = e.DataType;
                }
                return result;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Drops either the collected table or the view, chosen by Collect. The names come from the
        /// same generator the create methods use. For example, Collect true yields "DROP TABLE "
        /// plus the generated table name.
        /// </summary>
        public async Task DeleteLinkServerObjectTableView(LinkServerObjectRegistration entity)
        {
            var generator = _dbContext.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var name = entity.Collect ? generator.GenerateNormalizedTableName(entity) : generator.GenerateNormalizedViewName(entity);
            var builder = new StringBuilder("DROP", 32);
            builder.Append(entity.Collect ? " TABLE " : " VIEW ");
            builder.Append(name);
            var result = 0;
            var conn = _dbContext.Database.GetDbConnection();
            try
            {
                result = await conn.ExecuteAsync(builder.ToString(), param: null, commandType: CommandType.Text);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed; -2 only marks the failure in the information
                // log written in finally, and callers are not told.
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
        /// Builds two column lists per registered column. mappingColumns go into the inner SELECT
        /// that the remote server runs, and queryColumns form the outer local SELECT over the
        /// OPENQUERY result. Example: created with DataType TIMESTAMP(6) and Type date becomes
        /// "CAST(created AS DATE) AS created" in both lists. amount with DataType decimal(10,2) and
        /// Type int becomes "CAST(amount AS int) AS amount" outside but stays plain amount inside.
        /// </summary>
        public async Task CreateLinkServerObjectDataView(LinkServerObjectRegistration entity)
        {
            var queryColumns = new List<string>();
            var mappingColumns = new List<string>();
            foreach (var column in entity.Columns)
            {
                var queryColumn = column.ColumnName;
                if (column.Type != column.DataType)
                    queryColumn = column.DataType.Contains("TIMESTAMP") ? ("CAST(" + column.ColumnName + " AS DATE) AS " + column.ColumnName) : ("CAST(" + column.ColumnName + " AS " + column.Type + ") AS " + column.ColumnName);
                else if (column.ColumnName != column.Name)
                    queryColumn = column.ColumnName;
                queryColumns.Add(queryColumn);
                var mappingColumn = column.ColumnName;
                if (column.DataType.Contains("TIMESTAMP"))
                    mappingColumn = "CAST(" + column.ColumnName + " AS DATE) AS " + column.ColumnName;
                mappingColumns.Add(mappingColumn);
            }
            var generator = _dbContext.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var tableName = generator.GenerateNormalizedTableName(entity);
            var viewName = generator.GenerateNormalizedViewName(entity);
            // A registration is exposed either as a collected table or as a view, so any table of
            // the same entity is dropped first. The sysobjects check with IsTable keeps the drop
            // from failing when no such table exists.
            var dropTable = new StringBuilder("IF EXISTS(SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[" + tableName + "]') and OBJECTPROPERTY(id,N'IsTable') = 1)  DROP TABLE " + tableName);
            _logger.LogInformation($"Drop link server object table command {dropTable}");
            // Reads only the NativeName of the owning linked server; it is null when no row
            // matches entity.Owner.
            var linkserver = await _dbContext.Set<LinkedServerEntity>().AsQueryable().Where(e => e.Id == entity.Owner).Select(e => e.NativeName).FirstOrDefaultAsync();
            // Filter is appended after the remote table name inside the OPENQUERY literal with its
            // quotes doubled, so it must be a complete clause. Example: WHERE status = 'A' is sent
            // as WHERE status = ''A'' and the remote side reads it back as 'A'. A null Filter adds
            // nothing.
            var sqlCmd = new StringBuilder("CREATE VIEW " + viewName + " AS SELECT " + string.Join(',', queryColumns) + " FROM OPENQUERY(" + linkserver + ", 'SELECT " + string.Join(',', mappingColumns) + " FROM " + entity.Schema + "." + entity.Name + " " + entity.Filter?.Replace("'", "''") + "')");
            _logger.LogInformation($"Create link server object view command {sqlCmd}");
            var conn = _dbContext.Database.GetDbConnection();
            try
            {
                // The drop must run before the create; a failure in either statement is logged and
                // rethrown to the caller.
                await conn.ExecuteAsync(dropTable.ToString(), param: null, commandType: CommandType.Text);
                await conn.ExecuteAsync(sqlCmd.ToString(), param: null, commandType: CommandType.Text);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Create link server object data view faided");
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Creates an empty local table whose columns are each ColumnName followed by Type, for
        /// example "amount decimal(10,2)". Any view for the same registration is dropped first,
        /// because an entity is exposed as one or the other.
        /// </summary>
        public async Task CreateLinkServerObjectDataTable(LinkServerObjectRegistration entity)
        {
            var queryColumns = new List<string>();
            var mappingColumns = new List<string>();
            var creatingColumns = new List<string>();
            foreach (var column in entity.Columns)
            {
                var queryColumn = column.ColumnName;
                if (column.Type != column.DataType)
                    queryColumn = column.DataType.Contains("TIMESTAMP") ? ("CAST(" + column.DataType + " AS DATE) AS " + column.ColumnName) : ("CAST(" + column.DataType + " AS " + column.Type + ") AS " + column.ColumnName);
                else if (column.ColumnName != column.Name)
                    queryColumn = column.ColumnName;
                queryColumns.Add(queryColumn);
                var mappingColumn = column.ColumnName;
                if (column.DataType.Contains("TIMESTAMP"))
                    mappingColumn = "CAST(" + column.ColumnName + " AS DATE) AS " + column.ColumnName;
                mappingColumns.Add(mappingColumn);
                creatingColumns.Add(column.ColumnName + " " + column.Type);
            }
            var generator = _dbContext.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var tableName = generator.GenerateNormalizedTableName(entity);
            var viewName = generator.GenerateNormalizedViewName(entity);
            // The check with IsView is the view counterpart of the table check in
            // CreateLinkServerObjectDataView, so the drop is skipped when no view of that name
            // exists.
            var dropView = new StringBuilder("IF EXISTS(SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[" + viewName + "]') and OBJECTPROPERTY(id,N'IsView') = 1)  DROP VIEW " + viewName);
            _logger.LogInformation($"Drop link server object view command {dropView}");
            var sqlCmd = new StringBuilder("CREATE TABLE " + tableName + " (" + string.Join(",", creatingColumns) + ")");
            _logger.LogInformation($"Create link server object table command {sqlCmd}");
            var conn = _dbContext.Database.GetDbConnection();
            try
            {
                await conn.ExecuteAsync(dropView.ToString(), param: null, commandType: CommandType.Text);
                await conn.ExecuteAsync(sqlCmd.ToString(), param: null, commandType: CommandType.Text);
                // Table is set only after both statements succeed, and only in memory; persisting
                // it is left to the caller's context save.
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

        /// <summary>
        /// Rebuilds the view definition in place with ALTER VIEW on the name stored in entity.View,
        /// so that view must already exist. The column and filter rules match
        /// CreateLinkServerObjectDataView.
        /// </summary>
        public async Task UpdateLinkServerObjectDataView(LinkServerObjectRegistration entity, DataSheetEntity sheet)
        {
            var queryColumns = new List<string>();
            var mappingColumns = new List<string>();
            foreach (var column in entity.Columns)
            {
                var queryColumn = column.ColumnName;
                if (column.Type != column.DataType)
                    queryColumn = column.DataType.Contains("TIMESTAMP") ? ("CAST(" + column.ColumnName + " AS DATE) AS " + column.ColumnName) : ("CAST(" + column.ColumnName + " AS " + column.Type + ") AS " + column.ColumnName);
                else if (column.ColumnName != column.Name)
                    queryColumn = column.ColumnName;
                queryColumns.Add(queryColumn);
                var mappingColumn = column.ColumnName;
                if (column.DataType.Contains("TIMESTAMP"))
                    mappingColumn = "CAST(" + column.ColumnName + " AS DATE) AS " + column.ColumnName;
                mappingColumns.Add(mappingColumn);
            }
            var linkserver = await _dbContext.Set<LinkedServerEntity>().AsQueryable().Where(e => e.Id == entity.Owner).Select(e => e.NativeName).FirstOrDefaultAsync();
            var DropCmd = entity.View;
            var sqlCmd = new StringBuilder("ALTER VIEW " + DropCmd + " AS SELECT " + string.Join(',', queryColumns) + " FROM OPENQUERY(" + linkserver + ", 'SELECT " + string.Join(',', mappingColumns) + " FROM " + entity.Schema + "." + entity.Name + " " + entity.Filter?.Replace("'", "''") + "')");
            _logger.LogInformation($"Alter link server object view command {sqlCmd}");
            var conn = _dbContext.Database.GetDbConnection();
            try
            {
                await conn.ExecuteAsync(sqlCmd.ToString(), param: null, commandType: CommandType.Text);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Alter link server object data view faided");
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Compares the registration's columns with the sheet's existing fields and emits one batch
        /// of semicolon-separated ALTER TABLE statements. Columns in both lists are altered to the
        /// new Type, and new ones are added. Every column is made nullable, so existing rows stay
        /// valid.
        /// </summary>
        public async Task UpdateLinkServerObjectDataTable(LinkServerObjectRegistration entity, DataSheetEntity sheet)
        {
            var tableName = entity.Table;
            var cmd = new StringBuilder(256);
            // Example: registration columns {a, b} against sheet fields {b, c} yields ADD a, ALTER
            // COLUMN b, then DROP COLUMN c; drops always come after adds and alters.
            foreach (var column in entity.Columns)
            {
                var tmp = sheet.Children.FirstOrDefault(e => e.Column == column.ColumnName);
                if (tmp != null)
                    cmd.Append("ALTER TABLE " + tableName + " ALTER COLUMN " + tmp.Column + " " + column.Type + " NULL;");
                else
                    cmd.Append("ALTER TABLE " + tableName + " ADD " + column.ColumnName + " " + column.Type + " NULL;");
            }
            // Fields present in the sheet but no longer in the registration are dropped; the match
            // is an exact, case-sensitive name comparison.
            foreach (var field in sheet.Children)
            {
                if (entity.Columns.All(e => e.ColumnName != field.Column))
                    cmd.Append("ALTER TABLE " + tableName + " DROP COLUMN " + field.Column + ";");
            }
            _logger.LogInformation($"Alter link server object table command {cmd}");
            var conn = _dbContext.Database.GetDbConnection();
            try
            {
                // The whole batch goes to the server as a single command text.
                await conn.ExecuteAsync(cmd.ToString(), param: null, commandType: CommandType.Text);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Alter link server object data table faided");
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Builds the SELECT that reads the remote rows, using the same column and filter rules as
        /// the view builders, and stores it on entity.Select. Update only marks the entity as
        /// modified in the context; a later SaveChanges is what persists it.
        /// </summary>
        public async Task UpdateLinkServerObjectCollection(LinkServerObjectRegistration entity)
        {
            var queryColumns = new List<string>();
            var mappingColumns = new List<string>();
            foreach (var column in entity.Columns)
            {
                var qcol = column.ColumnName;
                if (column.Type != column.DataType)
                    qcol = column.DataType.Contains("TIMESTAMP") ? ("CAST(" + column.ColumnName + " AS DATE) AS " + column.ColumnName) : ("CAST(" + column.ColumnName + " AS " + column.Type + ") AS " + column.ColumnName);
                else if (column.ColumnName != column.Name)
                    qcol = column.ColumnName;
                queryColumns.Add(qcol);
                var mcol = column.ColumnName;
                if (column.DataType.Contains("TIMESTAMP"))
                    mcol = "CAST(" + column.ColumnName + " AS DATE) AS " + column.ColumnName;
                mappingColumns.Add(mcol);
            }
            var linkserver = await _dbContext.Set<LinkedServerEntity>().AsNoTracking().Where(e => e.Id == entity.Owner).Select(e => e.NativeName).FirstOrDefaultAsync();
            var sqlCmd = new StringBuilder(" SELECT " + string.Join(',', queryColumns) + " FROM OPENQUERY(" + linkserver + ", 'SELECT " + string.Join(',', mappingColumns) + " FROM " + entity.Schema + "." + entity.Name + " " + entity.Filter?.Replace("'", "''") + "')");
            entity.Select = sqlCmd.ToString();
            _dbContext.Update(entity);
        }

        /// <summary>
        /// Removes the built-in databases of each server type from the list. Except compares with
        /// the default case-sensitive comparer and also removes duplicates, so "Master" stays and a
        /// repeated name appears once. Oracle lists pass through unchanged.
        /// </summary>
        public IEnumerable<string> ExcludeSystemDatabase(LinkedServerEntity entity, IEnumerable<string> list)
        {
            switch (entity.Type)
            {
                case DatabaseServer.SQLServer:
                    list = list.Except(new[] { "master", "model", "msdb", "tempdb" });
                    break;

                case DatabaseServer.MySQL:
                    list = list.Except(new[] { "information_schema", "mysql", "performance_schema", "sys" });
                    break;

                case DatabaseServer.PostgreSQL:
                    list = list.Except(new[] { "postgres", "template1", "template0" });
                    break;

                case DatabaseServer.Oracle:
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }
            return list;
        }

        /// <summary>
        /// Each branch aliases its columns to catalog, tablename, type and schema, because
        /// ParseLinkServerObject reads exactly those members from the dynamic rows.
        /// </summary>
        public StringBuilder BuildLinkServerObjectSelectCommand(LinkedServerEntity entity, PagingRequestBase request)
        {
            var command = new StringBuilder(128);
            // A LocalDb entity is a database on the hosting server itself. It is queried with a
            // three-part name through entity.Name and needs no OPENQUERY.
            if (entity.LocalDb)
            {
                command.Append("SELECT table_catalog as catalog,table_name as tablename,table_type as type,table_schema as schema FROM " + entity.Name + ".information_schema.tables WHERE table_schema='dbo'");
                return command;
            }
            switch (entity.Type)
            {
                case DatabaseServer.SQLServer:
                    command.Append("SELECT * FROM OPENQUERY(" + entity.NativeName + ", 'SELECT TABLE_CATALOG as catalog,TABLE_NAME as tablename,TABLE_TYPE as type,TABLE_SCHEMA as ''schema'' FROM information_schema.tables WHERE table_schema=''dbo''')");
                    break;

                case DatabaseServer.Oracle:
                    // Oracle folds unquoted identifiers to upper case, so the aliases are
                    // double-quoted to keep them lower case. Tables are restricted to those owned
                    // by the login user.
                    command.Append("SELECT * FROM OPENQUERY(" + entity.NativeName + ", 'SELECT OWNER as \"catalog\",TABLE_NAME as \"tablename\",TABLE_TYPE as \"type\",OWNER as \"schema\" FROM all_tab_comments where OWNER = ''" + entity.LoginName + "''')");
                    break;

                case DatabaseServer.MySQL:
                    // MySQL is limited to the configured database, and SQL Server to the dbo
                    // schema. The PostgreSQL query has no filter and lists every schema the remote
                    // login can see.
                    command.Append("SELECT * FROM OPENQUERY(" + entity.NativeName + ", 'SELECT TABLE_CATALOG as ''catalog'',TABLE_NAME as ''tablename'',trim(TABLE_TYPE) as ''type'',TABLE_SCHEMA as ''schema'' FROM information_schema.tables where TABLE_SCHEMA = ''" + entity.Database + "''')");
                    break;

                case DatabaseServer.PostgreSQL:
                    command.Append("SELECT * FROM OPENQUERY(" + entity.NativeName + ", 'SELECT TABLE_CATALOG as catalog,TABLE_NAME as tablename,trim(TABLE_TYPE) as type,TABLE_SCHEMA as schema FROM information_schema.tables ')");
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }
            return command;
        }

        /// <summary>
        /// Queries the remote column catalog for one table. Each dialect's aliases match
        /// LinkServerObjectColumns property names. Every supported branch replaces the initial
        /// where clause with one restricted by schema and table, and unknown types throw.
        /// </summary>
        public StringBuilder BuildLinkServerObjectColumnCommand(LinkedServerEntity entity, string tableName, string schema)
        {
            var command = new StringBuilder(128);
            string table = null;
            var where = "table_name = ''" + EscapeRemoteLiteral(entity, tableName) + "''";
            var columns = new List<string>();
            switch (entity.Type)
            {
                case DatabaseServer.SQLServer:
                    table = "information_schema.columns";
                    columns.AddRange(new[]
                    {
                        "table_catalog as TableCatalog",
                        "table_schema as TableSchema",
                        "column_name as ColumnName",
                        "data_type as DataType",
                        "CHARACTER_MAXIMUM_LENGTH AS DataLength",
                        "NUMERIC_PRECISION AS [Precision]",
                        "NUMERIC_SCALE AS Scale"
                    });
                    where = "table_schema = ''" + EscapeRemoteLiteral(entity, schema) + "'' and table_name = ''" + EscapeRemoteLiteral(entity, tableName) + "''";
                    break;

                case DatabaseServer.Oracle:
                    table = "all_tab_columns";
                    // Oracle's catalog view has no catalog column, so the configured database name
                    // is returned as a literal in its place.
                    columns.AddRange(new[]
                    {
                        "''" + EscapeRemoteLiteral(entity, entity.Database) + "'' AS TableCatalog",
                        "OWNER AS TableSchema",
                        "COLUMN_NAME AS ColumnName",
                        "DATA_TYPE AS DataType",
                        "DATA_LENGTH AS DataLength",
                        "DATA_PRECISION AS Precision",
                        "DATA_SCALE AS Scale",
                    });
                    where = "OWNER = ''" + EscapeRemoteLiteral(entity, schema) + "'' and TABLE_NAME = ''" + EscapeRemoteLiteral(entity, tableName) + "''";
                    break;

                case DatabaseServer.MySQL:
                    table = "information_schema.columns";
                    columns.AddRange(new[]
                    {
                        "TABLE_CATALOG AS TableCatalog",
                        "TABLE_SCHEMA AS TableSchema",
                        "COLUMN_NAME AS ColumnName",
                        "DATA_TYPE AS DataType",
                        "CHARACTER_MAXIMUM_LENGTH AS DataLength",
                        "NUMERIC_PRECISION AS ''Precision''",
                        "NUMERIC_SCALE AS Scale"
                    });
                    where = "TABLE_SCHEMA = ''" + EscapeRemoteLiteral(entity, schema) + "'' and TABLE_NAME = ''" + EscapeRemoteLiteral(entity, tableName) + "''";
                    break;

                case DatabaseServer.PostgreSQL:
                    table = "information_schema.columns";
                    columns.AddRange(new[]
                    {
                        "TABLE_CATALOG AS TableCatalog",
                        "TABLE_SCHEMA AS TableSchema",
                        "COLUMN_NAME AS ColumnName",
                        "DATA_TYPE AS DataType",
                        "CHARACTER_MAXIMUM_LENGTH AS DataLength",
                        "NUMERIC_PRECISION AS Precision",
                        "NUMERIC_SCALE AS Scale"
                    });
                    where = "TABLE_SCHEMA = ''" + EscapeRemoteLiteral(entity, schema) + "'' and TABLE_NAME = ''" + EscapeRemoteLiteral(entity, tableName) + "''";
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }
            // Example: a tableName of O'Brien is written into the outer text as O''''Brien. The
            // outer literal reads it as O''Brien, and the remote server reads that as O'Brien.
            command.Append("SELECT * FROM OPENQUERY(" + entity.NativeName + ", 'SELECT " + string.Join(',', columns) + " FROM " + table + " WHERE " + where + "')");
            return command;
        }

        /// <summary>
        /// Escapes a value that ends up nested two string-literal levels deep: once in the remote
        /// query and once in the OPENQUERY argument. Quotes are therefore doubled twice. MySQL also
        /// treats backslash as an escape inside strings by default, so backslashes are doubled
        /// first. Example on MySQL: a\b'c becomes a\\b''''c. A null value stays null and
        /// concatenates as nothing.
        /// </summary>
        private static string EscapeRemoteLiteral(LinkedServerEntity entity, string value)
        {
            if (value == null)
                return null;
            var escaped = value;
            if (entity.Type == DatabaseServer.MySQL)
                escaped = escaped.Replace("\\", "\\\\");
            escaped = escaped.Replace("'", "''");
            return escaped.Replace("'", "''");
        }

        /// <summary>
        /// Turns dynamic catalog rows into LinkServerObject items, keeps those whose name contains
        /// the filter, and overlays the stored registration state. It then sorts by the request's
        /// Sort keys.
        /// </summary>
        public IList<LinkServerObject> ParseLinkServerObject(IEnumerable<dynamic> collection, IList<LinkServerObjectRegistration> registrations, PagingRequestBase request)
        {
            var result = new List<LinkServerObject>();
            var hasFilter = !string.IsNullOrWhiteSpace(request.Filter);
            foreach (var item in collection)
            {
                var serverObject = new LinkServerObject
                {
                    Id = 0,
                    Catalog = item?.catalog,
                    Name = item?.tablename,
                    Type = item?.type,
                    Schema = item?.schema,
                    State = false,
                };
                // The filter is an ordinal, case-sensitive substring test. A row with a null Name
                // is kept, because null?.Contains yields null rather than false.
                if (hasFilter && serverObject.Name?.Contains(request.Filter) == false)
                    continue;
                // A registration matches on both Name and Schema; if several match, the first in
                // the list wins.
                var registered = registrations.FirstOrDefault(e => e.Name == serverObject.Name && e.Schema == serverObject.Schema);
                if (registered != null)
                {
                    serverObject.Id = registered.Id;
                    serverObject.State = registered.State;
                    serverObject.NativeName = registered.NativeName;
                    serverObject.Collect = registered.Collect;
                }
                result.Add(serverObject);
            }
            var order = request.Sort.Trim('0');
            if (!string.IsNullOrEmpty(order))
            {
                // Sort is a comma-separated list such as "name,type desc". Keys are applied from
                // last to first with OrderBy, which is stable, so the first key ends up primary.
                // In the example, rows are ordered by type descending, then re-sorted by name,
                // keeping the type order within equal names.
                var orders = order.Split(',', StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in orders.AsEnumerable().Reverse())
                {
                    var rank = part.Trim();
                    // A key counts as descending only when it ends with lower-case desc. The
                    // property name is the text before the first space or '|' and is matched to a
                    // LinkServerObject property ignoring case. Unknown names are skipped.
                    var isDesc = rank.EndsWith("desc");
                    var index = rank.IndexOfAny(new[] { ' ', '|' });
                    var property = index == -1 ? rank : rank.Substring(0, index);
                    var propertyInfo = typeof(LinkServerObject).GetProperties().FirstOrDefault(e => string.Equals(e.Name, property, StringComparison.CurrentCultureIgnoreCase));
                    if (propertyInfo != null)
                        result = isDesc ? result.OrderByDescending(p => propertyInfo.GetValue(p)).ToList() : result.OrderBy(p => propertyInfo.GetValue(p)).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// The ExpandoObject is filled through its dictionary view so each key becomes a named
        /// parameter of sp_addlinkedserver. datasrc defaults to the entity Name and catalog to the
        /// Database, when those are set.
        /// </summary>
        public ExpandoObject BuildLinkServerCreateParam(LinkedServerEntity entity)
        {
            ExpandoObject param = new ExpandoObject();
            IDictionary<string, object> ep = param;
            ep["server"] = entity.NativeName;
            if (!string.IsNullOrWhiteSpace(entity.Name))
                ep["datasrc"] = entity.Name;
            if (!string.IsNullOrWhiteSpace(entity.Database))
                ep["catalog"] = entity.Database;
            switch (entity.Type)
            {
                case DatabaseServer.SQLServer:
                    ep["srvproduct"] = "";
                    // SQL Server's data source is written as server,port, replacing the Name
                    // default.
                    ep["datasrc"] = entity.Server + "," + entity.Port;
                    ep["provider"] = "SQLOLEDB";
                    break;

                case DatabaseServer.Oracle:
                    ep["srvproduct"] = "Oracle";
                    ep["provider"] = "OraOLEDB.Oracle";
                    // Only the host part before the first '/' of Server is used. For example,
                    // dbhost/svc gives HOST = dbhost, with Port and Database filling the port and
                    // service name of the descriptor.
                    var ip = entity.Server.Split('/').FirstOrDefault();
                    ep["datasrc"] = $"(DESCRIPTION = (ADDRESS = (PROTOCOL = TCP)(HOST = {ip})(PORT = {entity.Port}))(CONNECT_DATA = (SERVER = DEDICATED)(SERVICE_NAME = {entity.Database})))";
                    break;

                case DatabaseServer.MySQL:
                    ep["srvproduct"] = "MySQL";
                    // MySQL and PostgreSQL keep the Name default as the data source.
                    ep["provider"] = "MSDASQL";
                    break;

                case DatabaseServer.PostgreSQL:
                    ep["srvproduct"] = "PostgreSQL";
                    ep["provider"] = "MSDASQL";
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }
            return param;
        }

        /// <summary>
        /// Returns an unopened connection built the same way TestDatabaseServerConnection builds
        /// one; opening and closing it is up to the caller.
        /// </summary>
        public DbConnection BuildDatabaseConnection(LinkedServerEntity entity)
        {
            var builder = _factory.Create(entity.Type);
            var parsed = builder.FromObject(entity);
            return parsed.BuildDbConnection();
        }

        /// <summary>
        /// The server must be created before its login mapping can be added, so the two procedures
        /// run in this order. A null locallogin with useself false maps every local login to the
        /// remote user and password. Errors propagate, and this method does not close the
        /// connection.
        /// </summary>
        public async Task AddLinkServerImp(LinkedServerEntity entity)
        {
            var conn = _dbContext.Database.GetDbConnection();
            var param = BuildLinkServerCreateParam(entity);
            await conn.ExecuteAsync("dbo.sp_addlinkedserver", param, commandType: CommandType.StoredProcedure);
            var loginParam = new
            {
                rmtsrvname = entity.NativeName,
                useself = "false",
                locallogin = (string)null,
                rmtuser = entity.LoginName,
                rmtpassword = entity.LoginPassword
            };
            await conn.ExecuteAsync("dbo.sp_addlinkedsrvlogin", loginParam, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// A LocalDb entity has no linked server behind it, so there is nothing to drop and the
        /// result is true.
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
                var loginParam = new
                {
                    rmtsrvname = entity.NativeName,
                    locallogin = (string)null
                };
                // The login mapping is dropped before the server; sp_dropserver is also given
                // droplogins so any remaining remote logins go with it. Any failure is logged and
                // reported as false.
                await conn.ExecuteAsync("sp_droplinkedsrvlogin", loginParam, commandType: CommandType.StoredProcedure);
                var param = new
                {
                    server = entity.NativeName,
                    droplogins = "droplogins"
                };
                await conn.ExecuteAsync("sp_dropserver", param, commandType: CommandType.StoredProcedure);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Failed to drop link server. name {entity.NativeName}, type {entity.Type}, server {entity.Server}, port {entity.Port}");
                dropSuccess = false;
            }
            finally
            {
                conn.Close();
            }
            return dropSuccess;
        }

        /// <summary>
        /// Appends size information to each column's DataType in place. Character types take their
        /// length, and numeric types matching the per-server pattern take precision and scale.
        /// Example: varchar with length 50 becomes varchar(50), and decimal with 10 and 2 becomes
        /// decimal(10,2).
        /// </summary>
        public void TransformColumnDataType(LinkedServerEntity entity, IEnumerable<LinkServerObjectColumns> columns)
        {
            Regex regexNumeric;
            switch (entity.Type)
            {
                case DatabaseServer.SQLServer:
                    regexNumeric = new Regex("decimal|numeric|float|double");
                    break;

                case DatabaseServer.Oracle:
                    regexNumeric = new Regex("decimal|numeric|float");
                    break;

                case DatabaseServer.MySQL:
                    regexNumeric = new Regex("decimal|numeric|float");
                    break;

                case DatabaseServer.PostgreSQL:
                    regexNumeric = new Regex("decimal|numeric|float");
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(entity.Type));
            }

            foreach (var obj in columns)
            {
                // The char test comes first and is case-insensitive, so nvarchar and CHAR both
                // take a length. The numeric pattern is matched case-sensitively against the
                // original DataType.
                if (obj.DataType.ToLowerInvariant().Contains("char"))
                    obj.DataType = $"{obj.DataType}({obj.DataLength})";
                else if (regexNumeric.IsMatch(obj.DataType))
                    obj.DataType = $"{obj.DataType}({obj.Precision},{obj.Scale})";
            }
        }

        /// <summary>
        /// Reports support unconditionally; the entity is not inspected.
        /// </summary>
        public async Task<bool> IsSupportCollectAsync(LinkedServerEntity entity)
        {
            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Likewise unconditional; both checks complete synchronously despite the async signature.
        /// </summary>
        public async Task<bool> IsSupportLinkServerAsync(LinkedServerEntity entity)
        {
            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Maps each DatabaseServer value's integer to its name, giving callers the list of server
        /// types the switches above handle.
        /// </summary>
        public async Task<Dictionary<int, string>> GetLinkServerSupportType()
        {
            var dictionary = new Dictionary<int, string>();
            foreach (System.Enum _enum in System.Enum.GetValues(typeof(DatabaseServer)))
            {
                dictionary.Add(System.Convert.ToInt32(_enum), _enum.ToString());
            }
            await Task.CompletedTask;
            return dictionary;
        }

        /// <summary>
        /// Uses the same name generator as the create and delete methods, so the name returned here
        /// is the one those methods use for the view.
        /// </summary>
        public string GetFormatViewName(Renvevio.DomainModels.LinkServerObjectRegistration entity)
        {
            var generator = _dbContext.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var formatViewName = generator.GenerateNormalizedViewName(entity);
            return formatViewName;
        }
    }
}
