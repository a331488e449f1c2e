/*
 * A Quartz job that takes an API call entity id from its job data, invokes that call against its
 * owning API, turns the JSON response into a table of rows and bulk copies them into the table of
 * the entity's sheet. The repository does the lookup, the HTTP call, the conversion of the
 * response into rows and the sheet lookup, and the job runs the SQL on the shared database context
 * inside a transaction. A missing entity, an unsuccessful response or an empty result ends the job
 * early with nothing written. Exceptions are logged as warnings and not rethrown, so Quartz sees
 * each run as finished.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using Renvevio.Interfaces;

namespace Renvevio.DomainModels
{
    public class ApiCallJob : DisposeJob
    {
        public const string GroupName = "ApiCallJob";
        public const string ManualGroupName = "manualApiCallJob";

        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;
        /// <summary>
        /// The logger is typed by the Quartz job interface, and the service provider is passed to
        /// the base class as well as kept here for resolving the database context provider and
        /// repository on each run.
        /// </summary>
        public ApiCallJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            _logger = logger;
            _provider = provider;
        }

        public override async Task Execute(IJobExecutionContext context)
        {
            try
            {
                var id = context.JobDetail.JobDataMap.GetLong("id");
                var dbProvider = _provider.GetService<IDbContextProvider>();
                var repository = _provider.GetService<IApiRepository>();
                // The transaction, the truncate command and the bulk copy below all use this one
                // context, which is what lets them commit or roll back together.
                var dbContext = dbProvider.Context;
                var entity = await repository.GetApiCallEntityAsync(e => e.Id == id);
                if (entity == null)
                {
                    return;
                }
                // The owner field of the call entity holds the id of the API that the call is made
                // against.
                var server = await repository.GetApiEntityAsync(e => e.Id == entity.Owner);
                var resp = await repository.InvokeApiCallAsync(server, entity);
                if (!resp.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"api job invoke failed for entity-{id}");
                    return;
                }

                // The whole response body is read as a string and parsed into a JSON token tree
                // before the repository pulls rows out of it.
                var jdoc = (JToken)JsonConvert.DeserializeObject(await resp.Content.ReadAsStringAsync());
                var data = await repository.CollectionApiCallDataAsync(entity, jdoc);
                if (data.Rows.Count == 0)
                {
                    _logger.LogInformation($"api job for entity-{id} collect with no data");
                    return;
                }
                var sheet = await repository.GetApiCallFakeSheet(entity);
                // CollectionType 0 truncates the table before loading, replacing its contents; any
                // other value appends. Truncation and load share one transaction, so a failed load
                // keeps the existing data.
                using var transaction = await dbContext.Database.BeginTransactionAsync();
                if (entity.CollectionType == 0)
                {
                    var sqlGenerator = dbContext.GetService<IConcreteSqlBuilder>();
                    var commandBuilder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
                    // The truncate command is built for just the sheet's table and runs inside the
                    // open transaction, so it is only kept if the later commit succeeds.
                    sqlGenerator.BuildSafeTruncateTableCommand(dbProvider, new[] { sheet.TableName }, commandBuilder);
                    var command = commandBuilder.Build();
                    var paramPropertyObject = dbProvider.CreateParameterObject(null);
                    await command.ExecuteNonQueryAsync(paramPropertyObject);
                }

                var bulkCopier = dbContext.GetService<ISqlBulkCopy>();
                // Result columns are named by field id and are renamed to the field's column name,
                // so the bulk copy maps them by column name; a field with no matching result
                // column makes the lookup return null and the job fails, rolling the truncation back.
                foreach (var field in sheet.Children)
                {
                    var dataColumn = data.Columns[field.Id.ToString()];
                    // Renaming changes the column in the data table itself, so after this loop the
                    // table's columns carry the sheet's column names.
                    dataColumn.ColumnName = field.Column;
                    bulkCopier.AddColumnMapping(new BulkCopyColumnMapping(dataColumn.Ordinal, field.Column));
                }
                await bulkCopier.WriteToServerAsync(data, sheet.TableName);
                // If any step before this throws, the using declaration disposes the transaction
                // without a commit, and the catch below only logs.
                await transaction.CommitAsync();

                _logger.LogInformation($"api job execute success for entity-{id}");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Execute api job failed.");
            }
        }
    }
}
