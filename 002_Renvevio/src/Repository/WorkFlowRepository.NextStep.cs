/*
 * Works out which workflow activity a task moves to next and writes its id into the request.
 * Outgoing directions of the current activity are loaded, and each direction's condition is
 * checked through CheckWorkFlowCondition using one shared command and buffer. The chosen target
 * id, or 0, goes into context.Request.NextId.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Zennemex.Renvevio;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    internal partial class WorkFlowRepository : RepositoryBase, IWorkFlowRepository
    {
        /// <summary>
        /// With unique set, exactly one direction may pass; otherwise the first passing direction
        /// in query order wins.
        /// </summary>
        private async Task RouteToNext(WorkflowTaskContext context, UserContext profile, bool unique = true)
        {
            var task = context.WorkFlowTask;
            var activity = context.WorkFlowActivity;

            //route 계산;
            if (task.ActivityType != FlowActivityTypes.Decision && task.ActivityType != FlowActivityTypes.Return)
            {
                // Keeps directions leaving the current activity whose target has the same Owner
                // and is not a Join activity.
                var join = from d in EntityQuery<WorkFlowDirectionEntity>(true).Where(e => e.PrevId == activity.Id)
                    join e in EntityQuery<WorkFlowActivityEntity>(false)
                        on d.NextId equals e.Id
                    where e.Owner == activity.Owner && e.Type != FlowActivityTypes.Join
                    select new WorkFlowDirectionEntity
                    {
                        Id = d.Id, Owner = d.Owner, PrevId = d.PrevId, NextId = d.NextId,
                        Condition = d.Condition
                    };

                var sql = await join.ToListAsync();


                // One command serves every condition check, so the report id parameter is bound
                // once before the loop.
                using var command = CurrentContext.Database.GetDbConnection().CreateCommand();

                var rid = command.CreateParameter();
                rid.ParameterName = "rid";
                rid.Value = context.WorkFlowTask.ReportId;
                rid.DbType = DbType.Int32;
                rid.Direction = ParameterDirection.Input;
                command.Parameters.Add(rid);


                int Next = 0;
                var sb = new StringBuilder(512);

                foreach (var flow in sql)
                {
                    if (sb.Length > 0)
                        sb.Clear();
                    // A direction with a blank condition passes without evaluation.
                    bool pass = true;
                    if (!string.IsNullOrWhiteSpace(flow.Condition))
                        pass = await CheckWorkFlowCondition(command, sb, profile, flow, context);

                    if (pass)
                    {
                        if (!unique)
                        {
                            Next = flow.NextId;
                            break;
                        }
                        else
                        {
                            // Example: directions to 5 and 8 both pass, so Next becomes 5, then
                            // resets to 0 and the loop stops.
                            if (Next == 0)
                                Next = flow.NextId;
                            else
                            {
                                Next = 0;
                                break;
                            }
                        }
                    }
                }

                // 0 means no passing direction, or more than one under unique; Decision and Return
                // tasks never reach this assignment.
                context.Request.NextId = Next;
                sb = null;
            }
        }
    }
}
