/*
 * Sends up to 100 pending messages per run through the WeChat, WorkWeiXin and DingTalk APIs and
 * records which channels each message has been handled on. Execute loads the pending rows and
 * then, in one query, the identity claims of their receivers, and reads channel settings and
 * stored access tokens. It then walks the messages in send order, calling the matching private
 * send method for each channel claim the receiver has and OR-ing that channel's bit into a
 * per-message flag. Changed flags are handed to the message repository, after which the shared
 * DbContext is saved. An error inside one message is logged and the loop continues; any other
 * error ends the run with a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Quartz;
using Refit;
using Renvevio.Interfaces;
using Renvevio.Options;
using MessageSendFlag = Renvevio.DomainModels.MessageSendType;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Quartz job whose Execute overrides the DisposeJob base, which is given the same service
    /// provider used here to resolve the database context, repositories and settings.
    /// </summary>
    public class SendMessageJob : DisposeJob
    {
        public const string GroupName = "SendMessageJob";
        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;

        #region 构造函数
        /// <summary>
        /// Initializes a new instance of the <see cref="SendMessageJob"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="provider">The service provider.</param>
        public SendMessageJob(ILogger<IJob> logger, 
            IServiceProvider provider) : base(provider)
        {
            _logger = logger;
            _provider = provider;
        }
        #endregion

        /// <summary>
        /// Projection of a MessageEntity row. ClaimType and ClaimValue start empty and are
        /// overwritten before each channel send, so a later channel replaces the earlier channel's
        /// values.
        /// </summary>
        private class MessageObject
        {
            public string Id { get; set; }
            public int Receiver { get; set; }
            public int Type { get; set; }
            public string Content { get; set; }

            /// <summary>
            /// Bit set of MessageSendType values; each channel has its own bit, and Completed marks
            /// a message that needs no further sends.
            /// </summary>
            public int SendFlag { get; set; }

            public string ClaimType { get; set; }
            public string ClaimValue { get; set; }
        }

        #region 任务实现
        /// <summary>
        /// Job实体
        /// </summary>
        /// <param name="context">The context.</param>
        public override async Task Execute(IJobExecutionContext context)
        {
            // Any exception not caught per message lands in the outer catch, which logs it and
            // returns normally, so nothing is saved for that run.
            try
            {
                IServiceProvider serviceProvider = _provider;

                var logger = _logger;

                var current = serviceProvider.GetService<ICurrentDbConnection>();

                // Without a connection key the job stops before touching the database.
                if (String.IsNullOrWhiteSpace(current.Key))
                {
                    logger?.LogError("SendMessageJob job run without 'key' parameter");
                    return;
                }

                // 注:Job执行期间，DbContext不立即释放
                var dbContext = _provider.GetService<IDbContextProvider>().Context;

                // Takes at most 100 pending rows with a positive receiver, oldest SendTime first
                // and Id as tie-breaker, so the order stays stable. Rows not taken wait for a
                // later run.
                var pending = await dbContext.Set<MessageEntity>()
                                    .AsNoTracking()
                                    .Where(m => m.Receiver > 0 && m.SendFlag == (int)MessageSendFlag.Pending)
                                    .OrderBy(m => m.SendTime).ThenBy(m => m.Id)
                                    .Select(m => new MessageObject
                                    {
                                        Id = m.Id,
                                        Receiver = m.Receiver,
                                        Type = m.Type,
                                        Content = m.Content,
                                        SendFlag = m.SendFlag
                                    }).Take(100)
                                    .ToListAsync();


                if (!pending.Any())
                {
                    logger?.LogInformation("Send message job ended due to empty pending message list");
                    return;
                }

                // The min and max bound the claim query by range as well as by the Contains list;
                // for receivers {7, 3, 9} the range is 3..9.
                var limit = pending.Select(e => e.Receiver).Distinct().ToList();
                var minId = limit.Min();
                var maxId = limit.Max();

                // Claims are ordered by UserId so each receiver's claims form one contiguous run,
                // which the SkipWhile/TakeWhile below depends on.
                var claims = await dbContext.Set<IdentityUserClaimEntity>().AsNoTracking()
                    .Where(e => e.UserId >= minId && e.UserId <= maxId && limit.Contains(e.UserId))
                    .OrderBy(e => e.UserId).ToListAsync();

                // Flag each message had when loaded, keyed by message Id.
                var originMap = new Dictionary<string, int>();

                // Flag after processing, stored only when it differs from the loaded one.
                var statusMap = new Dictionary<string, int>();

                var nameCache = new Dictionary<int, string>();

                // Returns the receiver's name from nameCache when present, otherwise queries
                // UserEntity; the result is null when no user matches.
                Func<int, Task<string>> nameProvider = async (uid) =>
                {
                    if (!nameCache.TryGetValue(uid, out var uname))
                    {
                        uname = await dbContext.Set<UserEntity>().Where(e => e.Id == uid).Select(e => e.Name)
                            .FirstOrDefaultAsync();
                    }

                    return uname;
                };

                var settingProvider = serviceProvider.GetService<IConfigurationRepository>();

                var weiXinOption = await settingProvider.GetSettingAsync(SystemSetting.WeChat) as WeiXinOption;

                var workWeiXinOption = await settingProvider.GetSettingAsync(SystemSetting.WorkWeXin) as WorkWeiXinOption;

                var dingTalkOption = await settingProvider.GetSettingAsync(SystemSetting.DingTalk) as DingTalkOption;

                // Access tokens are read as setting rows with these Ids rather than through
                // GetSettingAsync.
                var tokenLimit = new[] { (int)SystemSetting.WeChatToken, (int)SystemSetting.WorkWeXinToken, (int)SystemSetting.DingTalkToken };

                // A missing token row leaves the later TryGetValue with a null token, and each
                // send method then does nothing.
                var tokenDic = dbContext.Set<SettingEntity>().Where(e => tokenLimit.Contains(e.Id))
                                        .ToDictionary(e => e.Id, e => e.Value);

                // API clients are built lazily, at most once per run, and only when some receiver
                // has the matching claim and the channel's option loaded.
                IWeiXinApi weiXinApi = null;

                IWorkWeiXin workWeiXinApi = null;

                IDingTalkApi dingTalkApi = null;

                foreach (var message in pending)
                {
                    // If an Id occurs twice, the first loaded flag is kept as the origin.
                    if (!originMap.TryGetValue(message.Id, out var oFlag))
                    {
                        oFlag = message.SendFlag;
                        originMap[message.Id] = oFlag;
                    }

                    // A repeated Id continues from the flag already computed, so channels done
                    // earlier in this run are skipped.
                    if (!statusMap.TryGetValue(message.Id, out var flag))
                    {
                        flag = oFlag;
                    }

                    //已完成
                    if ((flag & (int)MessageSendFlag.Completed) == (int)MessageSendFlag.Completed)
                    {
                        continue;
                    }

                    // Example: claims with UserIds [3, 3, 7, 9] and receiver 7 skip both 3s, take
                    // the 7 and stop at 9. A receiver with no claims yields an empty list.
                    var targetClaims = claims.SkipWhile(e => e.UserId != message.Receiver)
                                             .TakeWhile(e => e.UserId == message.Receiver)
                                             .ToList();

                    try
                    {
                    #region 发送微信消息

                    // Only the first claim of this type is used if the user has several.
                    var weiXinOpenId = targetClaims.FirstOrDefault(e => e.ClaimType == "wechat_open_id");

                    if (weiXinOpenId != null)
                    {
                        // A null option leaves weiXinApi null, so no send happens, but the bit
                        // below is still set.
                        if (weiXinOption != null && weiXinApi is null)
                        {
                            weiXinApi = RestService.For<IWeiXinApi>(weiXinOption.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
                        }

                        //无接口或者已经发送成功或者openId为空
                        if (weiXinApi != null && (flag & (int)MessageSendFlag.Weixin) == 0 && !String.IsNullOrEmpty(weiXinOpenId.ClaimValue))
                        {
                            message.ClaimType = weiXinOpenId.ClaimType;

                            message.ClaimValue = weiXinOpenId.ClaimValue;

                            tokenDic.TryGetValue((int)SystemSetting.WeChatToken, out string accessToken);

                            await SendWechatMessage(logger, accessToken, message, nameProvider, weiXinApi, weiXinOption);
                        }

                        // Set whenever the claim exists, whether a send ran, was skipped or
                        // quietly did nothing; the channel is then not retried. If the send
                        // throws, this line is not reached and the bit stays clear.
                        flag |= (int)MessageSendFlag.Weixin;
                    }

                    #endregion

                    #region 发送企业微信消息

                    // Same pattern as WeChat: lazy client, send only if the bit is clear and the
                    // claim value is non-empty, then set the bit.
                    var workWeiXinOpenId = targetClaims.FirstOrDefault(e => e.ClaimType == "work_wechat_open_id");

                    if (workWeiXinOpenId != null)
                    {
                        if (workWeiXinOption != null && workWeiXinApi is null)
                        {
                            workWeiXinApi = RestService.For<IWorkWeiXin>(workWeiXinOption.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
                        }

                        //无接口或者已经发送成功或者openId为空
                        if (workWeiXinApi != null && (flag & (int)MessageSendFlag.WorkWeixin) == 0 && !String.IsNullOrEmpty(workWeiXinOpenId.ClaimValue))
                        {
                            message.ClaimType = workWeiXinOpenId.ClaimType;

                            message.ClaimValue = workWeiXinOpenId.ClaimValue;

                            tokenDic.TryGetValue((int)SystemSetting.WorkWeXinToken, out string accessToken);

                            await SendWorkWechatMessage(logger, accessToken, message, workWeiXinApi, workWeiXinOption);
                        }

                        // Also reached when the userid lookup inside SendWorkWechatMessage fails,
                        // since that path only logs.
                        flag |= (int)MessageSendFlag.WorkWeixin;
                    }

                    #endregion

                    #region 发送钉钉消息
                    // Same pattern for DingTalk, using the DingTalk token and option.
                    var dingTalkOpenId = targetClaims.FirstOrDefault(e => e.ClaimType == "ding_talk_open_id");

                    if (dingTalkOpenId != null)
                    {
                        if (dingTalkOption != null && dingTalkApi is null)
                        {
                            dingTalkApi = RestService.For<IDingTalkApi>(dingTalkOption.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
                        }

                        //无接口或者已经发送成功或者openId为空
                        if (dingTalkApi != null && (flag & (int)MessageSendFlag.DingTalk) == 0 && !String.IsNullOrEmpty(dingTalkOpenId.ClaimValue))
                        {
                            message.ClaimType = dingTalkOpenId.ClaimType;

                            message.ClaimValue = dingTalkOpenId.ClaimValue;

                            tokenDic.TryGetValue((int)SystemSetting.DingTalkToken, out string accessToken);

                            await SendDingTalkMessage(logger, accessToken, message, dingTalkOption, dingTalkApi);
                        }

                        flag |= (int)MessageSendFlag.DingTalk;
                    }

                    #endregion
                    }
                    catch (Exception ex)
                    {
                        // Channel bits set before the error are kept and recorded below.
                        logger?.LogWarning(ex, "Send message {MessageId} error", message.Id);
                    }

                    // A receiver with no channel claim can never be reached, so the flag is
                    // replaced outright with Completed instead of OR-ed.
                    if (!targetClaims.Any(c => c.ClaimType == "wechat_open_id" || c.ClaimType == "work_wechat_open_id" || c.ClaimType == "ding_talk_open_id"))
                    {
                        // Example: a receiver with only an unrelated claim type gets Completed
                        // even though no channel bit was set.
                        flag = (int)MessageSendFlag.Completed;
                    }

                    // Unchanged messages are not stored, so they are never passed to the
                    // repository.
                    if (flag != oFlag)
                    {
                        statusMap[message.Id] = flag;
                    }
                }

                var messageRepository = serviceProvider.GetService<IMessageRepository>();

                if (messageRepository != null)
                {
                    // Filters statusMap once more against the origin flags; if the repository is
                    // not registered, no statuses are written.
                    await messageRepository.UpdateMessageSendStatus(statusMap.Where(p => originMap.TryGetValue(p.Key, out var sendFlag) && p.Value != sendFlag));
                }

                // Saves any pending changes on the same context obtained at the start of the run.
                await dbContext.SaveChangesAsync();
            }
            #region 异常处理

            catch (Exception e)
            {
                var logger = _logger;
                logger?.LogWarning(e, "Execute send message job error");
            }

            #endregion


        }

        /// <summary>
        /// Builds a template message with fixed keys first, keyword1..keyword3 and remark; keyword1
        /// is the receiver's name (possibly null) and keyword3 is the current local time in the
        /// default culture format.
        /// </summary>
        private async Task SendWechatMessage(
            ILogger logger,
            string token,
            MessageObject message,
            Func<int, Task<string>> nameProvider,
            IWeiXinApi api,
            WeiXinOption weiXinOption)
        {
            // An empty token skips the send without error, and the caller still marks the channel.
            if (!String.IsNullOrEmpty(token))
            {
                var name = await nameProvider(message.Receiver);


                //模板数据
                var weixinData = new Dictionary<string, WeiXinMessagegUnit>();

                weixinData.Add("first", new WeiXinMessagegUnit() { Value = "Renvevio消息", Color = "#173177" });
                weixinData.Add("keyword1", new WeiXinMessagegUnit() { Value = name, Color = "#173177" });
                weixinData.Add("keyword2", new WeiXinMessagegUnit() { Value = message.Content, Color = "#173177" });
                weixinData.Add("keyword3", new WeiXinMessagegUnit() { Value = DateTime.Now.ToString(), Color = "#173177" });
                weixinData.Add("remark", new WeiXinMessagegUnit() { Value = "测试模板", Color = "#173177" });

                var body = new WeiXinTemplateMessage
                {
                    ToUser = message.ClaimValue,
                    TemplateId = weiXinOption.MessageTemplateId,
                    Data = weixinData,
                };

                await api.SendTemplateMessageAsync(token, body);
            }
        }

        /// <summary>
        /// Sends a text message to one user, first converting the stored open id into a WorkWeiXin
        /// userid.
        /// </summary>
        private async Task SendWorkWechatMessage(
            ILogger logger,
            string token,
            MessageObject message,
            IWorkWeiXin api,
            WorkWeiXinOption workWeiXinOption)
        {
            if (!String.IsNullOrEmpty(token))
            {
                var data = new WorkWeiXinMessageUnit()
                {
                    Content = message.Content,
                };

                var id = new WorkWeiXinId()
                {
                    OpenId = message.ClaimValue,
                };

                //将openid转成userid
                var response = await api.GetUserIdAsync(token, id);

                // The lookup response is a JSON object; the send happens only when it has a
                // "userid" property.
                if (response.TryGetValue("userid", out var useridToken))
                {
                    var userid = useridToken.Value<string>();
                    var body = new WorkWeiXinMessage
                    {
                        ToUser = userid,
                        MsgType = "text",
                        AgentId = workWeiXinOption.AgentId,
                        Text = data
                    };

                    await api.SendMessageAsync(token, body);
                }
                else
                {
                    // Failure is only logged, with the whole response, and no exception reaches
                    // Execute.
                    logger.LogError($"Get WorkWechat userid failed, result = {response}");
                }
            }
        }

        /// <summary>
        /// Sends the message text followed by a space and the current local time to the single user
        /// id held in ClaimValue.
        /// </summary>
        private async Task SendDingTalkMessage(
            ILogger logger,
            string token,
            MessageObject message,
            DingTalkOption dingTalkOption,
            IDingTalkApi api)
        {
            // As in the other send methods, an empty token means nothing is sent.
            if (!String.IsNullOrEmpty(token))
            {
                var data = new DingTalkMessageUnit()
                {
                    Text = new DingTalkContent()
                    {
                        Content = message.Content + " " + DateTime.Now.ToString(),
                    },
                };

                var body = new DingTalkMessage
                {
                    AgentId = dingTalkOption.AgentId,
                    UserIdList = message.ClaimValue,
                    Msg = data
                };
                await api.SendMessageAsync(token, body);
            }
        }

        #endregion
    }
}
