/*
 * Runs one step of a stored, multi-step cron job as a Quartz job: it synchronizes departments from
 * LDAP, WeCom (WorkWeiXin) or DingTalk into the organization repository. The step is located by
 * the two ids in the job's data map. Every outcome is written through the cron job repository: log
 * entries, the Stopped execution state and a SaveAsync call. After a successful sync, the next
 * enabled node in sequence order is handed to CreateNextJob, so each run schedules its successor.
 * A missing request or any exception instead stops the whole chain.
 */
using LiteDB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Util;
using Refit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.Interfaces;
using Renvevio.Localization;
using Renvevio.Options;
using Renvevio.Request;
using ExecuteState = Renvevio.DomainModels.CronJobExecutionState;

namespace Renvevio.DomainModels
{
    public class DepartmentSyncJob: DisposeJob
    {
        public const string GroupName = nameof(DepartmentSyncJob);
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IServiceProvider _provider;

        /// <summary>
        /// The provider goes to the base class and is also kept here, because Execute resolves its
        /// repositories and services from it on each run.
        /// </summary>
        public DepartmentSyncJob(Microsoft.Extensions.Logging.ILogger<IJob> logger, IServiceProvider provider):base(provider)
        {
            this._logger = logger;
            this._provider = provider;
        }
        public override async Task Execute(IJobExecutionContext context)
        {
            var logger = this._logger;

            // Both ids are read from the job's data map. If either is negative, the method returns
            // without logging or changing any state.
            var id = context.JobDetail.JobDataMap.GetInt("id");

            var jobId = context.JobDetail.JobDataMap.GetInt("jobId");
            if (id >= 0 && jobId >= 0)
            {
                var provider = this._provider;

                // Services are resolved per execution rather than through the constructor.
                var _organizationRepository = provider.GetService<IOrganizationRepository>();
                var _cronJobRepository = provider.GetService<ICronJobRepository>();
                var _scheduler = provider.GetService<ICurrentScheduler>().SolutionInstance;
                var _str = provider.GetService<IStringLocalizer>();

                var cronJob = await _cronJobRepository.GetCronJobEntityAsync(id, false);
                // Because of the null-conditional chain, a missing entity, a missing node, or a
                // node whose request is not a DepartmentSyncRequest all end up as a null request.
                var currentJob = cronJob?.Nodes.FirstOrDefault(e => e.Id == jobId);
                var request = currentJob?.Request as DepartmentSyncRequest;

                // With no usable request, the chain is marked Stopped and saved, and no log entry
                // is written.
                if (request is null)
                {
                    await _cronJobRepository.UpdateExecutionStateAsync(id, ExecuteState.Stopped).ConfigureAwait(false);
                    await _cronJobRepository.SaveAsync().ConfigureAwait(false);
                }
                else
                {
                    try
                    {
                        // One fresh UserContext is shared by whichever sync call runs below.
                        var tmpContext = new UserContext();
                        // The integer request type is matched against the AccountSource values. A
                        // type that matches no branch syncs nothing, yet still falls through to
                        // the success log and advances to the next node.
                        if (request.Type == (int)AccountSource.LDAP)
                        {
                            // A failed LDAP check only adds an error log entry. The sync call that
                            // follows still runs.
                            if (!await _organizationRepository.CheckLdapAsync(request).ConfigureAwait(false))
                            {
                                await _cronJobRepository.AddLogAsync(new CronJobLogEntity
                                {
                                    Owner = cronJob.Id,
                                    LogDateTime = DateTime.Now,
                                    Description = _str.GetRawString(MessageId.ExecuteJobError, currentJob.Name)
                                }).ConfigureAwait(false);
                            }

                            await _organizationRepository.SyncDepartmentsFromLDAPAsync(request, tmpContext).ConfigureAwait(false);
                        }
                        else if (request.Type == (int)AccountSource.WorkWechat)
                        {
                            // The request's credentials are wrapped in an option object. Its
                            // ApiHost is copied back onto the request so that the token call and
                            // the sync call use the same host.
                            var options = new WorkWeiXinOption
                            {
                                CorpId = request.CorpId,
                                CorpSecret = request.CorpSecret,
                                AgentId = request.AgentId
                            };

                            request.ApiHost = options.ApiHost;

                            // A Refit client with a Newtonsoft serializer is built on every run
                            // and used only to fetch an access token. The response is then
                            // searched for the "access_token" key.
                            var result = await RestService.For<IWorkWeiXin>(options.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer())).GetAccessTokenAsync(options.CorpId, options.CorpSecret).ConfigureAwait(false);
                            // A missing token produces a logged error and an error log entry, then
                            // execution carries on to read the token value.
                            if (!result.TryGetValue("access_token", out var value))
                            {
                                logger.LogError("get workweixin access token error");
                                await _cronJobRepository.AddLogAsync(new CronJobLogEntity
                                {
                                    Owner = cronJob.Id,
                                    LogDateTime = DateTime.Now,
                                    Description = _str.GetRawString(MessageId.ExecuteJobError, currentJob.Name)
                                }).ConfigureAwait(false);
                            }

                            var accessToken = value.Value<string>();

                            // The token travels to the repository sync method on the request
                            // object itself.
                            request.AccessToken = accessToken;
                            await _organizationRepository.SyncDepartmentsFromWorkWeChatAsync(request, tmpContext).ConfigureAwait(false);
                            value = null;
                        }
                        else if (request.Type == (int)AccountSource.DingTalk)
                        {
                            // Mirrors the WeCom branch, using the app key and secret as the
                            // DingTalk credentials.
                            var options = new DingTalkOption
                            {
                                AppKey = request.AppKey,
                                AppSecret = request.AppSecret
                            };

                            request.ApiHost = options.ApiHost;

                            var result = await RestService.For<IDingTalkApi>(options.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer())).GetAccessTokenAsync(options.AppKey, options.AppSecret).ConfigureAwait(false);
                            // Same handling as in the WeCom branch when the token response lacks
                            // "access_token".
                            if (!result.TryGetValue("access_token", out var value))
                            {
                                logger.LogError("get dingtalk access token error");
                                await _cronJobRepository.AddLogAsync(new CronJobLogEntity
                                {
                                    Owner = cronJob.Id,
                                    LogDateTime = DateTime.Now,
                                    Description = _str.GetRawString(MessageId.ExecuteJobError, currentJob.Name)
                                }).ConfigureAwait(false);
                            }

                            var accessToken = value.Value<string>();

                            request.AccessToken = accessToken;
                            await _organizationRepository.SyncDepartmentsFromDingTalkAsync(request, tmpContext).ConfigureAwait(false);
                            value = null;
                        }

                        // The success entry is added after whichever branch ran, including the
                        // case where no branch matched.
                        await _cronJobRepository.AddLogAsync(new CronJobLogEntity
                        {
                            Owner = cronJob.Id,
                            LogDateTime = DateTime.Now,
                            Description = _str.GetRawString(MessageId.ExecuteJobSuccess, currentJob.Name)
                        }).ConfigureAwait(false);

                        var ids = cronJob.Nodes as IList<CronJobNodeEntity>;
                        // The next node is the lowest-Seq node with State true whose Seq is
                        // greater than the current one. For example, if the current node has Seq
                        // 1, and there is a disabled Seq 2 and an enabled Seq 3, then Seq 3 is
                        // chosen.
                        var nextJob = ids.OrderBy(e => e.Seq).FirstOrDefault(e => e.Seq > currentJob.Seq && e.State);

                        // No enabled later node means the chain is finished: an end log entry is
                        // written and the entity is set to Stopped.
                        if (nextJob is null)
                        {

                            await _cronJobRepository.AddLogAsync(new CronJobLogEntity
                            {
                                Owner = cronJob.Id,
                                LogDateTime = DateTime.Now,
                                Description = _str.GetRawString(MessageId.ExecuteAllJobEnd)
                            }).ConfigureAwait(false);

                            await _cronJobRepository.UpdateExecutionStateAsync(cronJob.Id, ExecuteState.Stopped).ConfigureAwait(false);

                            logger.LogInformation($"cron job execute to end for entity-{id}");
                        }

                        // Saving before CreateNextJob persists this step's logs and state even if
                        // scheduling the successor throws.
                        await _cronJobRepository.SaveAsync().ConfigureAwait(false);

                        // When the chain has ended, nextJob is null here and is passed through
                        // unchanged.
                        await _cronJobRepository.CreateNextJob(_scheduler, cronJob, nextJob).ConfigureAwait(false);

                        tmpContext = null;
                        nextJob = null;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the token fetch, the sync or the logging above ends
                        // up here. An error entry is written, the chain is stopped and the changes
                        // are saved.
                        logger.LogError(ex, $"depart sync error for entity-{id}");
                        await _cronJobRepository.AddLogAsync(new CronJobLogEntity
                        {
                            Owner = cronJob.Id,
                            LogDateTime = DateTime.Now,
                            Description = _str.GetRawString(MessageId.ExecuteJobError, currentJob.Name)
                        }).ConfigureAwait(false);

                        await _cronJobRepository.UpdateExecutionStateAsync(id, ExecuteState.Stopped).ConfigureAwait(false);
                        await _cronJobRepository.SaveAsync().ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
