/*
 * Declares reading and upserting system settings as untyped object values, plus adding login
 * providers and listing them with paging.
 */
namespace Renvevio.Interfaces
{
using System.Threading.Tasks;
using Renvevio.DomainModels;

using Renvevio.Request;

public interface IConfigurationRepository : IRepositoryBase
{
    Task<object> GetSettingAsync(SystemSetting setting);

    Task UpsertSettingAsync(SystemSetting setting, object value);


    // Providers

    Task AddLoginProviderEntityAsync(LoginProviderEntity entity);

    Task<PagingResult<LoginProviderEntity>> GetLoginProviderEntityListAsync(PagingRequestBase request);

}
}
