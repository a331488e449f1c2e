using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using Renvevio.Interfaces;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Daily clean-up of serial numbers: for every serial specification, the counters of periods
    /// other than the current one are removed (and, without reuse, the released numbers), so each
    /// period starts again from its own counter.
    /// </summary>
    [DisallowConcurrentExecution]
    public class CleanSerialLogJob : DisposeJob
    {
        public const string GroupName = "CleanSerialLogJob";

        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;

        public CleanSerialLogJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            _logger = logger;
            _provider = provider;
        }

        public override async Task Execute(IJobExecutionContext context)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_provider.GetService<ICurrentDbConnection>()?.Key))
                {
                    _logger.LogError("CleanSerialLogJob run without solution key");
                    return;
                }

                var repository = _provider.GetService<IDataSpecRepository>();
                var serials = await _provider.GetService<IDbContextProvider>().Context
                    .Set<DataSpecSerialEntity>().AsNoTracking().ToListAsync();
                foreach (var serial in serials)
                {
                    // One serial at a time, so a failure leaves the others cleaned.
                    try
                    {
                        await repository.RemoveOtherSerialCycle(serial);
                        await repository.SaveAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Clean serial log of {id} failed", serial.Id);
                    }
                }
                _logger.LogInformation("Cleaned serial logs of {count} serial specifications", serials.Count);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Execute clean serial log job error");
            }
        }
    }
}
