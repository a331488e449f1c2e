/*
 * Persists API server definitions and their API calls, runs those calls over HTTP, and turns a
 * JSON response into a DataTable. A server may own one token call, stored as an ApiCallEntity of
 * Type 1 whose Owner is the server Id; ordinary calls have any other Type and own parameters and
 * response mappings. Adding a call also creates a template, a data sheet and one data field per
 * mapping, and each mapping's FieldId links it to its field. Later updates keep the fields and the
 * generated table in step with the mappings. InvokeApiCallAsync refreshes a cached token in a
 * binding environment before sending the call itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Renvevio.Resources;

namespace Renvevio.Repository
{
    /// <summary>
    /// Repository for API servers and calls built on RepositoryBase, which supplies CurrentContext,
    /// DbContextProvider, the add, update and remove helpers, id generators and the localizer.
    /// </summary>
    public class ApiRepository : RepositoryBase, IApiRepository
    {
        /// <summary>
        /// Supplies the Id for every server, call, parameter, mapping and binding record created
        /// here; templates, sheets and fields take theirs from CreateGenerator instead.
        /// </summary>
        private readonly IDistributedIdProvider _distributedId;
        /// <summary>
        /// Resolves the resource-to-entity property map that ApplySort uses to turn a sort string
        /// into entity ordering.
        /// </summary>
        private readonly IPropertyMappingContainer _mappingContainer;
        public ApiRepository(Microsoft.Extensions.Logging.ILogger<RepositoryBase> logger, IDbContextProvider provider, IDistributedIdProvider distributedId, IPropertyMappingContainer mappingContainer)
            : base(logger, provider)
        {
            _distributedId = distributedId;
            _mappingContainer = mappingContainer;
        }

        /// <summary>
        /// Returns one page of servers, optionally filtered by a substring of Name, together with
        /// the total count before paging.
        /// </summary>
        public async Task<PagingResult<ApiServerEntity>> GetApiListAsync(ApiPagingRequest request)
        {
            IQueryable<ApiServerEntity> query = CurrentContext.Set<ApiServerEntity>().AsQueryable();
            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                query = query.Where(e => e.Name.Contains(request.Filter));
            }

            // A sort that is empty, whitespace or made only of '0' characters falls back to newest
            // Id first.
            var sort = string.IsNullOrWhiteSpace(request.Sort.Trim('0')) ? "Id|desc" : request.Sort;

            query = query.ApplySort(sort, _mappingContainer.Resolve<ApiServerResource, ApiServerEntity>());

            // The total is counted on the filtered and sorted query before Skip and Take, so it
            // covers every page.
            var total = await query.CountAsync();
            // PageIndex is 1-based: PageIndex 3 with PageSize 20 skips 40 rows, and PageIndex 0 or
            // less is clamped to a skip of 0.
            var count = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var list = await query.Skip(count).Take(request.PageSize).ToListAsync();

            return new PagingResult<ApiServerEntity>(request.PageIndex, request.PageSize, total, list);
        }

        /// <summary>
        /// Loads the first server matching the predicate and attaches its token call with that
        /// call's parameters; null when no server matches.
        /// </summary>
        public async Task<ApiServerEntity> GetApiEntityAsync(System.Linq.Expressions.Expression<Func<ApiServerEntity, bool>> predicate)
        {
            var entity = await CurrentContext.Set<ApiServerEntity>().Where(predicate).FirstOrDefaultAsync();

            if (entity != null)
            {
                // The token call is recognised only by Owner equal to the server Id and Type 1,
                // and the first such call is used.
                var apiToken = await CurrentContext.Set<ApiCallEntity>().Where(e => e.Owner == entity.Id && e.Type == 1).FirstOrDefaultAsync();
                if (apiToken != null)
                {
                    apiToken.Parameters = await CurrentContext.Set<ApiCallParameterEntity>().Where(e => e.Owner == apiToken.Id).ToNotifyListAsync();
                    entity.ApiToken = apiToken;
                }
            }

            return entity;
        }

        /// <summary>
        /// Gives the server, its token call and the token's parameters fresh distributed Ids and
        /// links each child to its parent's new Id before adding them; there is no SaveChanges call
        /// here.
        /// </summary>
        public async Task AddApiServerAsync(ApiServerEntity entity)
        {
            entity.Id = _distributedId.NextId();

            if (entity.ApiToken != null)
            {
                entity.ApiToken.Id = _distributedId.NextId();
                entity.ApiToken.Owner = entity.Id;
                // Parameter Owner is set only after the token has its new Id, so every parameter
                // points at the token rather than at the server.
                foreach (var e in entity.ApiToken.Parameters)
                {
                    e.Id = _distributedId.NextId();
                    e.Owner = entity.ApiToken.Id;
                }

                await AddRangeAsync(entity.ApiToken.Parameters);
                await AddAsync(entity.ApiToken);
            }

            await AddAsync(entity);
        }

        /// <summary>
        /// Removes the parameters and token attached to the entity, then the server itself; a token
        /// that is not loaded on the entity, as GetApiEntityAsync loads it, is not removed here.
        /// </summary>
        public async Task DeleteApiServerAsync(ApiServerEntity entity)
        {
            if (entity.ApiToken != null)
            {
                RemoveRange(entity.ApiToken.Parameters);
                Remove(entity.ApiToken);
            }
            Remove(entity);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Reconciles the token's stored parameters with the incoming list, then marks the token
        /// and the server as updated.
        /// </summary>
        public async Task UpdateApiServerAsync(ApiServerEntity entity)
        {
            if (entity.ApiToken != null)
            {
                // Only the stored Ids are read, so nothing from this query is tracked beside the
                // incoming parameter objects.
                var originParameters = await CurrentContext.Set<ApiCallParameterEntity>().Where(e => e.Owner == entity.ApiToken.Id).Select(e => e.Id).ToListAsync();
                // Stored Ids missing from the incoming non-zero Ids are deleted through stub
                // entities holding just the Id. Stored {10, 11, 12} and incoming Ids {11, 0}
                // delete 10 and 12, update 11 and add the new one.
                var removedParameters = originParameters.Except(entity.ApiToken.Parameters.Where(e => e.Id != 0).Select(e => e.Id));
                RemoveRange(removedParameters.Select(id => new ApiCallParameterEntity { Id = id }));

                // A parameter with a non-zero Id that is not among the stored Ids falls in none of
                // the three groups and is left alone.
                var remain = entity.ApiToken.Parameters.Where(e => originParameters.Contains(e.Id));
                UpdateRange(remain);

                // An Id of 0 marks a new parameter; ToList makes the Id assignment below act on
                // the same objects that are then added.
                var addParameters = entity.ApiToken.Parameters.Where(e => e.Id == 0).ToList();
                if (addParameters.Any())
                {
                    addParameters.ForEach(e => { e.Id = _distributedId.NextId(); e.Owner = entity.ApiToken.Id; });
                    await AddRangeAsync(addParameters);

                }

                Update(entity.ApiToken);
            }

            Update(entity);
        }

        /// <summary>
        /// Pages the calls of one owner, leaving out Type 1 token calls, with the same filter,
        /// default sort and paging rules as GetApiListAsync.
        /// </summary>
        public async Task<PagingResult<ApiCallEntity>> GetApiCallListAsync(ApiPagingRequest request)
        {
            IQueryable<ApiCallEntity> query = CurrentContext.Set<ApiCallEntity>().AsQueryable();
            query = query.Where(e => e.Owner == request.Owner && e.Type != 1);
            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                query = query.Where(e => e.Name.Contains(request.Filter));
            }

            var sort = string.IsNullOrWhiteSpace(request.Sort.Trim('0')) ? "Id|desc" : request.Sort;

            query = query.ApplySort(sort, _mappingContainer.Resolve<ApiCallResource, ApiCallEntity>());

            var total = await query.CountAsync();
            var count = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var list = await query.Skip(count).Take(request.PageSize).ToListAsync();

            return new PagingResult<ApiCallEntity>(request.PageIndex, request.PageSize, total, list);
        }

        /// <summary>
        /// Loads the first matching call with its parameters and response mappings, or returns null
        /// when nothing matches.
        /// </summary>
        public async Task<ApiCallEntity> GetApiCallEntityAsync(System.Linq.Expressions.Expression<Func<ApiCallEntity, bool>> predicate)
        {
            var entity = await CurrentContext.Set<ApiCallEntity>().Where(predicate).FirstOrDefaultAsync();
            if (entity == null)
            {
                return null;
            }

            entity.Parameters = await CurrentContext.Set<ApiCallParameterEntity>().Where(e => e.Owner == entity.Id).ToNotifyListAsync();
            entity.Mappings = await CurrentContext.Set<ApiCallMappingEntity>().Where(e => e.Owner == entity.Id).ToNotifyListAsync();

            return entity;
        }

        /// <summary>
        /// Adds a call together with its parameters, its mappings and a template, a data sheet and
        /// one data field per mapping, which back the table that holds the call's results.
        /// </summary>
        public async Task AddApiCallAsync(ApiCallEntity entity)
        {
            entity.Id = _distributedId.NextId();
            foreach (var e in entity.Parameters)
            {
                e.Id = _distributedId.NextId();
                e.Owner = entity.Id;
            }

            foreach (var e in entity.Mappings)
            {
                e.Id = _distributedId.NextId();
                e.Owner = entity.Id;
            }

            // The name generator derives the physical table and column names from the sheet and
            // field Ids.
            var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();

            var templateId = await CreateGenerator<TemplateEntity>().NextAsync();
            // Seq is the negated template Id, so a template with Id 57 gets Seq -57; the name is
            // the localized API-call label joined to the call name with a hyphen.
            var fakeTemplate = new TemplateEntity() { Id = templateId, Owner = -1004, Type = 6, Name = Localizer.GetString(CoreString.ApiCall) + "-" + entity.Name, Seq = -templateId, State = true, MobileState = false };
            entity.TemplateId = templateId;

            var id = await CreateGenerator<DataSheetEntity>().NextAsync();
            var fakeDataSheet = new DataSheetEntity() { Id = id, Owner = templateId, TableName = nameGenerator.GenerateNormalizedTableName(4, id), Name = entity.Name, Type = 4, Seq = 0, RowState = RowState.Added };
            entity.SheetId = fakeDataSheet.Id;
            var fakeDataFields = new List<DataFieldEntity>();
            // The field Id generator is sized by the mapping count, so each mapping below draws
            // one Id from it.
            var fieldIdGenerator = CreateGenerator<DataFieldEntity>(entity.Mappings.Count);
            var fieldSeq = 0;
            foreach (var mapping in entity.Mappings)
            {
                var fieldId = await fieldIdGenerator.NextAsync();
                // Fields are numbered 0, 1, 2 in mapping order, and their base type comes from the
                // mapping's JSON token type through ConvertDataType.
                var dataField = new DataFieldEntity { Id = fieldId, Owner = fakeDataSheet.Id, Seq = fieldSeq++, Column = nameGenerator.GenerateNormalizedColumnName((int)DataSheetType.DataTable, fieldId), Name = mapping.Name, BaseType = ConvertDataType(mapping.Type).type, RowState = RowState.Added };

                // This link is how later updates and CollectionApiCallDataAsync find the column
                // that belongs to each mapping.
                mapping.FieldId = dataField.Id;

                fakeDataFields.Add(dataField);
            }

            fakeDataSheet.Children = fakeDataFields;

            await AddAsync(fakeTemplate);
            await AddAsync(fakeDataSheet);
            await AddRangeAsync(fakeDataFields);

            await AddRangeAsync(entity.Parameters);
            await AddRangeAsync(entity.Mappings);

            await AddAsync(entity);

            // Runs after every record is added, and is handed the sheet with its new fields
            // attached as Children.
            await DbContextProvider.GetService<ITemplateRepository>().UpdateTemplateTable(fakeDataSheet);

        }

        /// <summary>
        /// Reconciles parameters and mappings as UpdateApiServerAsync does, then brings the call's
        /// data sheet fields, sheet name and template name in line with the mappings and passes the
        /// sheet on to refresh the table definition.
        /// </summary>
        public async Task UpdateApiCallAsync(ApiCallEntity entity, DataSheetEntity dataSheet)
        {
            var originParameters = await CurrentContext.Set<ApiCallParameterEntity>().AsNoTracking().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();
            var removedParameters = originParameters.Except(entity.Parameters.Where(e => e.Id != 0).Select(e => e.Id));
            RemoveRange(removedParameters.Select(id => new ApiCallParameterEntity { Id = id }));

            var remain = entity.Parameters.Where(e => originParameters.Contains(e.Id));
            UpdateRange(remain);

            var addParameters = entity.Parameters.Where(e => e.Id == 0).ToList();
            if (addParameters.Any())
            {
                addParameters.ForEach(e => { e.Id = _distributedId.NextId(); e.Owner = entity.Id; });
                await AddRangeAsync(addParameters);
            }

            // Mapping rows are read without tracking so the incoming mapping objects with the same
            // keys can be attached by UpdateRange without clashing with these.
            var originMappings = await CurrentContext.Set<ApiCallMappingEntity>().AsNoTracking().Where(e => e.Owner == entity.Id).ToListAsync();
            var originMappingIds = originMappings.Select(e => e.Id).ToList();
            var removedMappingIds = originMappingIds.Except(entity.Mappings.Where(e => e.Id != 0).Select(e => e.Id));
            RemoveRange(removedMappingIds.Select(id => new ApiCallMappingEntity { Id = id }));
            var mappings = entity.Mappings.Where(e => originMappingIds.Contains(e.Id));
            UpdateRange(mappings);
            var addMappings = entity.Mappings.Where(e => e.Id == 0).ToList();
            if (addMappings.Any())
            {
                // New mappings get Ids and owners now but are added only near the end, after the
                // sheet loop has set their FieldId.
                addMappings.ForEach(e => { e.Id = _distributedId.NextId(); e.Owner = entity.Id; });
            }

            var oldDatasheet = dataSheet;

            var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            if (dataSheet != null)
            {
                // Each existing field is kept and marked Modified when some mapping's FieldId
                // points at it, taking that mapping's name and type; a field no mapping points at
                // is marked Deleted.
                foreach (var field in dataSheet.Children)
                {
                    var mapping = entity.Mappings.FirstOrDefault(e => e.FieldId == field.Id);
                    if (mapping == null)
                    {
                        field.RowState = RowState.Deleted;
                        continue;
                    }

                    field.BaseType = ConvertDataType(mapping.Type).type;
                    field.Name = mapping.Name;
                    field.RowState = RowState.Modified;

                }


                // Each new mapping gets a new field on the same sheet, and the mapping's FieldId
                // is pointed at it.
                var fieldIdGenerator = CreateGenerator<DataFieldEntity>(addMappings.Count);
                foreach (var mapping in addMappings)
                {
                    var fieldId = await fieldIdGenerator.NextAsync();
                    var dataField = new DataFieldEntity { Id = fieldId, Owner = dataSheet.Id, Name = mapping.Name, Column = nameGenerator.GenerateNormalizedColumnName((int)DataSheetType.DataTable, fieldId), BaseType = ConvertDataType(mapping.Type).type, RowState = RowState.Added };

                    mapping.FieldId = dataField.Id;

                    dataSheet.Children.Add(dataField);
                }

                // Fields are then removed, updated or added in the context according to the
                // RowState set above.
                if (dataSheet.Children.Any(e => e.RowState == RowState.Deleted))
                {
                    RemoveRange(dataSheet.Children.Where(e => e.RowState == RowState.Deleted));
                }

                if (dataSheet.Children.Any(e => e.RowState == RowState.Modified))
                {
                    UpdateRange(dataSheet.Children.Where(e => e.RowState == RowState.Modified));
                }

                if (dataSheet.Children.Any(e => e.RowState == RowState.Added))
                {
                    AddRange(dataSheet.Children.Where(e => e.RowState == RowState.Added));
                }

                dataSheet.Name = entity.Name;
                dataSheet.RowState = RowState.Modified;
                // Only the Name column of the sheet and of its owning template is flagged as
                // modified, so their other columns are not written.
                CurrentContext.Entry(dataSheet).Property(e => e.Name).IsModified = true;

                var template = await CurrentContext.Set<TemplateEntity>().Where(e => e.Id == dataSheet.Owner).FirstOrDefaultAsync();
                template.Name = Localizer.GetString(CoreString.ApiCall) + "-" + entity.Name;

                CurrentContext.Entry(template).Property(e => e.Name).IsModified = true;
            }

            // Added here, once the sheet loop has set their FieldId when a sheet was given.
            await AddRangeAsync(addMappings);
            Update(entity);

            // The same sheet instance is passed in both lists, carrying the RowState marks on its
            // fields.
            await DbContextProvider.GetService<ITemplateRepository>().UpdateDataTableDefinition(new List<DataSheetEntity> { dataSheet }, new List<DataSheetEntity> { oldDatasheet });
        }

        /// <summary>
        /// Removes the parameters and mappings attached to the entity and the call itself; the
        /// sheet, fields, template and data table made by AddApiCallAsync are not removed here.
        /// </summary>
        public async Task DeleteApiCallAsync(ApiCallEntity entity)
        {
            RemoveRange(entity.Parameters);
            RemoveRange(entity.Mappings);
            Remove(entity);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Finds the call's data sheet by SheetId, or when SheetId is not positive by a sheet with
        /// Owner 0 whose TableName equals the call name.
        /// </summary>
        public async Task<DataSheetEntity> GetApiCallFakeSheet(ApiCallEntity entity)
        {
            var query = CurrentContext.Set<DataSheetEntity>().AsNoTracking();
            query = entity.SheetId > 0 ? query.Where(e => e.Id == entity.SheetId) : query.Where(e => e.Owner == 0 && e.TableName == entity.Name);

            // Projects into new, untracked instances holding only the listed columns; the fields
            // are attached in Id order.
            var sheet = await query.Select(e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, TableName = e.TableName, Name = e.Name, Type = e.Type }).FirstOrDefaultAsync();
            if (sheet != null)
            {
                sheet.Children = await CurrentContext.Set<DataFieldEntity>().AsNoTracking().Where(e => e.Owner == sheet.Id).OrderBy(e => e.Id).Select(e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, Name = e.Name, Column = e.Column, DataType = e.DataType, BaseType = e.BaseType, Seq = e.Seq }).ToListAsync();
            }

            return sheet;
        }

        /// <summary>
        /// Builds the provider-specific command that drops the sheet's physical table and runs it
        /// with an empty parameter set.
        /// </summary>
        public async Task DeleteApiCallTableAsync(DataSheetEntity sheet)
        {
            var context = DbContextProvider.Context;
            var builder = context.GetService<IConcreteSqlBuilder>();
            var commandBuilder = context.GetService<IRelationalCommandBuilderFactory>().Create();
            builder.BuildSafeDeleteTableCommand(DbContextProvider, new[] { sheet.TableName }, commandBuilder);

            var command = commandBuilder.Build();
            var parameterObject = DbContextProvider.CreateParameterObject(new Dictionary<string, object>());
            await command.ExecuteNonQueryAsync(parameterObject);
        }

        /// <summary>
        /// Turns a JSON response into a DataTable with one column per mapping, named by the
        /// mapping's FieldId and typed by ConvertDataType.
        /// </summary>
        public async Task<DataTable> CollectionApiCallDataAsync(ApiCallEntity entity, JToken json)
        {
            var dataTable = new DataTable();

            foreach (var mapping in entity.Mappings)
            {
                var column = new DataColumn(mapping.FieldId.ToString(), ConvertDataType(mapping.Type).dataType);
                dataTable.Columns.Add(column);
            }

            var level = 1;

            // Mappings deeper than one path segment are grouped by depth and sorted by Location
            // inside each group; depth-1 mappings fill a seed row that nested rows copy.
            var dictionary = entity.Mappings.Where(e => e.LocationList.Count > 1).GroupBy(e => e.LocationList.Count).ToDictionary(e => e.Key, e => e.OrderBy(f => f.Location).ToList());
            // When the groups do not share the path structure that CheckApiCallMapping expects,
            // the table is returned with its columns but no rows.
            if (!CheckApiCallMapping(dictionary))
            {
                _logger.LogInformation($"collection 1 entity {typeof(ApiCallEntity)} ,identity =  {entity.Id} error");
                return dataTable;
            }

            var first = entity.Mappings.Where(e => e.LocationList.Count == 1).ToList();
            var dataRow = dataTable.NewRow();
            foreach (var mapping in first)
            {
                // Each top-level value is read with a JSONPath query on the whole response.
                dataRow[mapping.FieldId.ToString()] = json.SelectToken(mapping.Location);
            }

            // With no nested mappings the seed row itself is the only row, so a call that maps
            // only top-level fields returns one row.
            if (dictionary.Any())
            {
                // Row building starts at the shallowest nested group.
                var orderItem = dictionary.OrderBy(e => e.Key).ToList().First();
                BuildApiCallDataTable(json, dictionary, orderItem.Key, level, dataRow, dataTable);
            }
            else if (first.Any())
            {
                dataTable.Rows.Add(dataRow);
            }

            await Task.CompletedTask;
            return dataTable;
        }

        /// <summary>
        /// Sends the call to the server and returns the unread response; when the server uses a
        /// token, a missing or expired cached token is fetched first and stored in the server's
        /// binding environment.
        /// </summary>
        public async Task<HttpResponseMessage> InvokeApiCallAsync(ApiServerEntity server, ApiCallEntity call)
        {
            var builder = DbContextProvider.Context.GetService<IHttpRequestBuilder>();
            var factory = DbContextProvider.Context.GetService<IHttpClientFactory>();

            var serverEnvironment = new ApiServerEnvironment(DbContextProvider.Context);
            var callNevironment = new ApiCallEnvironment(DbContextProvider.Context);

            if (server.UseToken)
            {

                var client = factory.CreateClient();

                // The environment and its variables are loaded each time, so the cached token
                // reflects the stored state.
                server.BindingEnv = await CurrentContext.Set<BindingEnvironmentEntity>().Include(e => e.Variables).Where(e => e.Id == server.BindingEnvId).FirstOrDefaultAsync();

                var variable = server.BindingEnv?.Variables.FirstOrDefault(e => e.Name == "token");
                // A missing token variable or one whose ExpireDate is earlier than the current UTC
                // time triggers a new token request.
                if (variable == null || variable.ExpireDate < DateTime.UtcNow)
                {
                    callNevironment.WithCall(server.ApiToken);

                    builder.WithApi(server.ApiToken).WithEnvironment(callNevironment);

                    using var request = await builder.Build();

                    var response = await client.SendAsync(request);

                    // A failed token request, or a body that cannot be read as JSON, returns null
                    // without sending the call.
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation("Token request to {0} failed, return code {1}", server.ApiToken.RequestUri, (int)response.StatusCode);
                        return null;
                    }

                    string token;
                    try
                    {
                        await using var stream = await response.Content.ReadAsStreamAsync();
                        using var streamReader = new System.IO.StreamReader(stream);
                        using var jsonReader = new JsonTextReader(streamReader);
                        var obj = await JObject.LoadAsync(jsonReader);
                        // TokenPath is a JSONPath into the token response body; a path that finds
                        // nothing leaves the token null.
                        token = obj.SelectToken(server.ApiToken.TokenPath)?.Value<string>();
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Token parse from response failed, path {0}", server.ApiToken.TokenPath);
                        return null;
                    }

                    // A server without an environment gets a new one named after it, and only its
                    // BindingEnvId is flagged as modified.
                    if (server.BindingEnv == null)
                    {
                        server.BindingEnv = new BindingEnvironmentEntity { Id = _distributedId.NextId(), Name = server.Name, State = true, Variables = new System.Collections.ObjectModel.ObservableCollection<BindingVariableEntity>() };
                        Add(server.BindingEnv);
                        server.BindingEnvId = server.BindingEnv.Id;
                        CurrentContext.Entry(server).Property(e => e.BindingEnvId).IsModified = true;
                    }

                    var variable1 = server.BindingEnv.Variables.FirstOrDefault(e => e.Name == "token");
                    if (variable1 == null)
                    {
                        variable1 = new BindingVariableEntity { Id = _distributedId.NextId(), Owner = server.BindingEnv.Id, Seq = 0, Name = "token" };
                        Add(variable1);
                        server.BindingEnv.Variables.Add(variable1);
                    }

                    variable1.Value = token;
                    // ExpiresIn is in seconds: 3600 stores an expiry one hour after the current
                    // UTC time.
                    variable1.ExpireDate = DateTime.UtcNow.AddSeconds(server.ApiToken.ExpiresIn);
                }

                // Saves the new or refreshed token, and also runs when the cached token was still
                // valid.
                await CurrentContext.SaveChangesAsync();
                client.Dispose();

            }

            {
                var callClient = factory.CreateClient();

                serverEnvironment.WithServer(server);
                // Reset clears the token call set on this environment earlier, and the server
                // environment becomes the parent so the call can draw on the server's values.
                callNevironment.Reset();
                callNevironment.WithCall(call);
                callNevironment.WithParent(serverEnvironment);

                builder.WithApi(call).WithEnvironment(callNevironment);
                using var request = await builder.Build();

                // The response is returned undisposed, so the caller owns it.
                return await callClient.SendAsync(request);
            }
        }

        #region Private Method
        /// <summary>
        /// Maps a JTokenType value to a field base type code and a CLR column type; Integer and
        /// Float share code 3 but give int and float columns, and unlisted values fall back to
        /// string.
        /// </summary>
        static private (int type, Type dataType) ConvertDataType(int type)
        {
            switch ((JTokenType)type)
            {
                case JTokenType.None:
                case JTokenType.Object:
                case JTokenType.Array:
                case JTokenType.Constructor:
                case JTokenType.Property:
                case JTokenType.Comment:
                case JTokenType.String:
                case JTokenType.Null:
                case JTokenType.Undefined:
                case JTokenType.Raw:
                case JTokenType.Bytes:
                case JTokenType.Guid:
                case JTokenType.Uri:
                case JTokenType.TimeSpan:
                    return (1, typeof(string));
                case JTokenType.Integer:
                    return (3, typeof(int));
                case JTokenType.Float:
                    return (3, typeof(float));
                case JTokenType.Boolean:
                    return (7, typeof(bool));
                case JTokenType.Date:
                    return (4, typeof(DateTime));
                default:
                    return (1, typeof(string));

            }
        }

        /// <summary>
        /// Fills rows depth first: a non-array value is written into the current row, while an
        /// array clones the row for each element and recurses into that element with the same
        /// group.
        /// </summary>
        private void BuildApiCallDataTable(JToken array, Dictionary<int, List<ApiCallMappingEntity>> dictionary, int key, int level, DataRow dataRow, DataTable dataTable)
        {
            var list = dictionary[key];
            for (var i = 0; i < list.Count; i++)
            {
                var mapping = list[i];
                // The path segment for the current level is looked up with "[]" removed. For
                // mappings ["data[]","name"] and ["data[]","age"] at level 1, "data" yields an
                // array, so each element gets a copy of the seed row and is processed at level 2,
                // where "name" and "age" are read from that element.
                var item = array.SelectToken(mapping.LocationList[level - 1].Replace("[]", ""));
                // A segment that resolves to nothing is skipped, so no row comes from it.
                if (item != null)
                {
                    if (item.Type != JTokenType.Array)
                    {
                        // A FieldId of 0 means the mapping has no column, so its value is not
                        // stored.
                        if (mapping.FieldId > 0)
                        {
                            dataRow[mapping.FieldId.ToString()] = item;
                        }

                        // A row is complete only after the last mapping of the group; it is then
                        // passed to the next group whose key exceeds the current level, or added
                        // to the table when there is none.
                        if (i == list.Count - 1)
                        {
                            var subKeyValue = dictionary.OrderBy(e => e.Key).FirstOrDefault(e => e.Key > level);

                            // A missing deeper group yields the default pair with Key 0, which
                            // ends the descent here.
                            if (subKeyValue.Key > 0)
                            {
                                BuildApiCallDataTable(array, dictionary, subKeyValue.Key, level, dataRow, dataTable);
                            }
                            else
                            {
                                dataTable.Rows.Add(dataRow);
                            }
                        }
                    }
                    else
                    {
                        // The raised level also applies to the mappings that remain in this loop.
                        level = level + 1;
                        foreach (var item2 in item)
                        {
                            var dr = dataTable.NewRow();
                            // Each element starts from a copy of the values gathered so far, so
                            // sibling elements do not overwrite each other's row.
                            dr.ItemArray = dataRow.ItemArray;
                            BuildApiCallDataTable(item2, dictionary, key, level, dr, dataTable);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts the grouping only when every mapping in a depth group shares the same parent
        /// path (all segments but the last), and that parent path is a prefix of the first path in
        /// the next deeper group.
        /// </summary>
        private bool CheckApiCallMapping(Dictionary<int, List<ApiCallMappingEntity>> dictionary)
        {
            for (var i = 0; i < dictionary.Count; i++)
            {
                var mapGroup = dictionary.OrderBy(e => e.Key).ElementAt(i);
                var mapping = mapGroup.Value.First();
                if (mapGroup.Value.Count > 1)
                {
                    var location = mapping.LocationList;
                    // For the group [["data[]","name"], ["data[]","age"]] the parent paths are
                    // both ["data[]"], so the group passes.
                    var left = location.GetRange(0, location.Count - 1);
                    for (var j = 1; j < mapGroup.Value.Count; j++)
                    {
                        var right = mapGroup.Value[j].LocationList;
                        var middle = right.GetRange(0, right.Count - 1);
                        if (!left.SequenceEqual(middle))
                        {
                            return false;
                        }
                    }
                }

                if (i + 1 < dictionary.Count)
                {
                    var subGroup = dictionary.OrderBy(e => e.Key).ElementAt(i + 1);
                    var location = mapping.LocationList;
                    var left = location.GetRange(0, location.Count - 1);
                    // Compares the parent path with the same number of leading segments of the
                    // next group's first path; with parent ["data[]"] and next path
                    // ["data[]","items[]","sku"], both give ["data[]"] and the check passes.
                    var right = subGroup.Value.First().LocationList.GetRange(0, left.Count);
                    if (!left.SequenceEqual(right))
                    {
                        return false;
                    }
                }
            }

            return true;

        }
        #endregion
    }
}
