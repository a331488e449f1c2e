/*
 * Reads and removes log records. The list query applies one filter, counts the matches, sorts,
 * keeps selected columns, takes one page and turns each timestamp into local time before wrapping
 * the rows in a PagingResult. Deletion either truncates the whole log table, when the requested
 * range covers every possible date, or bulk-deletes the rows inside the range.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Renvevio.Resources;
using Z.EntityFramework.Plus;

namespace Renvevio.Repository
{
    public class SystemRepository : RepositoryBase, ISystemRepository
    {
        /// <summary>
        /// Maps LogResource property names to LogEntity properties, so that filter and sort keys
        /// from the request apply to the entity.
        /// </summary>
        private readonly IPropertyMappingContainer _mappingContainer;
        
        public SystemRepository(
            ILogger<SystemRepository> logger, 
            IDbContextProvider provider, 
            IPropertyMappingContainer mappingContainer) 
            : base(logger, provider)
        {
            _mappingContainer = mappingContainer;
        }

        public async Task<PagingResult<LogEntity>> GetLogListAsync(LogPagingRequest request)
        {
            // Only the first filter in the request is applied, and a null list passes null on to
            // ApplyFilter.
            var query = CurrentContext.Set<LogEntity>().AsNoTracking().ApplyFilter(request.Filters?.FirstOrDefault(), _mappingContainer.Resolve<LogResource,LogEntity>());
            // The total is counted after filtering but before paging, so it reports all matching
            // rows rather than only the rows on this page.
            var total = await query.CountAsync();
            // With no sort key given, rows are ordered by LogDateTime.
            var sortKey = string.IsNullOrWhiteSpace(request.Sort) ? nameof(LogEntity.LogDateTime) : request.Sort;
            query = query.ApplySort(sortKey, _mappingContainer.Resolve<LogResource,LogEntity>());
            query = query.Select(e => new LogEntity()
            {
                Id = e.Id,
                UserId = e.UserId,
                UserName = e.UserName,
                LogDateTime = e.LogDateTime,
                Address = e.Address,
                Operation = e.Operation,
                Description = e.Description,
                ObjectType = e.ObjectType,
                ObjectId = e.ObjectId,
                ObjectName = e.ObjectName,
            });
            // Pages start at 1. For example, PageIndex 3 and PageSize 20 skip 40 rows, and
            // PageIndex 0 would give -20, which is clamped to 0.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var result = await query.Skip(skip).Take(request.PageSize).ToListAsync();
            result.ForEach( e =>
            {
                e.LogDateTime = e.LogDateTime.ToLocalTime();
            });
            return new PagingResult<LogEntity>(request.PageIndex, request.PageSize, total, result);
        }

        public async Task DeleteLog(LogPagingRequest request)
        {
            // This branch is taken only when FromDate is less than a day after DateTime.MinValue
            // and ToDate is less than a day before DateTime.MaxValue.
            if (((request.FromDate - DateTime.MinValue).Days == 0) && ((request.ToDate - DateTime.MaxValue).Days == 0))
            {
                // The table name is looked up in the EF model, so the truncate command targets the
                // mapped table name.
                var tableName = CurrentContext.Model.FindEntityType(typeof(LogEntity).FullName).GetTableName();
                var sqlBuilder = CurrentContext.GetService<IConcreteSqlBuilder>();
                IRelationalCommandBuilder commandBuilder = CurrentContext.GetService<IRelationalCommandBuilderFactory>().Create();
                sqlBuilder.BuildSafeTruncateTableCommand(DbContextProvider, new[] { tableName }, commandBuilder);
                IRelationalCommand command = commandBuilder.Build();
                var parameters = DbContextProvider.CreateParameterObject(null);
                await command.ExecuteNonQueryAsync(parameters);
                _logger.LogWarning("Executed clean table data command {command}", command.CommandText);
            }
            else
            {
                // DeleteAsync from Z.EntityFramework.Plus deletes the matching rows in the
                // database without loading them first, and both bounds of the range are inclusive.
                await CurrentContext.Set<LogEntity>().AsQueryable().Where(e => e.LogDateTime >= request.FromDate && e.LogDateTime <= request.ToDate).DeleteAsync();
            }
        }
    }
}
