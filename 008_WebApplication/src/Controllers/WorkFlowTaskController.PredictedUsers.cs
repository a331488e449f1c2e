/*
 * Works out which user ids should be predicted as executors of a workflow activity, with the
 * activity's ExecRightType choosing the source. The sources are nominated candidates from the
 * request, the instance's initiator, the current task's handler, user values read from named form
 * fields, or a role lookup. The current task, request, form data and data sheets come from the
 * shared lazily held context, and repository calls supply the initiator's task and any user
 * lookups. Whatever the source, the result is a list of distinct ids, empty when nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    public partial class WorkFlowTaskController : Controller
    {
        private async Task<List<int>> GetPridictUser(WorkFlowActivityEntity activity, UserContext profile)
        {
            // Ids from whichever case runs collect here and are only deduplicated at the final
            // return.
            var users = new List<int>();
            var context = _lazyContext.Value;
            var currentTask = context.WorkFlowTask;
            switch ((WorkFlowExecutorType) activity.ExecRightType)
            {
                // None leaves the list empty, so the caller gets no predicted users.
                case WorkFlowExecutorType.None:
                    break;
                case WorkFlowExecutorType.Nominee:
                {
                    // Candidates are taken only when the activity Type is not 4 and the request
                    // carries a non-empty candidate list.
                    if (activity.Type != 4
                        && context.Request?.Candidate != null 
                        && context.Request.Candidate.Any())
                        users.AddRange(context.Request.Candidate.Distinct());
                    break;
                }
                case WorkFlowExecutorType.Initiator:
                {
                    // A task with an empty PrevId has no predecessor, so its DealUser is the
                    // initiator; otherwise the instance's task with an empty PrevId is looked up
                    // and its DealUser used.
                    if (string.IsNullOrEmpty(currentTask.PrevId))
                        users.Add(currentTask.DealUser);
                    else
                    {
                        var entity = await _repository.GetEntityAsync<WorkFlowTaskEntity>(e =>
                            e.InstanceId == currentTask.InstanceId && string.IsNullOrEmpty(e.PrevId));
                        users.Add(entity.DealUser);
                    }
                        
                    break;
                }
                case WorkFlowExecutorType.Informant:
                {
                    // Informant predicts the handler of the current task itself.
                    users.Add(currentTask.DealUser);
                    break;
                }
                case WorkFlowExecutorType.CurrentTemplate:
                {
                    var formData = context.FormInput;
                    // Here RoleId holds comma-separated field names; empty entries are dropped, so
                    // "A,,B" gives two names.
                    var fields = activity.RoleId.Split(',', StringSplitOptions.RemoveEmptyEntries);

                    // Without form data or any field name there is nothing to read, so no users
                    // are predicted.
                    if (formData == null || !fields.Any())
                        break;

                    var fieldValues = new List<string>();
                    foreach (var sheet in context.DataSheets)
                    {
                        // Each data sheet is matched to a form table by TableName, and sheets
                        // whose table is missing or has no rows are skipped.
                        var table = formData.Tables[sheet.TableName];
                        if (table == null || table.Rows.Count <= 0)
                            continue;

                        var fs = sheet.Children.Where(e => fields.Contains(e.Name)).ToList();
                        var columns = fs.Select(e => e.Column).ToList();
                        if (columns.Any())
                            fieldValues.AddRange(table.Rows.Cast<DataRow>()
                                .Where(row => row.RowState != DataRowState.Deleted)
                                .SelectMany(row => columns, (row, column) => row[column].ToString()));
                    }

                    // Empty cells, including DBNull values that become empty strings, are dropped,
                    // and the repository is only called when a value is left.
                    fieldValues.RemoveAll(string.IsNullOrEmpty);
                    if (fieldValues.Any())
                        users.AddRange(
                            await _repository.GetWorkFlowLimitedUser(fieldValues)
                        );
                    break;
                }
                case WorkFlowExecutorType.Role:
                {
                    // Role lookup passes RoleId, OrgType and the caller's DeptId to the
                    // repository.
                    users.AddRange(
                        await _repository.GetWorkFlowLimitedUser(activity.RoleId, activity.OrgType, profile.DeptId)
                    );
                    break;
                }
            }

            // The HashSet removes duplicates across all sources, e.g. [3, 3, 5] becomes [3, 5].
            return new HashSet<int>(users).ToList();
        }
    }
}
