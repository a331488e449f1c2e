/*
 * Refreshes access credentials for three messaging platforms and stores them as system settings.
 * Execute runs the WeChat, WorkWeiXin and DingTalk updates in that order, then saves the shared
 * database context once. Everything sits in one try block, so an exception in an earlier update
 * skips the later ones and the save. Each update reads its option and returns quietly when a
 * required field is empty. It then builds a Refit client for the configured host and upserts the
 * token, followed by a ticket for the two platforms that have one.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Quartz;
using Refit;
using Renvevio.Interfaces;
using Renvevio.Options;

namespace Renvevio.DomainModels
{
    public class RefreshTokenJob : DisposeJob
    {
        public const string GroupName = "RefreshTokenJob";

        /// <summary>
        /// These are the field names checked in each API result. A result counts as failed when the
        /// named field is absent, or when errcode is present and non-zero.
        /// </summary>
        public const string PropertyAccessToken = "access_token";
        public const string PropertyErrorCode = "errcode";
        public const string PropertyTicket = "ticket";

        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;

        public RefreshTokenJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            this._logger = logger;
            this._provider = provider;
        }

        public async override Task Execute(IJobExecutionContext context)
        {
            ILogger logger = null;
            try
            {
                logger = _logger;
                var serviceProvider = _provider;
                await UpdateWeChatToken(serviceProvider, logger);
                await UpdateWorkWeiXinToken(serviceProvider, logger);
                await UpdateDingTalkToken(serviceProvider, logger);
                // Runs only if none of the three updates threw. An update that returns early after
                // a failed API call still lets this save run.
                await serviceProvider.GetService<IDbContextProvider>().Context.SaveChangesAsync();
            }
            catch (Exception exception)
            {
                logger?.LogWarning(exception, "Execute refresh token job error");
            }
        }
        private async Task UpdateWeChatToken(IServiceProvider serviceProvider, ILogger logger)
        {
            var repository = serviceProvider.GetService<IConfigurationRepository>();
            // The as cast yields null if the stored setting is another type, and the
            // null-conditional check below treats that as not configured.
            var option = await repository.GetSettingAsync(SystemSetting.WeChat) as WeiXinOption;
            if (string.IsNullOrEmpty(option?.AppId) || string.IsNullOrEmpty(option.AppSecret) || string.IsNullOrEmpty(option.ApiHost))
            {
                logger?.LogInformation("Weixin token update action skipped due to option value is null or empty");
                return;
            }
            // A client is built on each run from the stored host, so a changed ApiHost takes
            // effect on the next execution.
            var api = RestService.For<IWeiXinApi>(option.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            var tokenQuery = new WeiXinTokenQuery { AppId = option.AppId, Secret = option.AppSecret };
            var result = await api.GetAccessTokenAsync(tokenQuery, "client_credential");
            // && binds tighter than ||, so {"access_token":"a","errcode":0} passes, {"errcode":1}
            // fails on the missing token, and a token with errcode 1 also fails.
            if (!result.TryGetValue(PropertyAccessToken, out var token) || result.TryGetValue(PropertyErrorCode, out var code) && code.Value<int>() != 0)
            {
                logger?.LogError($"Wexin access token api return failed, result={result}");
                return;
            }
            var tokenstring = token.Value<string>();
            // The token is saved before the ticket request, so a failed ticket call leaves the new
            // token stored without a new ticket.
            await repository.UpsertSettingAsync(SystemSetting.WeChatToken, tokenstring);
            // The ticket request uses the token just obtained, and the token variable is reused to
            // hold the ticket value.
            result = await api.GetTicketAsync(tokenstring, "jsapi");
            if (!result.TryGetValue(PropertyTicket, out token) || result.TryGetValue(PropertyErrorCode, out code) && code.Value<int>() != 0)
            {
                logger?.LogError($"Wexin access ticket api return failed, result={result}");
                return;
            }
            await repository.UpsertSettingAsync(SystemSetting.WeChatTicket, token.Value<string>());
            logger?.LogInformation("Weixin token update succeeded");
        }

        private async Task UpdateWorkWeiXinToken(IServiceProvider serviceProvider, ILogger logger)
        {
            var repository = serviceProvider.GetService<IConfigurationRepository>();
            // Same flow as the WeChat update, except the corp id and secret go straight to the API
            // with no grant type.
            var option = await repository.GetSettingAsync(SystemSetting.WorkWeXin) as WorkWeiXinOption;
            if (string.IsNullOrEmpty(option?.CorpId) || string.IsNullOrEmpty(option.CorpSecret) || string.IsNullOrEmpty(option.ApiHost))
            {
                logger?.LogInformation("WorkWeixin token update action skipped due to option value is null or empty");
                return;
            }
            var api = RestService.For<IWorkWeiXin>(option.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            var result = await api.GetAccessTokenAsync(option.CorpId, option.CorpSecret);
            if (!result.TryGetValue(PropertyAccessToken, out var token) || result.TryGetValue(PropertyErrorCode, out var code) && code.Value<int>() != 0)
            {
                logger?.LogError($"WorkWeixin access token api return failed, result={result}");
                return;
            }
            var tokenstring = token.Value<string>();
            await repository.UpsertSettingAsync(SystemSetting.WorkWeXinToken, tokenstring);
            // Logged before the ticket request, so this message alone does not show that the
            // ticket was refreshed.
            logger?.LogInformation("WorkWeixin token update succeeded");
            result = await api.GetTicketAsync(tokenstring);
            if (!result.TryGetValue(PropertyTicket, out token) || result.TryGetValue(PropertyErrorCode, out code) && code.Value<int>() != 0)
            {
                logger?.LogError($"WorkWeixin access ticket api return failed, result={result}");
                return;
            }
            await repository.UpsertSettingAsync(SystemSetting.WorkWeXinTicket, token.Value<string>());
            logger?.LogInformation("WorkWeixin ticket update succeeded");
        }

        private async Task UpdateDingTalkToken(IServiceProvider serviceProvider, ILogger logger)
        {
            var repository = serviceProvider.GetService<IConfigurationRepository>();
            // DingTalk has only the token step, and no ticket is requested or stored.
            var option = await repository.GetSettingAsync(SystemSetting.DingTalk) as DingTalkOption;
            if (string.IsNullOrEmpty(option?.AppKey) || string.IsNullOrEmpty(option.AppSecret) || string.IsNullOrEmpty(option.ApiHost))
            {
                logger?.LogInformation("DingTalk token update action skipped due to option value is null or empty");
                return;
            }
            var api = RestService.For<IDingTalkApi>(option.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            var result = await api.GetAccessTokenAsync(option.AppKey, option.AppSecret);
            if (!result.TryGetValue(PropertyAccessToken, out var token) || result.TryGetValue(PropertyErrorCode, out var code) && code.Value<int>() != 0)
            {
                logger?.LogError($"DingTalk access token api return failed, result={result}");
                return;
            }
            var tokenstring = token.Value<string>();
            await repository.UpsertSettingAsync(SystemSetting.DingTalkToken, tokenstring);
            logger?.LogInformation("DingTalk token update succeeded");
        }
    }
}
