/*
 * Builds a runnable SQL command from a parsed fragment over data-sheet entities, holding the sheet
 * model, API calls, translator plugins and option flags set through the fluent With methods. The
 * GetOrAddVariableBinding overloads turn system variables, table references and column references
 * into generated command parameters, delimited real table and column names, or temporary table
 * names. Each choice is cached per id, so repeated references reuse one binding.
 * ExecuteApiCallAsync refreshes server tokens and fills DataTables for API-backed sheets.
 * PrepareCommandDependencies then builds the temporary tables, CleanupCommandDependencies drops
 * them, and Reset clears the state for the next expression.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio.Interfaces;
using Renvevio.Localization;
using Renvevio.Options;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Instances are mutable and reused: every With method returns the same object, and bindings
    /// and lazily created services carry over until Reset is called.
    /// </summary>
    public class ExpressionContext
    {
        /// <summary>
        /// Maps a field id to the formatted parameter name already registered on
        /// RelationalCommandBuilder; negative ids of virtual-table fields share this map.
        /// </summary>
        private readonly Dictionary<int, string> _fieldParamBinding = new Dictionary<int, string>();
        /// <summary>
        /// Maps a system variable id, cast to int, to its parameter name, so each variable is added
        /// to the command once.
        /// </summary>
        private readonly Dictionary<int, string> _systemParamBinding = new Dictionary<int, string>();
        /// <summary>
        /// Maps a sheet id to the undelimited temporary table name that replaces that sheet for
        /// this references; it is delimited only when written into SQL.
        /// </summary>
        private readonly Dictionary<int, string> _tableParamBinding = new Dictionary<int, string>();
        /// <summary>
        /// Maps an API-backed sheet to the DataTable parsed from its response, keyed by the entity
        /// instance rather than its id.
        /// </summary>
        private readonly Dictionary<DataSheetEntity, DataTable> _apiTableParamBinding = new Dictionary<DataSheetEntity, DataTable>();
        /// <summary>
        /// Maps a sheet id to the fields its temporary table must contain; sets compare by field
        /// Id, so a column referenced twice is stored once.
        /// </summary>
        private readonly Dictionary<int, HashSet<DataFieldEntity>> _tableParamFields = new Dictionary<int, HashSet<DataFieldEntity>>();

        private readonly IDbContextProvider _contextProvider;
        /// <summary>
        /// Backing fields for the lazily resolved services below, each filled on first property
        /// access.
        /// </summary>
        private ILogger _logger;
        private IRelationalCommandBuilder _relationalCommandBuilder;
        private IParameterNameGenerator _parameterNameGenerator;
        private IParameterValueProvider _parameterValueProvider;
        private IUserContextAccessor _userContextAccessor;
        private IObjectNameGenerator _objectNameGenerator;

        /// <summary>
        /// Holds the sheets the expression may reference; sheets with ids below zero are virtual
        /// tables, resolved by name in the column overload.
        /// </summary>
        public IReadOnlyCollection<DataSheetEntity> Model { get; private set; } = Array.Empty<DataSheetEntity>();
        public IReadOnlyCollection<ApiCallEntity> ApiCall { get; private set; } = Array.Empty<ApiCallEntity>();
        public IReadOnlyCollection<BindingEnvironmentEntity> Binding { get; private set; } = Array.Empty<BindingEnvironmentEntity>();

        public ExpressionContext(IDbContextProvider contextProvider)
        {
            _contextProvider = contextProvider;
            // With all three flags false, a this column becomes a scalar parameter, while a this
            // table reference reaches the exception in the table overload.
            Option = new ExpressionContextOption(false, false, false);
        }

        public ExpressionContextOption Option { get; private set; }

        public ExpressionContext WithOption(ExpressionContextOption option)
        {
            Option = option;
            return this;
        }

        public string GetOrAddVariableBinding(SystemVariable node)
        {
            // None has nothing to bind, so callers get null instead of a parameter name.
            if (node.Id == SystemVariableType.None)
            {
                return null;
            }

            // On first use, registers a System parameter carrying the node: the raw name goes to
            // the command builder and the provider-formatted name goes into the SQL text.
            if (!_systemParamBinding.TryGetValue((int) node.Id, out string param))
            {
                var rawParamName = ParameterNameGenerator.GenerateNext();
                RelationalCommandBuilder.AddParameter(rawParamName, ParameterType.System, node, null, null);
                param = RuntimeSqlGenerationHelper.GenerateParameterName(rawParamName);
                _systemParamBinding[(int) node.Id] = param;
            }

            return param;
        }

        public string GetOrAddVariableBinding(TableReferenceExpression node)
        {
            // A non-positive id, or an id not found in Model, gives null.
            if (node.TableId > 0)
            {
                var sheet = Model?.FirstOrDefault(e => e.Id == node.TableId);
                if (sheet != null)
                {
                    string tbName = null;
                    // With binding on, a this reference is accepted only when its sheet kind is
                    // switched to temp tables (DisableMasterParameterBinding for master sheets,
                    // DisableNonMasterParameterBinding for all others); otherwise the exception is
                    // thrown.
                    if (node.This && !Option.DisableParameterBinding)
                    {
                        if ((sheet.Type == (int)DataSheetType.Master && Option.DisableMasterParameterBinding) ||
                            (sheet.Type != (int)DataSheetType.Master && Option.DisableNonMasterParameterBinding))
                        {
                            // Generates one temp name per sheet and shares it with the column
                            // overload, so table and column references to the same sheet hit the
                            // same temporary table.
                            if (!_tableParamBinding.TryGetValue(sheet.Id, out var tmpTb))
                            {
                                tmpTb = ObjectNameGenerator.GenerateTempTableName();
                                _tableParamBinding[sheet.Id] = tmpTb;
                            }

                            tbName = RuntimeSqlGenerationHelper.DelimitIdentifier(tmpTb);
                        }
                        else
                        {
                            throw new Exception($"Unexpected table binding situation, table.Id=[{node.TableId}], table.This=[{node.This}], table.Type=[{sheet.Type}]");
                        }
                    }
                    else
                    {
                        // For a reference that is not this, or when binding is disabled globally,
                        // the sheet's real table name is used.
                        tbName = RuntimeSqlGenerationHelper.DelimitIdentifier(DataSheetEntityExtensions.TableName(sheet));
                    }

                    return tbName;
                }
            }

            return null;
        }

        public string GetOrAddVariableBinding(ColumnReferenceExpression node)
        {
            string param = string.Empty;
            // The sheet is looked up only for positive table ids; otherwise it stays null and only
            // the virtual-table branch can resolve the column.
            var sheet = node.TableId > 0 ? Model?.FirstOrDefault(e => e.Id == node.TableId) : null;
            if (node.ColumnId > 0)
            {
                // With a positive column id the field must belong to the sheet; if the sheet or
                // the field is missing, the method ends with null.
                var field = sheet?.Children.FirstOrDefault(e => e.Id == node.ColumnId);
                if (field != null)
                {
                    // Unlike the table overload, a this column whose sheet kind is not switched to
                    // temp tables falls back to a parameter instead of throwing.
                    if (node.This && !Option.DisableParameterBinding)
                    {
                        if ((sheet.Type == (int)DataSheetType.Master && Option.DisableMasterParameterBinding) ||
                            (sheet.Type != (int)DataSheetType.Master && Option.DisableNonMasterParameterBinding))
                        {
                            if (!_tableParamBinding.TryGetValue(sheet.Id, out var tmpTb))
                            {
                                tmpTb = ObjectNameGenerator.GenerateTempTableName();
                                _tableParamBinding[sheet.Id] = tmpTb;
                            }

                            param = RuntimeSqlGenerationHelper.DelimitIdentifier(field.Column, tmpTb);
                            // Records the field so the temporary table gets this column; the Id
                            // comparer drops duplicates.
                            if (_tableParamFields.TryGetValue(sheet.Id, out var fieldDic) && fieldDic != null)
                            {
                                fieldDic.Add(field);
                            }
                            else
                            {
                                _tableParamFields[sheet.Id] = new HashSet<DataFieldEntity>(Equality<DataFieldEntity>.CreateComparer(e => e.Id))
                                {
                                    field
                                };
                            }
                        }
                        else if (!_fieldParamBinding.TryGetValue(field.Id, out param))
                        {
                            var rawParamName = ParameterNameGenerator.GenerateNext();
                            RelationalCommandBuilder.AddParameter(rawParamName, ParameterType.Field, node, sheet, field);
                            param = RuntimeSqlGenerationHelper.GenerateParameterName(rawParamName);
                            _fieldParamBinding[field.Id] = param;
                        }
                    }
                    else
                    {
                        // Qualifies the column with the sheet's real table name.
                        param = RuntimeSqlGenerationHelper.DelimitIdentifier(field.Column, DataSheetEntityExtensions.TableName(sheet));
                    }

                    return param;
                }
            }
            else if (node.This && sheet != null && !Option.DisableParameterBinding)
            {
                if ((sheet.Type == (int)DataSheetType.Master && Option.DisableMasterParameterBinding) ||
                    (sheet.Type != (int)DataSheetType.Master && Option.DisableNonMasterParameterBinding))
                {
                    if (!_tableParamBinding.TryGetValue(sheet.Id, out var tmpTb))
                    {
                        tmpTb = ObjectNameGenerator.GenerateTempTableName();
                        _tableParamBinding[sheet.Id] = tmpTb;
                    }

                    var fieldName = node.MultiPartIdentifier?.Identifiers.LastOrDefault()?.Value;
                    if (!string.IsNullOrEmpty(fieldName))
                    {
                        param = RuntimeSqlGenerationHelper.DelimitIdentifier(fieldName, tmpTb);
                        return param;
                    }
                }
            }
            else if (node.This && sheet != null)
            {
                // With binding disabled globally, the identifier's last part is qualified with the
                // real table name.
                var fieldName = node.MultiPartIdentifier?.Identifiers.LastOrDefault()?.Value;
                if (!string.IsNullOrEmpty(fieldName))
                {
                    param = RuntimeSqlGenerationHelper.DelimitIdentifier(fieldName, DataSheetEntityExtensions.TableName(sheet));
                    return param;
                }
            }
            else if (node.This && sheet == null)
            {
                // For an unresolved this column, searches sheets with negative ids for a TableName
                // equal to the identifier's first part, then a child whose Name equals its last
                // part.
                var virtualTableList = Model.Where(e => e.Id < 0).ToList();
                if (virtualTableList.Any())
                {
                    var tName = node.MultiPartIdentifier?.Identifiers.FirstOrDefault()?.Value;
                    var rawName = node.MultiPartIdentifier?.Identifiers.LastOrDefault()?.Value;
                    if (!string.IsNullOrEmpty(tName) && !string.IsNullOrEmpty(rawName))
                    {
                        sheet = virtualTableList.FirstOrDefault(e => e.TableName == tName);
                        var field = sheet?.Children.FirstOrDefault(e => e.Name == rawName);
                        if (sheet != null && field != null)
                        {
                            // The resolved ids are written back onto the node, so the lookup
                            // mutates the AST node and the parameter registered next carries them.
                            node.TableId = sheet.Id;
                            node.ColumnId = field.Id;
                            // Keys the parameter by the negative column id in the same map as real
                            // fields, so repeated references to the virtual column share one
                            // parameter.
                            if (!_fieldParamBinding.TryGetValue(node.ColumnId, out param))
                            {
                                var rawParamName = ParameterNameGenerator.GenerateNext();
                                RelationalCommandBuilder.AddParameter(rawParamName, ParameterType.Field, node, sheet, field);
                                param = RuntimeSqlGenerationHelper.GenerateParameterName(rawParamName);
                                _fieldParamBinding[node.ColumnId] = param;
                            }
                            return param;
                        }
                    }
                }
            }

            return null;
        }

        public IDbFunctionMapping FunctionMapping => _contextProvider.DbFunctionMapping;

        /// <summary>
        /// Formats output identifiers and parameter names; InputSqlGenerationHelper is a separate
        /// helper taken from the same provider.
        /// </summary>
        public ISqlGenerationHelper RuntimeSqlGenerationHelper => _contextProvider.RuntimeSqlGenerationHelper;

        public ISqlGenerationHelper InputSqlGenerationHelper => _contextProvider.InputSqlGenerationHelper;

        /// <summary>
        /// Resolved on first use and kept across Reset, unlike the command builder, name generator
        /// and value provider, which Reset clears.
        /// </summary>
        public ILogger Logger => _logger ??= _contextProvider.GetService<ILogger<ExpressionContext>>();

        /// <summary>
        /// A single builder collects every parameter added by the binding methods; Reset drops it
        /// so the next expression starts a fresh command.
        /// </summary>
        public IRelationalCommandBuilder RelationalCommandBuilder => _relationalCommandBuilder ??= _contextProvider.Context.GetService<IRelationalCommandBuilderFactory>().Create();

        public IParameterValueProvider ParameterValueProvider => _parameterValueProvider ??= _contextProvider.GetService<IParameterValueProvider>();

        /// <summary>
        /// A generator supplied through WithParameterNameGenerator wins until Reset clears it;
        /// after that, one is created from the factory.
        /// </summary>
        public IParameterNameGenerator ParameterNameGenerator => _parameterNameGenerator ??= _contextProvider.GetService<INameGeneratorFactory>().CreateParameterNameGenerator();

        private IObjectNameGenerator ObjectNameGenerator => _objectNameGenerator ??= _contextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();

        public IUserContextAccessor UserContextAccessor => _userContextAccessor ??= _contextProvider.GetService<IUserContextAccessor>();

        public SqlFragment AstNode { get; private set; }

        public ExpressionContext WithAstNode(SqlFragment node)
        {
            Check.NotNull(node, nameof(node));
            AstNode = node;
            return this;
        }

        public ExpressionContext WithModel(IEnumerable<DataSheetEntity> dataSheets)
        {
            Check.NotNull(dataSheets, nameof(dataSheets));
            // Copies the sequence into a new list, so later changes to the caller's sequence do
            // not affect lookups.
            Model = dataSheets.ToList();
            return this;
        }

        public ExpressionContext WithApi(IEnumerable<ApiCallEntity> entities)
        {
            Check.NotNull(entities, nameof(entities));
            ApiCall = entities.ToList();
            return this;
        }

        public ExpressionContext WithBinding(IEnumerable<BindingEnvironmentEntity> entities)
        {
            Check.NotNull(entities, nameof(entities));
            Binding = entities.ToList();
            return this;
        }

        public ExpressionContext WithParameterNameGenerator(IParameterNameGenerator parameterNameGenerator)
        {
            Check.NotNull(parameterNameGenerator, nameof(parameterNameGenerator));
            _parameterNameGenerator = parameterNameGenerator;
            return this;
        }

        public IReadOnlyList<IExpressionFragmentTranslator> TranslatorPlugin { get; private set; }

        public ExpressionContext WithTranslatorPlugin(IEnumerable<IExpressionFragmentTranslator> translators)
        {
            Check.NotNull(translators, nameof(translators));
            TranslatorPlugin = new List<IExpressionFragmentTranslator>(translators);
            return this;
        }

        public ExpressionContext WithTranslatorPlugin(params IExpressionFragmentTranslator[] translators)
        {
            Check.NotEmpty(translators, nameof(translators));
            // This params overload requires at least one translator, while the enumerable overload
            // accepts an empty sequence.
            TranslatorPlugin = new List<IExpressionFragmentTranslator>(translators);
            return this;
        }

        public async Task PrepareApiSourceMappingAsync()
        {
            // Gives each sheet targeted by some API call a fresh temporary table name as
            // MappingName. CleanupCommandDependencies drops tables under those names, and Reset
            // sets them back to null.
            foreach (var sheet in Model.Where(e => ApiCall.Any(c => c.SheetId == e.Id)))
            {
                sheet.MappingName = ObjectNameGenerator.GenerateTempTableName();
            }

            await Task.CompletedTask;
        }

        public async Task ExecuteApiCallAsync(Func<ApiCallEntity, IDictionary<string, object>> paramProvider)
        {
            // With no API calls, no services are resolved and no database or HTTP work happens.
            if (!ApiCall.Any())
            {
                return;
            }

            var httpClientFactory = _contextProvider.GetService<IHttpClientFactory>();
            var httpRequestBuilder = _contextProvider.GetService<IHttpRequestBuilder>();
            // Servers, bindings and tokens are read and written through the transient provider's
            // context, not _contextProvider.Context.
            var transientContextProvider = _contextProvider.GetService<ITransientDbContextProvider>();
            var idProvider = _contextProvider.GetService<IDistributedIdProvider>();
            var apiRepository = _contextProvider.GetService<IApiRepository>();
            var httpClient = httpClientFactory.CreateClient();
            var localizer = _contextProvider.GetService<IStringLocalizer>();

            // An API call's Owner is its server id; the list is reused below for binding
            // environment ids and then for server ids.
            var limits = ApiCall.Select(e => e.Owner).ToList();

            // load api server
            var serverList = await transientContextProvider.Context.Set<ApiServerEntity>().Where(e => limits.Contains(e.Id)).ToListAsync();

            // Only servers with a positive BindingEnvId contribute an environment to load.
            limits = serverList.Where(e => e.BindingEnvId > 0).Select(e => e.BindingEnvId).ToList();

            // load binding
            var bindingList = await transientContextProvider.Context.Set<BindingEnvironmentEntity>()
                                                                    .Include(e => e.Variables)
                                                                    .Where(e => limits.Contains(e.Id))
                                                                    .ToListAsync();
            // check token
            var tokenList = new List<ApiServerEntity>();
            // Adds a token server to tokenList when its environment is missing, has no variable
            // named token, or that variable's expiry is before now. The environment is attached
            // here only for servers that use tokens.
            foreach (var item in serverList.Where(e => e.UseToken))
            {
                item.BindingEnv = bindingList.FirstOrDefault(e => e.Id == item.BindingEnvId);

                var token = item.BindingEnv?.Variables.FirstOrDefault(e => e.Name == "token");
                if (token != null && !(token.ExpireDate < DateTime.UtcNow))
                {
                    continue;
                }

                tokenList.Add(item);
            }

            var apiServerEnv = new ApiServerEnvironment(transientContextProvider.Context);
            var apiCallEnv = new ApiCallEnvironment(transientContextProvider.Context);

            if (tokenList.Any())
            {
                limits = tokenList.Select(e => e.Id).ToList();

                // For servers needing a token, every Type 1 call they own is loaded with its
                // parameters and sent as a token request. Each success rewrites the server's token
                // variable, so with several such calls the last success wins.
                var apicalls = await transientContextProvider.Context.Set<ApiCallEntity>()
                                                                     .Include(e => e.Parameters)
                                                                     .Where(e => e.Type == 1 && limits.Contains(e.Owner))
                                                                     .ToListAsync();

                foreach (var call in apicalls)
                {
                    apiCallEnv.Reset();
                    apiCallEnv.WithCall(call);
                    httpRequestBuilder.WithApi(call).WithEnvironment(apiCallEnv);
                    using var httpRequest = await httpRequestBuilder.Build();
                    var response = await httpClient.SendAsync(httpRequest);
                    await TryUpdateServerToken(serverList.First(e => e.Id == call.Owner), call, response, idProvider, transientContextProvider.Context);
                }
            }

            // Saves the token variables and binding environments created or changed by
            // TryUpdateServerToken; this runs even when no token was requested.
            transientContextProvider.Context.SaveChanges();

            // Data calls run in order; the first failure throws, leaving later calls unsent and
            // tables from earlier calls stored in _apiTableParamBinding.
            foreach (var apicall in ApiCall)
            {
                apiCallEnv.Reset();
                apiCallEnv.WithCall(apicall);
                // The caller supplies extra query parameters per call; a null or empty result
                // skips WithParameter.
                var queryParam = paramProvider?.Invoke(apicall);
                if (queryParam != null && queryParam.Any())
                {
                    apiCallEnv.WithParameter(queryParam);
                }

                apiServerEnv.Reset();
                var server = serverList.FirstOrDefault(e => e.Id == apicall.Owner);
                apiServerEnv.WithServer(server);

                apiCallEnv.WithParent(apiServerEnv);
                httpRequestBuilder.WithApi(apiCallEnv.ApiCall).WithEnvironment(apiCallEnv);
                using var httpRequest = await httpRequestBuilder.Build();
                var response = await httpClient.SendAsync(httpRequest);
                if (response.IsSuccessStatusCode)
                {
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var reader = new StreamReader(stream);
                    using var json = new JsonTextReader(reader);
                    try
                    {
                        var dataToken = await JToken.LoadAsync(json);
                        // Turns the parsed JSON into a DataTable. If the sheet is missing from
                        // Model, First throws and the catch reports it as a parse failure.
                        var table = await apiRepository.CollectionApiCallDataAsync(apicall, dataToken);
                        var sheet = Model.First(e => e.Id == apicall.SheetId);
                        _apiTableParamBinding[sheet] = table;
                        // Registers all fields of the sheet for its temporary table, replacing any
                        // set the column binder gathered for the same sheet id.
                        _tableParamFields[sheet.Id] = sheet.Children.ToHashSet();
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "Failed to parse api response data to datatable");
                        throw new Exception(localizer.GetString(MessageId.ApiResponseParseFailed, apicall.Name), e);
                    }
                }
                else
                {
                    // A non-success status stops the whole run with a localized message naming the
                    // call.
                    throw new Exception(localizer.GetString(MessageId.ApiCallNotSucceed, apicall.Name));
                }
            }

            await Task.CompletedTask;
        }

        public async Task PrepareCommandDependencies(int recordId, JToken param)
        {
            // Builds temp tables only from what the binding methods and ExecuteApiCallAsync
            // recorded, so this must run after translation and after the API calls.
            var sqlBuilder = _contextProvider.Context.GetService<IConcreteSqlBuilder>();

            if (_tableParamBinding.Any())
            {
                // A null param means row values come from stored data for recordId; otherwise they
                // come from the supplied JSON.
                if (param == null)
                {
                    await sqlBuilder.BuildTempTableFromStore(_contextProvider, Model, _tableParamBinding, _tableParamFields, recordId);
                }
                else
                {
                    await sqlBuilder.BuildTempTableFromInput(_contextProvider, Model, _tableParamBinding, _tableParamFields, recordId, param);
                }
            }

            if (_apiTableParamBinding.Any())
            {
                await sqlBuilder.BuildTempTableFromInput(_contextProvider, _apiTableParamBinding, _tableParamFields);
            }
        }

        public async Task CleanupCommandDependencies()
        {
            // Collects the record temp table names and the MappingName of each API-backed sheet;
            // Reset clears both, so cleanup has to run before Reset.
            var templist = _tableParamBinding.Select(e => e.Value).Concat(_apiTableParamBinding.Select(e => e.Key.MappingName)).ToList();
            if (!templist.Any())
            {
                return;
            }

            // Leaves out of the drop command any name that is blank or starts with _, tb_, or UDT_
            // followed by one letter and an underscore, ignoring case; for example, tb_orders is
            // skipped.
            var map = new Regex("^(_|tb_|UDT_[a-zA-Z]_)", RegexOptions.IgnoreCase);
            var querylist = templist.Where(e => !string.IsNullOrWhiteSpace(e) && !map.IsMatch(e)).ToList();
            if (querylist.Any())
            {
                var dbContext = _contextProvider.Context;
                var sqlBuilder = dbContext.GetService<IConcreteSqlBuilder>();
                // A fresh builder from the factory keeps the drop command free of the parameters
                // collected on RelationalCommandBuilder.
                var cmdBuilder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
                sqlBuilder.BuildSafeDeleteTableCommand(_contextProvider, querylist, cmdBuilder);
                var cmd = cmdBuilder.Build();
                var commandParameter = _contextProvider.CreateParameterObject(null);
                await cmd.ExecuteNonQueryAsync(commandParameter);
            }
        }

        public void Reset()
        {
            // Clears every binding and temp table record so the next expression starts with no
            // cached parameters.
            _tableParamFields.Clear();
            _tableParamBinding.Clear();
            _fieldParamBinding.Clear();
            _systemParamBinding.Clear();
            _apiTableParamBinding.Clear();

            if (ApiCall.Any())
            {
                ApiCall = Array.Empty<ApiCallEntity>();
            }

            if (Binding.Any())
            {
                Binding = Array.Empty<BindingEnvironmentEntity>();
            }

            // Keeps Model itself and clears only the MappingName values set by
            // PrepareApiSourceMappingAsync.
            foreach (var row in Model)
            {
                row.MappingName = null;
            }

            // The nulled services are created again lazily; Logger, UserContextAccessor and
            // ObjectNameGenerator are kept.
            _relationalCommandBuilder = null;
            _parameterNameGenerator = null;
            _parameterValueProvider = null;
            TranslatorPlugin = null;
        }

        private async Task TryUpdateServerToken(ApiServerEntity server, ApiCallEntity call, HttpResponseMessage response, IDistributedIdProvider distributedIdProvider, DbContext dbContext)
        {
            // A failed token request is logged and leaves the stored token unchanged.
            if (!response.IsSuccessStatusCode)
            {
                Logger.LogInformation("Token request to {0} failed, return code {1}", call.RequestUri, (int) response.StatusCode);
                return;
            }

            string token = null;

            try
            {
                using var stream = await response.Content.ReadAsStreamAsync();
                using var reader = new StreamReader(stream);
                using var json = new JsonTextReader(reader);
                var jobj = await JObject.LoadAsync(json);
                // Applies TokenPath as a JSONPath with SelectToken; if it matches nothing, token
                // stays null, and null is still stored below.
                token = jobj.SelectToken(call.TokenPath)?.Value<string>();
            }
            catch (Exception e)
            {
                // Parse errors are logged and swallowed, so one bad token response does not stop
                // the other token calls.
                Logger.LogError(e, "Token parse from response failed, path {0}", call.TokenPath);
                return;
            }

            // A server with no environment gets a new active one with an empty variable list,
            // added to the transient context and saved by the SaveChanges in ExecuteApiCallAsync.
            if (server.BindingEnv == null)
            {
                server.BindingEnv = new BindingEnvironmentEntity
                {
                    Id = distributedIdProvider.NextId(),
                    Name = server.Name,
                    State = true,
                    Variables = new System.Collections.ObjectModel.ObservableCollection<BindingVariableEntity>()
                };

                dbContext.Add(server.BindingEnv);
            }

            // Stores the token in a variable named token, the same name the expiry check in
            // ExecuteApiCallAsync looks for.
            var bid = server.BindingEnv.Variables.FirstOrDefault(e => e.Name == "token");
            if (bid == null)
            {
                bid = new BindingVariableEntity
                {
                    Id = distributedIdProvider.NextId(),
                    Owner = server.BindingEnv.Id,
                    Seq = 0,
                    Name = "token"
                };

                dbContext.Add(bid);
                server.BindingEnv.Variables.Add(bid);
            }

            bid.Value = token;
            bid.ExpireDate = DateTime.UtcNow;
        }
    }
}
