/*
 * Exposes a bearer-protected REST API for warning definitions: list, fetch, create, update, patch,
 * reorder, delete, validate, run, and read or export their query output. Each write follows the
 * same chain: map the resource to a WarningEntity, check existence or name clash, run
 * ParseEntityAsync and then CheckWarningEntityAstCommandAsync, change the entity through the
 * repository, add a system log, and commit with SaveAsync. Create, delete and full update then
 * adjust a Quartz job whose key is the warning id in the "WarningJob" group. The output endpoints
 * decompress only the output part of the stored expression and either serialize the DataTable as
 * JSON or write it to an Excel workbook.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Zennemex.Renvevio.Sql.Ast;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using WebApplication.Models;
using WebApplication.Filters;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using Newtonsoft.Json;
using OfficeOpenXml;
using Quartz;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action needs a Bearer-authenticated caller, and all pass through the token and
    /// known-exception filters; actions that change definitions also carry DesignerFilterAttribute.
    /// </summary>
    [Route("api/v1/warnings")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class WarningController : Controller
    {
        /// <summary>
        /// The four dependencies are injected once per controller instance and never reassigned, so
        /// every action shares the same repository unit of work up to SaveAsync.
        /// </summary>
        private readonly ILogger _logger;

        private readonly IWarningRepository _repository;

        private readonly IMapper _mapper;

        private readonly IStringLocalizer _stringLocalizer;

        public WarningController(ILogger<WarningController> logger, IWarningRepository repository, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// 取得起聲通知清單
        /// 驗證條件 : 
        /// <response code="200">成功取得起聲通知清單</response>
        /// <response code="400">傳遞參數錯誤</response>
        /// /// <response code="401">使用者驗證失敗</response>
        [HttpGet]
        public async Task<IActionResult> GetWarningList([FromQuery]WarningPagingRequest request)
        {
            // A null request or failed model binding returns 400 before any repository call.
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            var result = await _repository.GetWarningList(request);
            var resources = _mapper.Map<IList<ShortWarningResource>>(result);
            // AddXPagination receives the repository result and writes it to the response headers,
            // so the body holds only the mapped ShortWarningResource list.
            Response.Headers.AddXPagination(result);

            return Ok(resources);
        }

        /// 取得起聲通知
        /// 驗證條件 : 表單
        /// <response code="200">成功取得起聲通知</response>
        /// <response code="400">傳遞參數錯誤</response>
        /// /// <response code="401">使用者驗證失敗</response>
        /// <response code="404">找不到起聲通知</response>
        [HttpGet("{id}", Name = "GetWarning")]
        public async Task<IActionResult> GetWarning(int id, [FromServices]IExpressionTreeReverseTranslator translator)
        {
            // Zero and negative ids are rejected as bad parameters rather than reported as not
            // found.
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // CheckConflictAsync is used here as an existence test: false means no row has this
            // id, giving 404 before GetWarning is called.
            Expression<Func<WarningEntity, bool>> expression = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(expression))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Warning));
            }
            var entity = await _repository.GetWarning(id);
            // A stored AstQuery means the definition was saved in compressed form, so all
            // expression parts are decompressed and then turned back into editable form by the
            // injected translator; otherwise the entity only gets its output fields formatted.
            if (entity.AstQuery != null)
            {
                await _repository.DecompressEntityAsync(entity, (int)ExpressionPart.All);
                await _repository.ReverseWarningEntityAsync(entity, translator);
            }
            else
            {
                _repository.FormatEntityOutput(entity);
            }

            var resource = _mapper.Map<WarningResource>(entity);
            return Ok(resource);
        }

        /// 新增起聲通知
        /// 驗證條件 : 起聲通知表單後端驗證
        /// <response code="201">成功新增起聲通知</response>
        /// <response code="400">傳遞參數錯誤</response>
        /// /// <response code="401">使用者驗證失敗</response>
        /// <response code="403">權限不足</response>
        /// <response code="409">錯誤的表單</response>
        /// <response code="500">起聲通知新增失敗</response>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "AddWarning")]
        public async Task<IActionResult> AddWarning([FromBody]WarningResource warningResource, [FromServices]ICurrentScheduler current, [FromServices]ICurrentDbConnection connection)
        {
            // The cast requires HttpContext.User to be a UserPrincipal; any other principal type
            // throws InvalidCastException instead of returning an HTTP error.
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<WarningEntity>(warningResource);
            // The id is forced to 0 so the repository treats the entity as new, whatever id the
            // client sent.
            entity.Id = 0;
            entity.Creator = profile.Id;
            entity.CreateDate = DateTime.Now;

            // An empty cron expression gets a fixed default, because the Quartz trigger built
            // later needs a schedule string.
            if (string.IsNullOrEmpty(entity.CronExpression))
            {
                entity.CronExpression = "0 0 0/0 * * ? ";
            }
            // A warning with no receiver is refused with 409 before any database work.
            if (string.IsNullOrEmpty(entity.Receiver))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.WarningNotReceiver));
            }

            // With entity.Id equal to 0, the filter matches any existing warning with the same
            // name, so a second warning named "A" is refused with 409.
            Expression<Func<WarningEntity, bool>> expression = e => e.Id != entity.Id && e.Name == entity.Name;
            if (entity.Id == 0 && await _repository.CheckConflictAsync(expression))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Warning));
            }

            // Parsing runs before the AST command check; a non-blank message from either step is
            // returned as the 409 body and nothing is stored.
            var message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(message))
            {
                return Conflict(message);
            }

            message = await _repository.CheckWarningEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrWhiteSpace(message))
            {
                return Conflict(message);
            }

            await _repository.AddWarning(entity);

            // Compression runs after AddWarning and before SaveAsync, so the compressed form is
            // what gets committed with the system log.
            await _repository.CompressEntityAsync(entity);
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Warning),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            var result = await _repository.SaveAsync();
            // SaveAsync returning 0 or less is treated as a failed insert, and in that case no job
            // is scheduled.
            if (result <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Warning));
            }

            var resource = _mapper.Map<WarningResource>(entity);

            _logger.LogInformation("Warning {id} {name} create by {uid} {username} in {solution}", resource.Id, resource.Name, profile.Id, profile.Name, profile.Solution);

            // The job key is the new id as text in group "WarningJob"; DeleteWarning and
            // UpdateWarning rebuild the same key to find this job's trigger.
            var jobkey = new JobKey(entity.Id.ToString(), "WarningJob");
            // A leftover job under the same key is removed first, because Quartz ScheduleJob
            // rejects a job whose key already exists.
            if (await current.SolutionInstance.CheckExists(jobkey))
            {
                await current.SolutionInstance.DeleteJob(jobkey);
            }

            // The job stores the current connection key under "key" in its JobDataMap, so the
            // WarningJob run can reach the same database as this request.
            IJobDetail job = JobBuilder
                .Create<WarningJob>()
                .WithIdentity(jobkey)
                .UsingJobData("key", connection.Key)
                .Build();

            // The trigger takes the job key's name and group, so TriggerKey(id, "WarningJob")
            // later resolves to this trigger.
            ITrigger trigger = TriggerBuilder.Create()
              .WithIdentity(jobkey.Name, jobkey.Group)
              .WithCronSchedule(entity.CronExpression)
              .Build();

            await current.SolutionInstance.ScheduleJob(job, trigger);

            // The 201 response points to the GetWarning route with the new id and returns the
            // mapped resource as its body.
            return CreatedAtRoute("GetWarning", new { id = entity.Id, }, resource);
        }

        /// 刪除起聲通知
        /// 驗證條件 : 表單
        /// <response code="204">成功刪除起聲通知</response>
        /// <response code="500">起聲通知刪除失敗</response>
        /// <response code="404">找不到嘗試刪除的起聲通知</response>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteWarning(int id, [FromServices]ICurrentScheduler current)
        {
            // The existence check gives 404 for unknown ids before the entity is loaded untracked
            // for deletion.
            Expression<Func<WarningEntity, bool>> expression = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(expression))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Warning));
            }

            var entity = await _repository.GetWarning(id, tracking: false);
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            await _repository.DeleteWarning(entity);

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Warning),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            // The delete and its log entry are committed together, and a result of 0 or less
            // returns 500.
            var result = await _repository.SaveAsync();
            if (result <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Warning));
            }

            // The Quartz trigger is removed only after a successful commit, so a failed delete
            // leaves the schedule in place.
            await current.SolutionInstance.UnscheduleJob(new TriggerKey(id.ToString(), "WarningJob"));

            _logger.LogInformation("Warning {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        /// 完整更新起聲通知
        /// 驗證條件 : 起聲通知表單後端驗證
        /// <response code="204">成功更新起聲通知</response>
        /// <response code="400">傳遞參數錯誤</response>
        /// /// <response code="401">使用者驗證失敗</response>
        /// <response code="403">權限不足</response>
        /// <response code="409">起聲通知表單的驗證失敗</response>
        /// <response code="500">起聲通知更新失敗</response>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateWarning(int id, [FromBody]WarningResource warningResource, [FromServices]ICurrentScheduler current)
        {
            // Unlike AddWarning, this action rejects a null body or invalid model state with 400
            // before mapping.
            if (warningResource == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            // The existence and name checks below use the Id carried in the mapped body, and the
            // route id is not used in them.
            var entity = _mapper.Map<WarningEntity>(warningResource);
            Expression<Func<WarningEntity, bool>> expression = e => e.Id == entity.Id;
            if (!await _repository.CheckConflictAsync(expression))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Warning));
            }

            // The name clash check leaves out the warning itself, so saving with an unchanged name
            // passes, while taking another warning's name returns 409.
            expression = e => e.Id != entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(expression))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Warning));
            }

            var message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(message))
            {
                return Conflict(message);
            }

            message = await _repository.CheckWarningEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrWhiteSpace(message))
            {
                return Conflict(message);
            }

            await _repository.UpdateWarning(entity);

            // Compression happens before SaveAsync, as in AddWarning, so the stored definition
            // stays in compressed form.
            await _repository.CompressEntityAsync(entity);
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Warning),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            var result = await _repository.SaveAsync();
            if (result <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Warning));
            }

            // Only an existing trigger is rescheduled; if no trigger exists under this id, the
            // update is saved but no job is created.
            var trigger = await current.SolutionInstance.GetTrigger(new TriggerKey(entity.Id.ToString(), "WarningJob"));
            if (trigger != null)
            {
                // GetTriggerBuilder keeps the trigger's identity, so RescheduleJob replaces it
                // under the same key with the new cron schedule.
                var triggerBuilder = trigger.GetTriggerBuilder()
                    .WithCronSchedule(entity.CronExpression)
                    .Build();
                await current.SolutionInstance.RescheduleJob(trigger.Key, triggerBuilder);
            }

            _logger.LogInformation("Warning {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        /// 檢查查詢語法
        /// 驗證條件 : 表單
        /// <response code="200">成功檢查</response>
        /// <response code="400">傳遞參數錯誤</response>
        /// /// <response code="401">使用者驗證失敗</response>
        /// <response code="403">權限不足</response>
        /// <response code="409">檢查查詢語法的驗證失敗</response>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/check")]
        public async Task<IActionResult> CheckSqlCommand(int id, [FromBody]WarningResource warningResource)
        {
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<WarningEntity>(warningResource);
            // int.MaxValue is used as a placeholder id so that sources and relations have an owner
            // during validation; the entity is never saved.
            entity.Id = int.MaxValue;
            foreach (WarningSourceEntity source in entity.Sources)
            {
                source.Owner = entity.Id;
            }
            // Relations are numbered by position, so three relations get ids 0, 1 and 2, each
            // owned by int.MaxValue.
            for (int i = 0; i < entity.Relations.Count; i++)
            {
                var relation = entity.Relations[i];
                relation.Id = i;
                relation.Owner = entity.Id;
            }
            string message;

            // Validation uses the same two steps and the same 409-with-message rule as add and
            // update, and a clean result returns a bare 200.
            message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(message))
            {
                return Conflict(message);
            }

            message = await _repository.CheckWarningEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrWhiteSpace(message))
            {
                return Conflict(message);
            }

            return Ok();
        }

        /// 取得資料報表
        /// 驗證條件 : 表單
        /// <response code="200">成功檢查</response>
        /// <response code="400">傳遞參數錯誤</response>
        /// /// <response code="401">使用者驗證失敗</response>
        /// <response code="403">權限不足</response>
        /// <response code="404">取得資料報表的驗證失敗</response>
        [HttpGet("{id}/output")]
        public async Task<IActionResult> GetWarningOutPut(int id, [FromQuery]WarningPagingRequest request)
        {
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = await _repository.GetWarning(id);

            // A missing warning returns 404 with no localized message, unlike the other actions.
            if (entity == null)
            {
                return NotFound();
            }

            DataTable dataTable;
            if (entity.AstQuery != null)
            {
                // Only the output part of the stored expression is decompressed, since this action
                // reads data and does not return the definition.
                await _repository.DecompressEntityAsync(entity, (int)ExpressionPart.Output);
            }
            // The query runs only when the package holds a SqlStatement; in every other case an
            // empty DataTable is serialized.
            if (entity.AstPackage().Query is SqlStatement)
            {
                dataTable = await _repository.GetWarningEntityAstOutputAsync(entity, request, profile);
            }
            else
            {
                dataTable = new DataTable();
            }

            // Newtonsoft writes the DataTable as an array of row objects, and DateFormatString
            // overrides the ISO setting, so date values appear as "yyyy/MM/dd HH:mm" with a
            // 24-hour clock.
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd HH:mm"
            };
            // The JSON is built by hand and returned through Content, so the content type is set
            // explicitly to JSON in UTF-8.
            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(JsonConvert.SerializeObject(dataTable, settings));
        }

        /// 修改定義檔序號
        /// 驗證條件 : 
        /// <response code="200">成功修改定義檔序號</response>
        /// <response code="400">傳遞參數錯誤</response>
        /// /// <response code="401">使用者驗證失敗</response>
        /// <response code="403">權限不足</response>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/seq")]
        public async Task<IActionResult> UpdateWarningSeq(int id, [FromBody]WarningUpdateResource request)
        {
            Expression<Func<WarningEntity, bool>> expression = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(expression))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Warning));
            }

            var profile = ((UserPrincipal)HttpContext.User).Profile;
            // The route id overwrites any id in the body, so the mapped entity always targets the
            // warning that passed the existence check.
            request.Id = id;
            var entity = _mapper.Map<WarningEntity>(request);
            await _repository.UpdateWarningSeq(entity);

            var result = await _repository.SaveAsync();
            if (result <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Warning));
            }

            _logger.LogInformation("Warning {id} {name} update Seq {seq} by {uid} {username} in {solution}", entity.Id, entity.Name, request.Seq, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        /// 狀態更新起聲名單
        /// 驗證條件 : 定義名單表單後端驗證
        /// <response code="204">成功更新定義名單</response>
        /// <response code="404">找不到定義名單</response>
        /// <response code="409">定義名單表單的驗證失敗</response>
        /// <response code="500">起聲名單更新失敗</response>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}", Name = "PatchUpdateWarning")]
        public async Task<IActionResult> PatchUpdateWarning(int id, [FromBody]JsonPatchDocument<WarningUpdateResource> patchdoc)
        {
            if (patchdoc == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The warning is loaded untracked; a null result falls through to the 404 at the end.
            if (await _repository.GetWarning(id, tracking: false) is WarningEntity ConstraintEntity)
            {
                // The patch is applied to a WarningUpdateResource, not to the entity, so only
                // fields on that resource can be changed; the result is then mapped back onto the
                // loaded entity.
                var resource = _mapper.Map<WarningUpdateResource>(ConstraintEntity);
                patchdoc.ApplyTo(resource);
                _mapper.Map(resource, ConstraintEntity);

                // The name clash check runs after patching, so a patch that renames to an existing
                // name returns 409.
                Expression<Func<WarningEntity, bool>> expression = e => e.Id != ConstraintEntity.Id && e.Name == ConstraintEntity.Name;
                if (await _repository.CheckConflictAsync(expression))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Warning));
                }

                await _repository.PatchWarning(ConstraintEntity);
                var profile = ((UserPrincipal)HttpContext.User).Profile;
                // The log description records the entity's State after the patch is applied.
                var log = new LogEntity
                {
                    Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Warning),
                    Description = string.Format("state change to {0}", ConstraintEntity.State),
                    ObjectId = ConstraintEntity.Id,
                    ObjectName = ConstraintEntity.Name
                };
                await _repository.AddSystemLog(log);
                var result = await _repository.SaveAsync();
                if (result <= 0)
                {
                    return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Warning));
                }
                return NoContent();
            }

            return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Warning));
        }

        [HttpPost("{id}/invoke")]
        public async Task<IActionResult> InvokeWarning(int id)
        {
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            // Running a warning requires only the existence check and a successful parse; no
            // designer filter applies to this action.
            Expression<Func<WarningEntity, bool>> expression = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(expression))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Warning));
            }

            var entity = await _repository.GetWarning(id);

            var message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrEmpty(message))
            {
                return Conflict(message);
            }
            // The result of SaveAsync is ignored here, so once parsing succeeds the action returns
            // 204.
            await _repository.InvokeWarningExpressionAsync(entity, profile);
            await _repository.SaveAsync();

            return NoContent();
        }


        /// 報表匯出
        /// 取資料 : http://api-url/api/v1/warnings/{Id}/output
        /// <response code="200">成功匯出報表</response>
        /// <response code="400">傳遞參數錯誤</response>
        /// /// <response code="401">使用者驗證失敗</response>
        /// <response code="403">權限不足</response>
        /// <response code="404">成功匯出報表的驗證失敗</response>
        [HttpGet("{id}/export")]
        public async Task<IActionResult> ExportWarningData(int id, [FromQuery]WarningPagingRequest request)
        {
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = await _repository.GetWarning(id);

            if (entity == null)
            {
                return NotFound();
            }

            DataTable dataTable;
            // Loading and querying match GetWarningOutPut step for step; only the response format
            // differs.
            if (entity.AstQuery != null)
            {
                await _repository.DecompressEntityAsync(entity, (int)ExpressionPart.Output);
            }
            if (entity.AstPackage().Query is SqlStatement)
            {
                dataTable = await _repository.GetWarningEntityAstOutputAsync(entity, request, profile);
            }
            else
            {
                dataTable = new DataTable();
            }

            return ExcelExportDataForm(entity, dataTable);
        }

        /// <summary>
        /// Builds a single-sheet workbook named after the warning, with headers in row 1 and data
        /// from row 2, and returns it as an xlsx download.
        /// </summary>
        private FileStreamResult ExcelExportDataForm(WarningEntity entity, DataTable dataTable)
        {
            using (var excelPackage = new ExcelPackage())
            {
                var column = 1;
                var worksheet = excelPackage.Workbook.Worksheets.Add(entity.Name);
                // Columns follow the order of entity.Columns, and fields missing from the
                // DataTable are skipped without leaving a gap: with fields A, B and C where B is
                // absent, A goes to sheet column 1 and C to column 2.
                foreach (var field in entity.Columns)
                {
                    var name = field.FieldName;
                    var gotcolumn = dataTable.Columns[field.FieldName];
                    if (gotcolumn != null)
                    {
                        var row = 1;

                        worksheet.Cells[row, column].Value = name;
                        foreach (DataRow gotrow in dataTable.Rows)
                        {
                            row += 1;
                            worksheet.Cells[row, column].Value = gotrow[gotcolumn.ColumnName];
                        }

                        // The row counter ends at 1 when the table has no rows, so the datetime
                        // format is set only on columns that received at least one data row.
                        if (row >= 2 && field.FieldType == (int)DataFieldType.Datetime)
                        {
                            worksheet.Column(column).Style.Numberformat.Format = "yyyy/MM/dd hh:mm";
                        }

                        column += 1;
                    }
                }

                // Dimension is null on a sheet with no cells, which happens when no field matched,
                // so AutoFit runs only when something was written.
                if (worksheet.Dimension != null)
                {
                    worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();
                }
                // The stream is left undisposed because FileStreamResult disposes it after writing
                // the response; it is rewound so the download starts at the first byte.
                var stream = new MemoryStream();
                excelPackage.SaveAs(stream);
                stream.Seek(0, SeekOrigin.Begin);

                // The file name joins the warning name with the current local time down to the
                // second, so repeated exports get different names.
                return File(stream, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", string.Format("Warning_{0}_{1:yyyyMMddHHmmss}.xlsx", entity.Name, DateTime.Now));
            }
        }
    }
}
