/*
 * Works out which carbon-copy activities follow the current workflow activity and stores their ids
 * on the task context. It loads the outgoing directions whose next activity has the same owner and
 * the carbon-copy type. It keeps each one with a non-zero owner whose condition is blank or passes
 * CheckWorkFlowCondition. One parameterized command and one text builder are shared across all the
 * checks.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    partial class WorkFlowRepository : RepositoryBase, IWorkFlowRepository
    {
        public async Task FilterCarbonCopyAsync(WorkflowTaskContext context, UserContext profile)
        {
            var activity = context.WorkFlowActivity;

            var list = await
                   (from e in EntityQuery<WorkFlowDirectionEntity>(true)
                    where e.PrevId == activity.Id
                    join d in EntityQuery<WorkFlowActivityEntity>(false) on e.NextId equals d.Id
                    where d.Owner == activity.Owner && d.Type == (int)WorkflowActivityType.CarbonCopy
                    select new WorkFlowDirectionEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        PrevId = e.PrevId,
                        NextId = e.NextId,
                        Condition = e.Condition
                    }).ToListAsync();

            // With no matching direction it returns early, so CarbonCopys is left unchanged.
            if (!list.Any()) return;

            var flows = new List<int>();
            // The command is bound once to the report id as "rid" and is reused by every condition
            // check.
            using (var command = CurrentContext.Database.GetDbConnection().CreateCommand())
            {
                var param = command.CreateParameter();
                param.ParameterName = "rid";
                param.Value = context.WorkFlowTask.ReportId;
                param.DbType = DbType.Int32;
                param.Direction = ParameterDirection.Input;
                command.Parameters.Add(param);

                var dir = new StringBuilder(512);

                foreach (var flow in list.Where(e => e.Owner != 0))
                {
                    // The builder is cleared so each condition is built from empty text.
                    if (dir.Length > 0) dir.Clear();

                    // A blank condition counts as always met, and the short-circuit skips the
                    // database check.
                    if (string.IsNullOrWhiteSpace(flow.Condition) || await CheckWorkFlowCondition(command, dir, profile, flow, context))
                        flows.Add(flow.NextId);
                }

                context.CarbonCopys = flows;
                dir = null;
            }
        }
    }
}
