/*
 * Stores and queries linked-server definitions and the remote objects registered against them
 * through the Entity Framework context, and hands server-side link work to an injected helper
 * service. Listing filters, sorts and pages server rows. Adding, updating and deleting a server
 * each call the helper before the context change is made. Registering an object gives it and its
 * columns generated ids and can also create a template, data sheet and fields so the object shows
 * up as a sheet; updating reconciles the columns by id and those fields by column name. Catalog
 * listing queries the remote server directly through Dapper and drops each server type's system
 * databases.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using PagingResult = Renvevio.DomainModels.PagingResult<Renvevio.DomainModels.LinkedServerEntity>;

namespace Renvevio.Repository
{

    public class LinkedServerRepository : RepositoryBase, ILinkedServerRepository
    {
        /// <summary>
        /// Resolves the mapping from resource sort names to entity properties, used only when
        /// building the sorted list query.
        /// </summary>
        private readonly IPropertyMappingContainer _mappingContainer;
        /// <summary>
        /// Wrapper around the helper that performs the work on the actual database server; every
        /// pass-through method below delegates to its Service.
        /// </summary>
        private readonly IInnerService<ILinkedServerHelper> _linkedServerHelper;

        public LinkedServerRepository(ILogger<LinkedServerRepository> logger, IDbContextProvider provider,
            IPropertyMappingContainer mappingContainer, IInnerService<ILinkedServerHelper> linkedServerHelper) : base(logger, provider)
        {
            _mappingContainer = mappingContainer;
            _linkedServerHelper = linkedServerHelper;
        }

        public async Task<PagingResult<LinkedServerEntity>> GetLinkServerListAsync(Request.LinkServerPagingRequest request)
        {
            var query = CurrentContext.Set<LinkedServerEntity>().AsQueryable();

            // A blank or whitespace filter means no filtering, so every server row is counted and
            // paged.
            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                query = query.Where(e => e.Name.Contains(request.Filter) || e.NativeName.Contains(request.Filter));
            }

            // The sort string falls back to Id descending when it is empty, whitespace or made
            // only of '0' characters, because Trim('0') leaves nothing. For example, "000" trims
            // to "" and yields "Id|desc".
            var sortField = string.IsNullOrWhiteSpace(request.Sort.Trim('0'))
                ? nameof(LinkedServerEntity.Id) + "|desc"
                : request.Sort;
            query = query.ApplySort(sortField, _mappingContainer
                .Resolve<Resources.LinkServerResource, LinkedServerEntity>());

            // The total is counted after filtering but before Skip/Take, so it reports every
            // matching row, not only the current page.
            var total = await query.CountAsync();
            // Page indexes are 1-based. For example, page 3 with size 20 skips 40 rows; page 0 or
            // below would give a negative value, which is clamped to 0 and returns the first page.
            var skip = Math.Max(0,
                (request.PageIndex - 1) * request.PageSize);

            var entities = await query.Skip(skip).Take(request.PageSize).ToListAsync();


            return new PagingResult<LinkedServerEntity>(request.PageIndex, request.PageSize,
                total, entities);
        }

        public async Task<LinkServerObjectRegistration> GetRegisteredObjectAsync(
            System.Linq.Expressions.Expression<Func<LinkServerObjectRegistration, bool>> predicate, bool tracking)
        {
            // The tracking flag is applied to both the registration query and its column query, so
            // an untracked read returns a fully detached graph.
            var query = CurrentContext.Set<LinkServerObjectRegistration>().AsQueryable();
            if (!tracking)
            {
                query = query.AsNoTracking();
            }

            query = query.Where(predicate);

            var entity = await query.FirstOrDefaultAsync();

            // Columns are loaded in a second query rather than through navigation, ordered by Id;
            // no column query runs when no registration matches, and null is returned.
            if (entity is not null)
            {
                var columnsQuery = CurrentContext.Set<LinkServerObjectColumns>().AsQueryable();
                if (!tracking)
                {
                    columnsQuery = columnsQuery.AsNoTracking();
                }

                entity.Columns = await columnsQuery.Where(e => e.Owner == entity.Id).OrderBy(e => e.Id).ToListAsync();
            }

            return entity;
        }

        /// <summary>
        /// Takes one generated id before the helper sets up the server link, so the helper already
        /// sees the final Id. The entity is added to the context only after the helper call
        /// completes.
        /// </summary>
        public async Task AddLinkServer(LinkedServerEntity entity)
        {
            var generator = CreateGenerator<LinkedServerEntity>(1);
            entity.Id = await generator.NextAsync();
            await AddLinkServerImp(entity);
            await AddAsync(entity);
        }

        /// <summary>
        /// The helper's add routine is reused for updates before the changed entity is marked for
        /// update.
        /// </summary>
        public async Task UpdateLinkServer(LinkedServerEntity entity)
        {
            await AddLinkServerImp(entity);
            Update(entity);
        }

        /// <summary>
        /// The row is removed only when the helper reports that the server-side link was deleted,
        /// and only for a positive Id; otherwise nothing is removed or logged.
        /// </summary>
        public async Task DeleteLinkServer(LinkedServerEntity entity)
        {
            if (await DeleteLinkServerImp(entity))
            {
                if (entity.Id > 0)
                {
                    Remove(entity);
                    _logger.LogInformation($"remove 1 entity {typeof(LinkedServerEntity)} ,identity =  {entity.Id}");
                }
            }
        }

        /// <summary>
        /// Finds the sheet that represents a registered object. A positive SheetId is looked up
        /// directly; otherwise an owner-0 sheet whose table name equals the object's View or Table
        /// is used.
        /// </summary>
        public async Task<DataSheetEntity?> GetLinkServerObjectFakeSheet(LinkServerObjectRegistration entity)
        {
            var query = CurrentContext.Set<DataSheetEntity>().AsNoTracking();

            if (entity.SheetId > 0)
            {
                query = query.Where(e => e.Id == entity.SheetId);
            }
            else
            {
                query = query.Where(e => e.Owner == 0 && (e.TableName == entity.View || e.TableName == entity.Table));
            }

            DataSheetEntity? sheet = null;
            // Only the listed columns are projected into new untracked instances, so any other
            // sheet property keeps its default value on the result.
            sheet = await query.Select(e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                TableName = e.TableName,
                Name = e.Name,
                Type = e.Type
            })!.FirstOrDefaultAsync();

            if (sheet is not null)
            {
                // Fields are attached only when a sheet is found, projected the same way and
                // ordered by Id.
                sheet.Children =
                    await CurrentContext.Set<DataFieldEntity>().AsNoTracking().Where(e => e.Owner == sheet.Id)
                        .OrderBy(e => e.Id)
                        .Select(e => new DataFieldEntity
                        {
                            Id = e.Id,
                            Owner = e.Owner,
                            Name = e.Name,
                            Column = e.Column,
                            DataType = e.DataType,
                            BaseType = e.BaseType,
                            Seq = e.Seq
                        }).ToListAsync();
            }

            return sheet;
        }

        public async Task AddLinkServerObjectRegistration(LinkServerObjectRegistration entity,
            Func<bool> enableDataView = null!)
        {
            // One generator block covers the registration plus each column. For example, 3 columns
            // reserve 4 ids: the first goes to the registration and the next three go to the
            // columns in list order.
            var count = entity.Columns.Count + 1;
            var generator = CreateGenerator<LinkedServerEntity>(count);
            entity.Id = await generator.NextAsync();
            entity.State = true; //default state is enabled.
            entity.SheetId = 0; //default datasheet id is 0 defined with linkserver fake datasheet.
            // View and table names are derived from the registration itself, so they are set after
            // Id and before the optional sheet, which reads the view name through
            // GetFormatViewName.
            var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            entity.View = nameGenerator.GenerateNormalizedViewName(entity);
            entity.Table = nameGenerator.GenerateNormalizedTableName(entity);

            foreach (var column in entity.Columns)
            {
                column.Id = generator.Next();
                column.Owner = entity.Id;
                column.State = true;
            }

            // A null callback counts as false, so the template, sheet and fields are created only
            // when a callback is given and returns true.
            if (enableDataView?.Invoke() ?? false)
            {
                var templateId = await CreateGenerator<DataFieldEntity>(1).NextAsync();
                var fakeTemplate = new TemplateEntity
                {
                    Id = templateId,
                    Owner = -1002,
                    Type = 4,
                    Name = Localizer.GetString(CoreString.LinkServer) + "-" + entity.NativeName,
                    Seq = -templateId,
                    State = true,
                    MobileState = false
                };

                // The sheet id comes from its own generator, separate from the template id. The
                // sheet is owned by the new template.
                var sheetIdGenerator = CreateGenerator<DataFieldEntity>(1);
                var fakeDataSheet = new DataSheetEntity
                {
                    Id = await sheetIdGenerator.NextAsync(),
                    Owner = templateId,
                    TableName = GetFormatViewName(entity),
                    Name = entity.NativeName,
                    Type = 3,
                    Seq = 0
                };
                // Links the registration to the new sheet in place of the default of 0 set
                // earlier.
                entity.SheetId = fakeDataSheet.Id;

                // Fields are built from the registration's columns, then given fresh ids, the
                // sheet as owner, and Seq values 0, 1, 2 in column order.
                var fakeDataFields = TransformToDataFieldEntities(entity, entity.Columns);
                var fieldIdGenerator = CreateGenerator<DataFieldEntity>(fakeDataFields.Count);
                var fieldSeq = 0;
                foreach (var field in fakeDataFields)
                {
                    field.Id = await fieldIdGenerator.NextAsync();
                    field.Owner = fakeDataSheet.Id;
                    field.Seq = fieldSeq++;
                }

                // Template, sheet and fields are staged before the columns and the registration
                // itself.
                await AddAsync(fakeTemplate);
                await AddAsync(fakeDataSheet);
                await AddRangeAsync(fakeDataFields);
            }


            await AddRangeAsync(entity.Columns);
            await AddAsync(entity);
        }

        public async Task UpdateLinkServerObjectRegistration(LinkServerObjectRegistration entity,
            DataSheetEntity dataSheet)
        {
            // Reads only the stored column ids. Stored ids missing from the incoming nonzero ids
            // are removed through stub entities that carry just the Id. For example, stored {10,
            // 11, 12} and incoming {10, 12, 0} remove 11.
            var originColumns = await CurrentContext.Set<LinkServerObjectColumns>().Where(e => e.Owner == entity.Id)
                .Select(e => e.Id).ToListAsync();
            RemoveRange(originColumns.Except(entity.Columns.Where(e => e.Id != 0).Select(e => e.Id))
                .Select(id => new LinkServerObjectColumns { Id = id }));

            // Continuing the example, 10 and 12 exist in storage and are updated. Incoming ids not
            // found in storage are neither updated nor added.
            var updateColumns = entity.Columns.Where(e => originColumns.Contains(e.Id));

            UpdateRange(updateColumns);

            // New columns are those with Id 0 and State true; an Id-0 column whose State is false
            // is dropped without being stored.
            var addColumns = entity.Columns.Where(e => e.Id == 0 && e.State).ToList();
            if (addColumns.Any())
            {
                var generator = CreateGenerator<LinkedServerEntity>(addColumns.Count);
                addColumns.ForEach(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                });
                await AddRangeAsync(addColumns);
            }


            Update(entity);
            // Sheet synchronisation runs only when a sheet is passed; otherwise only the
            // registration and its columns are changed.
            if (dataSheet is not null)
            {
                entity.SheetId = dataSheet.Id;
                var fields = TransformToDataFieldEntities(entity, entity.Columns);

                // Existing fields whose Column no longer appears among the rebuilt fields are
                // marked Deleted and then removed.
                foreach (var field in dataSheet.Children)
                {
                    if (fields.All(f => f.Column != field.Column))
                    {
                        field.RowState = (int)DataRowState.Deleted;
                    }
                }

                RemoveRange(dataSheet.Children.Where(e => e.RowState == (int)DataRowState.Deleted));

                // Rebuilt fields are matched to existing ones by Column. A match takes over the
                // existing Id and becomes Modified, and the rest become Added. Every field is
                // reassigned to this sheet.
                foreach (var field in fields)
                {
                    var item = dataSheet.Children.FirstOrDefault(e => e.Column == field.Column);
                    if (item != null)
                    {
                        field.Id = item.Id;
                        field.RowState = (int)DataRowState.Modified;
                    }
                    else
                    {
                        field.RowState = (int)DataRowState.Added;
                    }

                    field.Owner = dataSheet.Id;
                }

                var addFields = fields.Where(e => e.RowState == (int)DataRowState.Added).ToList();
                if (addFields.Any())
                {
                    // New fields continue after the highest existing Seq, including children just
                    // marked for removal, which stay in the list. For example, children with Seq 0
                    // to 4 give new fields 5 and 6. With no children, DefaultIfEmpty(-1) makes the
                    // first new Seq 0.
                    var fieldSeq = dataSheet.Children.Select(e => e.Seq).DefaultIfEmpty(-1).Max();
                    var generator = CreateGenerator<DataFieldEntity>(addFields.Count);
                    foreach (var field in addFields)
                    {
                        field.Id = await generator.NextAsync();
                        field.Seq = ++fieldSeq;
                    }

                    AddRange(addFields);
                }

                UpdateRange(fields.Where(e => e.RowState == (int)DataRowState.Modified));

                // Only the Name property of the sheet and of its owning template is flagged as
                // modified, so their other columns are left out of the update.
                dataSheet.Name = entity.NativeName;
                dataSheet.RowState = (int)DataRowState.Modified;
                CurrentContext.Entry(dataSheet).Property(e => e.Name).IsModified = true;
                var template = await CurrentContext.Set<TemplateEntity>().Where(e => e.Id == dataSheet.Owner).FirstOrDefaultAsync();
                template.Name = Localizer.GetString(CoreString.LinkServer) + "-" + entity.NativeName;
                CurrentContext.Entry(template).Property(e => e.Name).IsModified = true;
            }
        }

        public async Task DeleteLinkServerObjectRegistration(LinkServerObjectRegistration entity)
        {
            // Removes the registration and any loaded columns; the sheet, template and fields
            // created at registration are not touched here.
            Remove(entity);
            if (entity.Columns?.Any() ?? false)
                RemoveRange(entity.Columns);
            _logger.LogInformation($"remove 1 entity {typeof(LinkServerObjectRegistration)} ,identity =  {entity.Id}");

            // Completes synchronously while keeping the async signature required by the interface.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Opens a connection to the target server itself, not to the context database, and picks a
        /// catalog query for its type. An unknown type throws before any query runs.
        /// </summary>
        public async Task<IList<string>> GetDatabaseServerCatalogs(LinkedServerEntity entity)
        {
            var conn = _linkedServerHelper.Service.BuildDatabaseConnection(entity);
            var sql = new StringBuilder();
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.SQLServer:
                    sql.Append("SELECT name FROM master..sysdatabases where dbid>4 ORDER BY Name");
                    break;
                case DatabaseServer.Oracle:
                    sql.Append("SELECT name FROM v$database");
                    break;
                case DatabaseServer.MySQL:
                    sql.Append("SELECT schema_name FROM information_schema.SCHEMATA");
                    break;
                case DatabaseServer.PostgreSQL:
                    sql.Append("SELECT datname FROM pg_database");
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Type");
            }

            // Dapper maps the first column of each row to a string, so each query returns the
            // database names as a single column.
            var list = await conn.QueryAsync<string>(sql.ToString());


            return ExcludeSystemDatabase(entity, list).ToList();
        }


        /// <summary>
        /// These members delegate directly to the helper service with the same arguments and return
        /// its task unchanged.
        /// </summary>
        public Task AddLinkServerImp(LinkedServerEntity entity) =>
            _linkedServerHelper.Service.AddLinkServerImp(entity);


        public Task<bool> DeleteLinkServerImp(LinkedServerEntity entity) =>
            _linkedServerHelper.Service.DeleteLinkServerImp(entity);


        public Task<IList<string>> GetLinkServerCatalogs(LinkedServerEntity entity) =>
            _linkedServerHelper.Service.GetLinkServerCatalogs(entity);


        public Task<PagingResult<LinkServerObject>> GetLinkServerObjectList(
            Request.LinkServerObjectPagingRequest request) =>
            _linkedServerHelper.Service.GetLinkServerObjectList(request);


        public Task<Tuple<bool, Exception>> TestLinkServerConnection(LinkedServerEntity entity) =>
            _linkedServerHelper.Service.TestLinkServerConnection(entity);


        public Task<Tuple<bool, Exception>> TestDatabaseServerConnection(LinkedServerEntity entity) =>
            _linkedServerHelper.Service.TestDatabaseServerConnection(entity);


        public Task
            <IList<LinkServerObjectColumns>> GetLinkServerObjectColumns(LinkedServerEntity entity, string tableName, string schema) =>
            _linkedServerHelper.Service.GetLinkServerObjectColumns(entity, tableName, schema);


        public Task DeleteLinkServerObjectTableView(LinkServerObjectRegistration entity) =>
            _linkedServerHelper.Service.DeleteLinkServerObjectTableView(entity);


        public Task CreateLinkServerObjectDataView(LinkServerObjectRegistration entity) =>
            _linkedServerHelper.Service.CreateLinkServerObjectDataView(entity);


        public Task CreateLinkServerObjectDataTable(LinkServerObjectRegistration entity) =>
            _linkedServerHelper.Service.CreateLinkServerObjectDataTable(entity);


        public Task UpdateLinkServerObjectDataView(LinkServerObjectRegistration entity, DataSheetEntity sheet) =>
            _linkedServerHelper.Service.UpdateLinkServerObjectDataView(entity, sheet);


        public Task UpdateLinkServerObjectDataTable(LinkServerObjectRegistration entity, DataSheetEntity sheet) =>
            _linkedServerHelper.Service.UpdateLinkServerObjectDataTable(entity, sheet);


        public Task UpdateLinkServerObjectCollection(LinkServerObjectRegistration entity) =>
            _linkedServerHelper.Service.UpdateLinkServerObjectCollection(entity);


        public Task<bool> IsSupportCollectAsync(LinkedServerEntity entity) =>
            _linkedServerHelper.Service.IsSupportCollectAsync(entity);


        public Task<bool> IsSupportLindServerAsync(LinkedServerEntity entity) =>
            _linkedServerHelper.Service.IsSupportLinkServerAsync(entity);


        public Task<Dictionary<int, string>> GetLinkServerSupportType() =>
            _linkedServerHelper.Service.GetLinkServerSupportType();


        public string GetFormatViewName(LinkServerObjectRegistration entity) =>
            _linkedServerHelper.Service.GetFormatViewName(entity);


        /// <summary>
        /// Oracle results are passed through unchanged. Other supported types drop their fixed
        /// system database names, and any other type throws, matching the catalog query switch.
        /// </summary>
        private IEnumerable<string> ExcludeSystemDatabase(LinkedServerEntity entity,
            IEnumerable<string> list)
        {
            IEnumerable<string> IEs = list;
            switch ((DatabaseServer)entity.Type)
            {
                case DatabaseServer.SQLServer:
                    // Except compares case-sensitively with the default string comparer and also
                    // removes duplicate names from the result.
                    IEs = list.Except(new[] { "master", "model", "msdb", "tempdb" });
                    break;
                case DatabaseServer.Oracle:
                    break;
                case DatabaseServer.MySQL:
                    IEs = list.Except(new[] { "information_schema", "mysql", "performance_schema", "sys" });
                    break;
                case DatabaseServer.PostgreSQL:
                    IEs = list.Except(new[] { "postgres", "template1", "template0" });
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Type");
            }

            return IEs;
        }

        /// <summary>
        /// Builds unsaved fields with Id 0 and the registration as owner; both callers then
        /// overwrite Owner with the sheet id and assign the real Ids. BaseType and DataType receive
        /// the same converted code.
        /// </summary>
        private static IList<DataFieldEntity> TransformToDataFieldEntities(LinkServerObjectRegistration entity,
            IEnumerable<LinkServerObjectColumns> columns)
        {
            var fields = columns.Select(e => (e, dataType: ConvertDataType(e.Type))).Select(a => new DataFieldEntity
                      {
                          Id = 0,
                          Owner = entity.Id,
                          Column = a.e.ColumnName,
                          Name = a.e.Name,
                          BaseType = a.dataType,
                          DataType = a.dataType
                      })
                      .ToList()
                  ;
            return fields;
        }

        /// <summary>
        /// The patterns are unanchored and tested in order, so the first group that matches
        /// anywhere in the type name wins. For example, "bigint" gives 3, "nvarchar(50)" gives 1,
        /// "datetime" gives 4 and "varbinary" gives 6.
        /// </summary>
        private static int ConvertDataType(string typestring)
        {
            var regularly = new Regex(
                   "tinyint|smallint|int|bigint|float|decimal|real|float|number|smallmoney|money",
                   RegexOptions.IgnoreCase)
               ; //Integer Value
            if (regularly.IsMatch(typestring))
            {
                return 3;
            }

            regularly = new Regex(
                    "bit|char|varchar|nchar|nvarchar|uniqueidentifier|xml|varchar2|nvarchar2", //String Value
                    RegexOptions.IgnoreCase)
                ;
            if (regularly.IsMatch(typestring))
            {
                return 1;
            }

            regularly = new Regex(
                    "smalldatetime|datetime|timestamp|date",
                    RegexOptions.IgnoreCase)
                ;
            if (regularly.IsMatch(typestring))
            {
                return 4;
            }

            regularly = new Regex(
                    "image",
                    RegexOptions.IgnoreCase)
                ;
            if (regularly.IsMatch(typestring))
            {
                return 5;
            }

            regularly = new Regex(
                    "text|ntext|binary|varbinary|sql_variant",
                    RegexOptions.IgnoreCase)
                ;
            if (regularly.IsMatch(typestring))
            {
                return 6;
            }

            // A type name that matches none of the groups, for example "geography", falls back to
            // 3.
            return 3;
        }
    }
}
