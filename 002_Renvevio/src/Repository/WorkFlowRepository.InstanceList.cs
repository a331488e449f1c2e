/*
 * Builds one page of workflow instances for a user, chosen by the request type and the user's
 * permissions. The instance query is first narrowed by status or starter, and may be limited to
 * instance ids drawn from the task table. Each instance is then joined to its starting user and
 * its type-1 tasks to fill the returned entity. Keyword, date-range, sort and paging follow. Every
 * step composes an IQueryable, so the work runs in the database when CountAsync and ToListAsync
 * execute.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Renvevio.Resources;

namespace Renvevio.Repository
{
    //Repository之中依然採用Interface的模式，以方便產生Mocking的物件作為單元測試使用
    //這樣的概念可以讓部分功能開發遇到需要先與DBA溝通討論資料庫架構或相關商業邏輯面時的彈性
    //像是你可以先使用Mocking物件，讓MVC與ApplicationService和BusinessLogic的開發可以先不用Block住
    //進度，待與DBA討論結果後，再來設計Repository的對應程式碼
    internal partial class WorkFlowRepository : RepositoryBase, IWorkFlowRepository
    {
        public async Task<PagingResult<WorkFlowInstanceEntity>> GetWorkFlowInstancePagingListAsync(WorkflowInstancePagingRequest request)
        {
            var uid = request.Uid;
            // The surrounding commas make the Contains test below match ",7," but not "17" or
            // "70"; this only works if ExecUser stores its ids wrapped in commas.
            var suid = $",{uid},";
            // Stays null when no task-based restriction applies: administrators in Doing and
            // Mission, and every Apply request.
            IQueryable<string> instanceFilter = null;
            //權限判斷，目前採用與代辦的申請項目連動，先暫用WorkFlowTaskEntity取值
            var tasks = EntityQuery<WorkFlowTaskEntity>();
            var instances = EntityQuery<WorkFlowInstanceEntity>();
            // The parse ignores case; on failure reqType holds the enum's default value, so each
            // case also checks validType rather than trusting reqType alone.
            var validType = Enum.TryParse(request.Type, true, out WorkflowReqType reqType);
            // Administrators skip the task filter in Doing and Mission, but Complete filters them
            // like anyone else.
            var isAdministrator = await CheckAdministratorPermissionAsync(uid);
            var matched = false;
            switch (reqType)
            {
                case WorkflowReqType.Doing:
                    //進行中
                    if (validType)
                    {
                        instances = instances.Where(e => e.Status == 0);
                        if (!isAdministrator)
                        {
                            // A non-administrator sees an open instance when listed as an executor
                            // of a state-0 task, or when they are the dealing user on a state-1 or
                            // state-2 task.
                            instanceFilter = tasks.Where(t =>
                                    t.ExecUser.Contains(suid) &&
                                    (t.State == 0 || (t.DealUser == uid && (t.State == 1 || t.State == 2))))
                                    .Select(t => t.InstanceId)
                                    .Distinct();
                        }
                        matched = true;
                    }
                    break;
                case WorkflowReqType.Complete:
                    //已完成
                    if (validType)
                    {
                        instances = instances.Where(e => e.Status != 0);
                        // Keeps only closed instances that have a state-3 task dealt by this user.
                        instanceFilter = tasks.Where(t =>
                                t.State == 3 &&
                                t.DealUser == uid)
                                .Select(t => t.InstanceId)
                                .Distinct();
                        matched = true;
                    }
                    break;
                case WorkflowReqType.Mission:
                    //所有待命表單（代表所有人有權限的項目）
                    if (validType)
                    {
                        if (!isAdministrator)
                        {
                            // Ids of activities whose Delete flag is set, used as a subquery
                            // inside the filter below.
                            var activityRange = EntityQuery<WorkFlowActivityEntity>().Where(e => e.Delete).Select(e => e.Id);
                            instanceFilter = tasks
                                    .Where(t => (t.CreateUser == uid && t.ActivityType == 1 && (t.State == 0 || t.State == 2))
                                    || (t.State == 3 && t.DealUser == uid && activityRange.Contains(t.ActivityId)))
                                    .Select(t => t.InstanceId)
                                    .Distinct();
                        }
                        // Mission adds no status condition, so administrators get every instance.
                        matched = true;
                    }
                    break;
                case WorkflowReqType.Apply:
                    //申請人為自己的項目
                    if (validType)
                    {
                        instances = instances.Where(e => e.StartUser == uid);
                        matched = true;
                    }
                    break;
            }

            if (!matched)
            {
                // An unmatched type returns page 1 with a zero count, whatever PageIndex was asked
                // for.
                return new PagingResult<WorkFlowInstanceEntity>(1, request.PageSize, 0, Enumerable.Empty<WorkFlowInstanceEntity>());
            }

            // 工作項目權限資料（userName）
            if (instanceFilter != null)
            {
                // Inner join on instance id; the Distinct calls above keep an instance from
                // repeating here.
                instances = instances.Join(instanceFilter, s => s.Id, i => i, (s, i) => s);
            }

            // IgnoreQueryFilters lets the starter's row join even if global filters would hide it.
            // Instances with no user row or no type-1 task drop out, and one with two type-1 tasks
            // yields two rows.
            var anonymousResult = instances
                .Join(EntityQuery<UserEntity>().IgnoreQueryFilters(), e => e.StartUser, u => u.Id, (e, u) => new { e, u })
                .Join(tasks.Where(n => n.ActivityType == 1), h => h.e.Id, t => t.InstanceId, (h, t) => new WorkFlowInstanceEntity()
                {
                    Id = h.e.Id,
                    Owner = h.e.Owner,
                    Seq = h.e.Seq,
                    Name = h.e.Name,
                    StartId = h.e.StartId,
                    StartDate = h.e.StartDate,
                    StartUser = h.e.StartUser,
                    Version = h.e.Version,
                    Creator = h.u.Name,
                    TemplateId = t.TemplateId,
                    RecordId = t.ReportId,
                    Note = t.Note,
                });
            if (!string.IsNullOrEmpty(request.Filter))
            {
                var keyWord = request.Filter;
                // Creator holds the starter's name, so the keyword also matches who started the
                // instance.
                anonymousResult = anonymousResult.Where(e => e.Name.Contains(keyWord) || e.Note.Contains(keyWord) || e.Creator.Contains(keyWord));
            }

            // Only ">=" and "<=" parameters are used, both against StartDate; each one adds its
            // own Where, so two ">=" values must both hold.
            var queryParams = _sqlTranslator.ParseQueryProperties(request.ClassFilters);
            if (queryParams.Any())
            {
                anonymousResult = queryParams.Where(e => e.OperatorString.Equals(">=", StringComparison.InvariantCultureIgnoreCase)).Aggregate(anonymousResult, (current, param) => current.Where(e => e.StartDate >= DateTime.Parse(param.Value)));
                anonymousResult = queryParams.Where(e => e.OperatorString.Equals("<=", StringComparison.InvariantCultureIgnoreCase)).Aggregate(anonymousResult, (current, param) => current.Where(e => e.StartDate <= DateTime.Parse(param.Value)));
            }
            // Default is newest start first; the text takes the form of a field and a direction
            // joined by "|".
            var sort = string.IsNullOrWhiteSpace(request.Sort)
                    ? "StartDate|desc"
                    : request.Sort;

            // The resolved mapping translates resource field names into entity properties for
            // sorting.
            anonymousResult = anonymousResult.ApplySort(sort, _mappingContainer.Resolve<WorkFlowInstanceResource, WorkFlowInstanceEntity>());

            // Counted after all filters but before Skip/Take, so this is the total number of
            // matches.
            int count = await anonymousResult.CountAsync();
            // PageIndex 3 with PageSize 20 skips 40 rows; a PageIndex of 0 or below is clamped to
            // skip 0.
            var startRow = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var workflows = await anonymousResult.Skip(startRow).Take(request.PageSize).ToListAsync();
            // The page index is echoed exactly as requested, even when it was clamped above.
            return new PagingResult<WorkFlowInstanceEntity>(request.PageIndex, request.PageSize, count, workflows);
        }
    }
}
