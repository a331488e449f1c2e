/*
 * Serves the monitor's list of login tokens one page at a time, with the login and user names of
 * each token's user filled in. It also deletes a given set of token records through the repository
 * base.
 */
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Interfaces;
using Renvevio.Repository;
using Renvevio.DomainModels;
using Renvevio.Request;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Quartz.Impl.Matchers;

namespace Renvevio.Services
{
    public class MonitorService : RepositoryBase, IMonitorService
    {
        private readonly IPropertyMappingContainer _mappingContainer;
        public MonitorService(ILogger<MonitorService> logger, IDbContextProvider provider, IPropertyMappingContainer mappingContainer) : base(logger, provider)
        {
            _mappingContainer = mappingContainer;
        }

        public async Task<PagingResult<IdentityUserTokenEntity>> GetLoginUserAsync(MonitorPagingRequest request)
        {
            // Captured once, so the count and the page use the same cutoff; when Refresh is false
            // the filter passes every token, expired or not.
            var now = DateTime.Now;
            var query = this.EntityQuery<IdentityUserTokenEntity>().Where(h => !request.Refresh || h.Expires > now);
            var total = await query.CountAsync();
            // LoginName and UserName are not stored with the token: they are read from its user.
            var users = this.EntityQuery<UserEntity>(false).IgnoreQueryFilters();

            // The sort keys name UserName and ExpireDate, which the token row does not hold: the
            // rows are sorted after the projection that binds them.
            var items = await query.Select(e => new IdentityUserTokenEntity
                {
                    Id = e.Id,
                    UserId = e.UserId,
                    EndPoint = e.EndPoint,
                    LoginName = users.Where(u => u.Id == e.UserId).Select(u => u.LoginName).FirstOrDefault(),
                    UserName = users.Where(u => u.Id == e.UserId).Select(u => u.Name).FirstOrDefault(),
                    LoginIP = e.LoginIP,
                    LoginAt = e.LoginAt,
                    LogoutAt = e.LogoutAt,
                    AuthenticationProperties = e.AuthenticationProperties,
                    Expires = e.Expires,
                    RemoteIp = e.RemoteIp,
                    CreateDate = e.CreateDate,
                    ExpireDate = e.Expires,
                })
                .ApplySort(request.Sort, _mappingContainer.Resolve<Renvevio.Resources.IdentityUserTokenResource, IdentityUserTokenEntity>())
                .Skip(request.PageSize * (request.PageIndex - 1))
                .Take(request.PageSize)
                .ToListAsync();

            // total counts all matching tokens before paging, while items holds at most PageSize
            // rows; PageIndex is 1-based, so PageSize 20 and PageIndex 3 skip 40 rows.
            return new PagingResult<IdentityUserTokenEntity>(request, total, items);


        }

        public async Task DeleteLoginUsers(IList<IdentityUserTokenEntity> list)
        {
            // The method adds nothing beyond RemoveRange: it awaits a task that is already
            // complete, so it finishes synchronously.
            RemoveRange(list);
            await Task.CompletedTask;
        }
    }
}
