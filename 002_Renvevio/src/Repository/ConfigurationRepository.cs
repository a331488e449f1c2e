/*
 * Reads and writes system settings and login providers through the repository base. Each setting
 * row is keyed by the integer value of its SystemSetting member. CreateConverter picks a converter
 * per setting: four option types are stored as JSON converted to BSON bytes in BinaryValue, and
 * every other setting is stored as text in Value. GetSettingAsync loads the row and converts it
 * back, while UpsertSettingAsync converts the value first and then updates or adds by Id. The
 * login provider list is paged first, then gets department and role names from two batched
 * lookups.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Options;
using WWin = Renvevio.Options.WorkWeiXinOption;

namespace Renvevio.Repository
{
    public class ConfigurationRepository : RepositoryBase, IConfigurationRepository
    {
        public ConfigurationRepository(ILogger<ConfigurationRepository> logger, IDbContextProvider provider) : base(logger, provider)
        {
        }

        /// <summary>
        /// Contract for turning a stored row, which may be null, into a value and back. ToEntity
        /// always sets the row Id from the setting.
        /// </summary>
        private interface ISettingConverter
        {
            object FromEntity(SettingEntity entity);

            SettingEntity ToEntity(object obj);
        }

        private class StringValueConverter : ISettingConverter
        {
            private readonly ILogger _logger;
            private readonly SystemSetting _setting;

            public StringValueConverter(ILogger logger, SystemSetting setting)
            {
                _logger = logger;
                _setting = setting;
            }

            public virtual object FromEntity(SettingEntity entity)
            {
                // A missing row gives null rather than an exception.
                return entity?.Value;
            }

            public virtual SettingEntity ToEntity(object obj)
            {
                // Non-string values are stored through ToString, and a null value stores a null
                // Value. BinaryValue is cleared so a row never holds both forms.
                var entity = new SettingEntity
                {
                    Id = (int)_setting,
                    Value = obj?.ToString(),
                    BinaryValue = null
                };
                return entity;
            }
        }


        /// <summary>
        /// The class constraint lets ToEntity use an as cast and lets FromEntity return null on
        /// failure.
        /// </summary>
        private class ObjectValueConverter<T> : ISettingConverter where T : class
        {
            private readonly ILogger _logger;
            private readonly SystemSetting _setting;

            public ObjectValueConverter(ILogger logger, SystemSetting setting)
            {
                _logger = logger;
                _setting = setting;
            }

            public object FromEntity(SettingEntity entity)
            {
                // A missing row, an empty binary value and a failed conversion all give null, so
                // callers cannot tell them apart.
                if (entity?.BinaryValue == null)
                {
                    return null;
                }

                try
                {
                    return entity.BinaryValue.BsonToJToken().ToObject<T>();
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, $"Convert setting binary value to {typeof(T)} failed, setting.Id = {entity.Id} ");
                    return null;
                }
            }

            public SettingEntity ToEntity(object obj)
            {
                byte[] bin = null;
                var t = obj as T;
                if (t != null)
                {
                    try
                    {
                        // If serialization throws, bin stays null and the entity is still
                        // returned, so an upsert stores a null BinaryValue.
                        bin = JToken.FromObject(t).ToBson();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, $"Convert {typeof(T)} value to binary failed");
                    }
                }
                else
                {
                    // A value of the wrong type still produces an entity, with a null BinaryValue,
                    // so an upsert clears the stored configuration. A null obj clears it the same way.
                    _logger?.LogInformation($"Convert parameter {obj?.GetType()} is not type of {typeof(T)}");
                }

                var entity = new SettingEntity
                {
                    Id = (int)_setting,
                    Value = null,
                    BinaryValue = bin
                };
                return entity;
            }
        }

        public async Task<object> GetSettingAsync(SystemSetting setting)
        {
            // The enum value is the primary key, so each setting has at most one row.
            var key = (int)setting;
            var ret = await EntityQuery<SettingEntity>().Where(e => e.Id == key).FirstOrDefaultAsync();
            var converter = CreateConverter(_logger, setting);
            return converter?.FromEntity(ret);
        }

        public async Task UpsertSettingAsync(SystemSetting setting, object value)
        {
            var key = (int)setting;
            var converter = CreateConverter(_logger, setting);
            var entity = converter?.ToEntity(value);
            // Both converters always return a new entity, so this branch is taken whenever
            // CreateConverter yields a converter.
            if (entity != null)
            {
                // A row found with the same Id is replaced through Update; otherwise the entity is
                // added as a new row.
                if(await CheckConflictAsync<SettingEntity>(e=>e.Id== key))
                {
                    Update(entity);
                }
                else
                {
                    Add(entity);
                }
            }
        }

        private static ISettingConverter CreateConverter(ILogger logger, SystemSetting setting)
        {
            ISettingConverter converter;
            switch (setting)
            {
                case SystemSetting.WeChat:
                    converter = new ObjectValueConverter<WeiXinOption>(logger, setting);
                    break;
                case SystemSetting.WorkWeXin:
                    converter = new ObjectValueConverter<WWin>(logger, setting);
                    break;
                case SystemSetting.DingTalk:
                    converter = new ObjectValueConverter<DingTalkOption>(logger, setting);
                    break;
                case SystemSetting.AccountSecurity:
                    converter = new ObjectValueConverter<AccountStrategy>(logger, setting);
                    break;
                // Any setting not listed above, including members added to the enum later, falls
                // back to plain string storage.
                default:
                    converter = new StringValueConverter(logger, setting);
                    break;
            }

            return converter;
        }

        public async Task AddLoginProviderEntityAsync(LoginProviderEntity entity)
        {
            var keyGenerator = CreateGenerator<LoginProviderEntity>();
            // The Id comes from the key generator before Add, so the caller's Id on the entity is
            // overwritten.
            entity.Id = await keyGenerator.NextAsync();
            Add(entity);
        }

        public async Task<PagingResult<LoginProviderEntity>> GetLoginProviderEntityListAsync(Request.PagingRequestBase request)
        {
            // The projection leaves out all other provider columns, so the returned entities hold
            // only these fields. Paging works on Id in descending order.
            var all = CurrentContext.Set<LoginProviderEntity>().AsNoTracking().Select(e => new LoginProviderEntity()
            {
                Id = e.Id,
                IdentityName = e.IdentityName,
                Name = e.Name,
                Type = e.Type,
                State = e.State,
                DeptId = e.DeptId,
                RoleId = e.RoleId
            }).OrderByDescending(e => e.Id);

            var count = await all.CountAsync();
            // For example, PageIndex 3 and PageSize 20 give skip 40. PageIndex 0 or a negative
            // value gives a negative product, which clamps to 0.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var data = await all.Skip(skip).Take(request.PageSize).ToListAsync();
            // Set dept name and role name
            if (data.Any())
            {
                // Only the current page's ids are looked up, so each name query stays bounded by
                // the page size.
                var ids = data.Select(e => e.DeptId).ToList();

                var deptMaps = await CurrentContext.Set<DepartmentEntity>().AsNoTracking()
                    .Where(e => ids.Contains(e.Id)).ToDictionaryAsync(e => e.Id, e => e.Name);
                // A department id with no matching row gets an empty name instead of failing.
                data.ForEach(e => e.DeptName = deptMaps.TryGetValue(e.DeptId, out string name) ? name : string.Empty);

                ids = data.Select(e => e.RoleId).ToList();

                var roleMaps = await CurrentContext.Set<RoleEntity>().AsNoTracking()
                    .Where(e => ids.Contains(e.Id)).ToDictionaryAsync(e => e.Id, e => e.Name);
                data.ForEach(e => e.RoleName = roleMaps.TryGetValue(e.RoleId, out string name) ? name : string.Empty);
            }
            // count is the total before Skip and Take, so the result reports every provider while
            // holding one page.
            return new PagingResult<LoginProviderEntity>(request.PageIndex, request.PageSize, count, data);
        }
    }
}
