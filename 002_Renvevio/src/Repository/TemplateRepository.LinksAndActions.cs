/*
 * Reads a template's hyperlinks and actions for display. When a positive user id is given, it
 * narrows the results to what that user may see or run. Links are limited to templates that one of
 * the user's permissions can view. Actions are pruned node by node: each node's source record must
 * exist and, for most node kinds, carry bit 256 in its timing flags. Actions left with no usable
 * nodes are then dropped.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Linq;
using Renvevio.Interfaces;
using Renvevio.DomainModels;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
		/// <summary>
		/// 模板超链接查询
		/// </summary>
        public async Task<IList<TemplateHyperLinkEntity>> GetTemplateLinkAsync(int uid, Expression<System.Func<TemplateHyperLinkEntity, bool>> predicate)
        {
            // The caller's predicate is applied first; with uid of zero or less it is the only
            // filter and TemplateName stays unset.
            var queryable = CurrentContext.Set<TemplateHyperLinkEntity>().AsNoTracking().Where(predicate);

            // limit collects template ids the user can view through a permission whose View value
            // lies in 1..7.
            if (uid > 0)
            {
                //获取当前人员所属组权限
                var limit = CurrentContext.Set<UserPermissionEntity>().Where(e => e.UserId == uid).Join(CurrentContext.Set<TemplatePermissionEntity>().Where(e => e.View > 0 && e.View <= 7), p => p.PermissionId, t => t.PermissionId, (p, t) => t.TemplateId);
                // The join with TemplateEntity fills TemplateName, so a link whose template row is
                // missing drops out of the result.
                queryable = queryable
                    .Where(e => limit.Distinct().Contains(e.TemplateId))
                    .Join(CurrentContext.Set<TemplateEntity>(), e => e.TemplateId, t => t.Id, (e, t) => new TemplateHyperLinkEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        State = e.State,
                        Name = e.Name,
                        Alias = e.Alias,
                        Seq = e.Seq,
                        TemplateId = e.TemplateId,
                        TemplateName = t.Name,
                        FromSheet = e.FromSheet,
                        FromField = e.FromField,
                        TargetMode = e.TargetMode,
                        TimingType = e.TimingType,
                        PreviewField = e.PreviewField,
                        ExecExpression = e.ExecExpression,
                        ExecParam = e.ExecParam
                    });
            }

            // Sorting by Owner then Seq keeps each template's links together and in display order.
            return await queryable.OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
        }
        public async Task<IList<TemplateActionEntity>> GetTemplateActionAsync(int uid, Expression<System.Func<TemplateActionEntity, bool>> predicate)
        {
            // For a user request only actions whose State is true are kept.
            var queryable = CurrentContext.Set<TemplateActionEntity>().AsNoTracking().Where(predicate);
            if (uid > 0) queryable = queryable.Where(e => e.State);

            queryable = queryable.Include(e => e.Nodes);
            var data = await queryable.OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
            // Include loads the nodes without order, so each action's Nodes list is sorted by Seq
            // in memory.
            data.ForEach(e => { e.Nodes = e.Nodes.OrderBy(n => n.Seq).ToList(); });

            if (uid > 0 && data.Any())
            {
                // The template id is taken from the first action's Owner and used for the reserve
                // check below.
                int templateId = data.First().Owner;
                var reserveItem = data.FirstOrDefault(e => e.Reserve);
                if (reserveItem != null)
                {
                    // The reserve action survives only if this template has an active query
                    // formula with bit 256 set. For example, ApplyTime 257 & 256 gives 256 and
                    // keeps it; ApplyTime 1 gives 0 and removes it.
                    bool isReserveQuery = await CurrentContext.Set<QueryFormulaEntity>()
                        .AnyAsync(e => e.Owner == templateId && e.State && (e.ApplyTime & 256) != 0);
                    if (!isReserveQuery) data.Remove(reserveItem);
                }

                // Node types 1, 2, 3 and 5 are checked against their source tables; nodes of any
                // other type are never marked and always stay.
                var nodes = data.SelectMany(e => e.Nodes).ToList();
                var queryNodes = nodes.Where(e => e.Type == 1).ToList();
                var updateNodes = nodes.Where(e => e.Type == 2).ToList();
                var procedureNodes = nodes.Where(e => e.Type == 3).ToList();
                var connectNodes = nodes.Where(e => e.Type == 5).ToList();

                var limit = queryNodes.Select(a => a.ActionId).ToList();
                if (limit.Any())
                {
                    var enableQueryNodes = await CurrentContext.Set<QueryFormulaEntity>().Where(e => limit.Contains(e.Id) && (e.ApplyTime & 256) != 0).Select(e => e.Id).ToListAsync();
                    // All is used only to visit every node; it sets RowState to 8 on each
                    // unmatched node. A null ActionId becomes 0 here.
                    queryNodes.Where(e => !enableQueryNodes.Contains(e.ActionId.GetValueOrDefault())).All(e => { e.RowState = 8; return true; });
                }

                limit = updateNodes.Select(a => a.ActionId).ToList();
                if (limit.Any())
                {
                    var enableUpdateNodes = await CurrentContext.Set<WriteFormulaEntity>().Where(e => limit.Contains(e.Id) && (e.ApplyTime & 256) != 0).Select(e => e.Id).ToListAsync();
                    updateNodes.Where(e => !enableUpdateNodes.Contains(e.ActionId.GetValueOrDefault())).All(e => { e.RowState = 8; return true; });
                }

                limit = procedureNodes.Select(a => a.ActionId).ToList();
                if (limit.Any())
                {
                    // Stored procedures test bit 256 of Timing rather than ApplyTime.
                    var enableProcNodes = await CurrentContext.Set<StoredProcedureEntity>().Where(e => limit.Contains(e.Id) && (e.Timing & 256) != 0).Select(e => e.Id).ToListAsync();
                    procedureNodes.Where(e => !enableProcNodes.Contains(e.ActionId.GetValueOrDefault())).All(e => { e.RowState = 8; return true; });
                }

                limit = connectNodes.Select(a => a.ActionId).ToList();
                if (limit.Any())
                {
                    // A connect node only needs its connect record to exist; no flag is tested.
                    var enableConnectNodes = await CurrentContext.Set<TemplateConnectEntity>().Where(e => limit.Contains(e.Id)).Select(e => e.Id).ToListAsync();
                    connectNodes.Where(e => !enableConnectNodes.Contains(e.ActionId.GetValueOrDefault())).All(e => { e.RowState = 8; return true; });
                }

                // Reserve actions keep all their nodes. Other actions lose the nodes marked 8 and
                // are removed when none are left. The i-- after RemoveAt keeps the loop from
                // skipping the next item.
                for (int i = 0; i < data.Count; i++)
                {
                    var item = data.ElementAt(i);
                    if (item.Reserve) continue;

                    var actions = item.Nodes;
                    item.Nodes = actions.Where(e => e.RowState != 8).ToList();
                    if (!item.Nodes.Any()) { data.RemoveAt(i); i--; }
                }
            }
            return data;
        }
    }
}
