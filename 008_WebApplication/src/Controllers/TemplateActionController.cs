/*
 * Exposes a bearer-authenticated JSON API under api/v1/templateactions for creating, reading,
 * updating, reordering, changing the state of and deleting template actions, plus reading their
 * parameters and invoking them against records. Most write endpoints follow one path: map the
 * resource to a TemplateActionEntity, check that the target exists, ask
 * ICredentialRepository.Validate whether the calling profile may change the owning template, stage
 * the change in IActionRepository, then call SaveAsync once. Invoke instead loads the action's
 * Update and Procedure nodes in Seq order, configures a work scope with the caller's profile,
 * connection key and template sheets, and runs each node for each record until one reports an
 * error.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Resources;
using WebApplication.Filters;
using WebApplication.Models;
using System.Linq;
using System.Collections.Generic;
using System.Collections;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action needs a Bearer-authenticated caller and passes through the token and
    /// known-exception filters. Actions that cast HttpContext.User to UserPrincipal to reach
    /// Profile would throw InvalidCastException for a principal of any other type.
    /// </summary>
    [ApiController]
    [Route("api/v1/templateactions")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]    
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class TemplateActionController : Controller
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Serves template action reads and writes, system log entries and the SaveAsync call that
        /// commits them.
        /// </summary>
        private readonly IActionRepository _repository;
        /// <summary>
        /// Validate yields null when the profile may act on the given owner; any other value is a
        /// message that the actions return as a 409 Conflict.
        /// </summary>
        private readonly ICredentialRepository _credential;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public TemplateActionController(ILogger<TemplateActionController> logger,
                                        IActionRepository repository,
                                        ICredentialRepository credential,
                                        IStringLocalizer stringLocalizer,
                                        IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "CreateTemplateAction")]
        public async Task<IActionResult> CreateTemplateAction([FromBody] TemplateActionResource resource)
        {
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<TemplateActionEntity>(resource);
            // Any Id in the body is discarded so the entity is added as new. entity.Id is read
            // again after SaveAsync for the log entry, the response body and the Location route.
            entity.Id = 0;
            // Reserve is forced off because DeleteTemplateAction answers reserved actions with
            // Conflict, so this endpoint cannot create an action that delete would refuse.
            entity.Reserve = false;
                        
            // Permission is checked against the Owner taken from the request body.
            var msg = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (msg != null)
            {
                return Conflict(msg);
            }

            await _repository.AddTemplateActionAsync(entity);
            await _repository.AddSystemLog(new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.TemplateAction),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            });
            // The action and its system log entry are added first and SaveAsync is checked once
            // afterwards; a count of zero or less is reported as a server error.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.TemplateAction));
            }

            // Remapping from the entity returns the values as stored on it, including the reset Id
            // and Reserve, rather than echoing the request body.
            resource = _mapper.Map<TemplateActionResource>(entity);
            _logger.LogInformation("template actoin {id} {name} create by {uid} {username} in {solution}",
                resource.Id, resource.Name, profile.Id, profile.Name, profile.Solution);

            // Produces a 201 whose Location header is built from the GetTemplateAction route with
            // the entity's id.
            return CreatedAtRoute("GetTemplateAction", new { id = entity.Id }, resource);
        }


        [HttpGet("{id}", Name = "GetTemplateAction")]
        public async Task<IActionResult> GetTemplateAction(int id)
        {
            // Zero or negative ids are rejected before any repository lookup.
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var entity = await _repository.GetTemplateActionAsync(e => e.Id == id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateAction));
            }

            var resource = _mapper.Map<TemplateActionResource>(entity);
            return Ok(resource);
        }
        
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteTemplateAction")]
        public async Task<IActionResult> DeleteTemplateAction(int id)
        {
            // Checks run in this order: existence (NotFound), then Reserve (Conflict with the
            // action name), then the caller's credential (Conflict with the Validate message).
            var entity = await _repository.GetTemplateActionAsync(e => e.Id == id, true);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateAction));
            }

            if (entity.Reserve)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DeleteConflict, entity.Name));
            }

            var profile = ((UserPrincipal)HttpContext.User).Profile; 
            var msg = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (msg != null)
            {
                return Conflict(msg);
            }

            await _repository.DeleteTemplateActionAsync(entity);
            await _repository.AddSystemLog(new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.TemplateAction),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            });
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.TemplateAction));
            }

            _logger.LogInformation("template action {id} {name} delete by {uid} {username} in {solution}",
                entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateTemplateAction")]
        public async Task<IActionResult> UpdateTemplateAction(int id, [FromBody] TemplateActionResource resource)
        {
            // A missing body or a failed model validation ends the request before any repository
            // call.
            if (resource == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The lookup matches both the route id and the body's Owner, so an id that exists
            // under a different owner is answered with NotFound. The same Owner is then passed to
            // Validate.
            if (!await _repository.CheckConflictAsync<TemplateActionEntity>(e => e.Id == id && e.Owner == resource.Owner))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateAction));
            }

            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<TemplateActionEntity>(resource);
            // The route id overrides any Id in the body, so the update always targets the row
            // checked above.
            entity.Id = id;
            
            var msg = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (msg != null)
            {
                return Conflict(msg);
            }

            await _repository.UpdateTemplateActionAsync(entity);
            await _repository.AddSystemLog(new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.TemplateAction),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            });
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateAction));
            }

            _logger.LogInformation("template action {id} {name} update by {uid} {username} in {solution}",
                entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/seq", Name = "UpdateTemplateActionSeq")]
        public async Task<IActionResult> UpdateTemplateActionSeq(int id, [FromBody] ShortTemplateActionResource resource)
        {
            // Same id-and-owner existence check as UpdateTemplateAction; the short resource
            // carries the new Seq.
            if (!await _repository.CheckConflictAsync<TemplateActionEntity>(e => e.Id == id && e.Owner == resource.Owner))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateAction));
            }

            // The route id is copied onto the resource before mapping so the mapped entity targets
            // the row just checked.
            resource.Id = id;
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<TemplateActionEntity>(resource);

            var msg = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (msg != null)
            {
                return Conflict(msg);
            }

            // Only the sequence is updated here, and no system log entry is added, unlike the full
            // update.
            await _repository.UpdateTemplateActionSeqAsync(entity);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateAction));
            }

            _logger.LogInformation("template action {id} {name} set {seq} by {uid} {username} in {solution}",
                entity.Id, entity.Name, entity.Seq, profile.Id, profile.Name, profile.Solution);

            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/state", Name = "UpdateTemplateActionState")]
        public async Task<IActionResult> UpdateTemplateActionState(int id, [FromQuery] int state)
        {
            // The stored entity is loaded because the state arrives only as a query value, and its
            // Owner is needed for the permission check.
            var entity = await _repository.GetTemplateActionAsync(e => e.Id == id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateAction));
            }

            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var msg = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (msg != null)
            {
                return Conflict(msg);
            }

            // The state value is passed through unchanged; no range check is done in this method.
            await _repository.UpdateTemplateActionStateAsync(id, state);
            // The count returned by SaveAsync is not inspected, so the response is Ok whether or
            // not any row changed.
            await _repository.SaveAsync();

            return Ok();
        }

        [HttpGet("{id}/param", Name = "GetTemplateActionParam")]
        public async Task<IActionResult> GetTemplateActionParam(int id, 
                                                                [FromServices] ITemplateRepository template)
        {
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var action = await _repository.GetTemplateActionAsync(e => e.Id == id);
            if (action == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateAction));
            }
                  
            // Both projections limit which columns are loaded. The field projection here also
            // carries Hide and NormalizedId, which Invoke's field projection does not.
            Expression<Func<DataSheetEntity, DataSheetEntity>> projection = e => new DataSheetEntity()
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };
            Expression<Func<DataFieldEntity, DataFieldEntity>> projection2 = e => new DataFieldEntity()
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                FieldLength = e.FieldLength,
                Scale = e.Scale,
                Hide = e.Hide,
                NormalizedId = e.NormalizedId
            };
            // Loads the sheets and fields of the template that owns the action, then lets the
            // repository build the parameter result from the action and those sheets.
            var datasheets = await template.GetTemplateSheetAndFields(e => e.Owner == action.Owner, projection, projection2, true);
            var result = await _repository.GetTemplateActionParamAsync(action, datasheets);
            return Ok(result);
        }

        [HttpPost("{id}/invoke")]
        public async Task<IActionResult> Invoke(int id, 
                                                [FromQuery] int uid, 
                                                [FromQuery] int templateId, 
                                                [FromQuery] int[] records,   
                                                [FromServices]IWriteFormulaRepository formulaRepository,
                                                [FromServices]IStoredProcedureRepository procedureRepository,
                                                [FromServices]IWorkScope workScope,
                                                [FromServices]ICurrentDbConnection connection)
        {
            // The finally block disposes the work scope on every exit path, including the early
            // returns and any exception.
            try
            {  
                var profile = ((UserPrincipal)HttpContext.User).Profile;
                // The uid in the query must equal the caller's profile Id. A null records array is
                // rejected, while an empty one passes and simply runs no records.
                if(profile.Id != uid || records == null)
                {
                    return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
                }
                
                var templateAction = await _repository.GetTemplateActionAsync(e => e.Id == id);
                if (templateAction == null)
                {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateAction));
                }

                // The templateId in the query must match the action's Owner, otherwise the request
                // is a Conflict.
                if (templateAction.Owner != templateId)
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.ParameterError));
                }

                // Only positive ids are kept, and duplicates are dropped in first-seen order:
                // records [3, 0, 3, -1, 8] give 3 and 8.
                var rids = records.Where(e => e > 0).Distinct();
                
                // Only Update and Procedure nodes are executed, ordered by Seq; if none remain,
                // the method returns Ok without touching the work scope configuration.
                var nodes = templateAction.Nodes
                                 .Where(e => e.Type == (int)TemplateActionType.Update || e.Type == (int)TemplateActionType.Procedure)
                                 .OrderBy(e => e.Seq).ToList();

                if(nodes.Any())
                { 
                    string error = string.Empty;
                    // With Batch set, every filtered record is processed; otherwise only the first
                    // one is. For the ids 3 and 8, a non-batch action runs on record 3 only.
                    var range = templateAction.Batch ? rids : rids.Take(1);
                    Expression<Func<DataSheetEntity, DataSheetEntity>> projection = e => new DataSheetEntity()
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Type = e.Type,
                        TableName = e.TableName,
                        Name = e.Name
                    };
                    Expression<Func<DataFieldEntity, DataFieldEntity>> projection2 = e => new DataFieldEntity()
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        BaseType = e.BaseType,
                        FieldLength = e.FieldLength,
                        Scale = e.Scale,                       
                        Column = e.Column,
                        Name = e.Name
                    };
                    var sheets = await _repository.GetTemplateSheetAndFieldsAsync(e => e.Owner == templateId, projection, projection2);
                    var datasheets = sheets;

                    // The connection key, user context and work context are set before any node
                    // runs, so every formula or procedure executes with the caller's profile and
                    // this template's sheets.
                    workScope.DbConnection.Key = connection.Key;
                    workScope.UserContextAccessor.Config(profile);

                    // RecordId starts at 0 and is replaced with each record id in the loop below
                    // before the nodes run.
                    workScope.WorkContextProvider.Config((p) =>
                    {
                        p.DataSheets = datasheets;
                        p.TemplateId = templateId;
                        p.RecordId = 0;
                        p.ActivityId = 0;
                    });                    

                    // Loaded formula or procedure entities are cached by node index so they are
                    // fetched once per invocation, not once per record.
                    var entityCache = new Dictionary<int, object>(nodes.Count);
                    var passed = new BitArray(nodes.Count);

                    foreach(var rid in range)
                    { 
                        workScope.WorkContextProvider.RecordId = rid;
                       
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            var node = nodes[i];                            
                            // A node marked passed but with a null cached entity had a lookup that
                            // returned nothing, so it is skipped for every later record. For
                            // example, if node 1's lookup returns null while record 3 is
                            // processed, node 1 is skipped for record 8 without another fetch.
                            entityCache.TryGetValue(i, out var entity);
                            if (entity == null && passed[i])
                                continue;

                            switch (node.Type)
                            {
                                case (int)TemplateActionType.Update:
                                    {
                                        if (entity == null)
                                        {
                                            // passed is set before the fetch so that a null result
                                            // still marks the node as already looked up.
                                            passed[i] = true;
                                            entity = await formulaRepository.GetWriteFormulaEntityAsync(node.ActionId.GetValueOrDefault());
                                            entityCache[i] = entity;
                                        }

                                        // Only an entity that is a WriteFormulaEntity with State
                                        // true runs. Execution uses the IWriteFormulaRepository
                                        // resolved from the work scope's service provider, not the
                                        // injected formulaRepository, which is used only for the
                                        // lookup.
                                        if (entity is WriteFormulaEntity formula && formula.State)
                                        {
                                            error = await ((IWriteFormulaRepository)workScope.ServiceProvider.GetService(typeof(IWriteFormulaRepository)))
                                                                  .ExecuteFormulaEntityAstAsync(formula, workScope);
                                        }
                                    }
                                    break;
                                case (int)TemplateActionType.Procedure:
                                    {
                                        if (entity == null)
                                        {
                                            passed[i] = true;
                                            entity = await procedureRepository.GetStoredProcedure(node.ActionId.GetValueOrDefault());
                                            entityCache[i] = entity;
                                        }

                                        // Only an entity that is a StoredProcedureEntity with
                                        // State true runs. A disabled entity stays cached and is
                                        // skipped quietly on every record.
                                        if (entity is StoredProcedureEntity procedure && procedure.State)
                                        {
                                            error = await procedureRepository.InvokeStoredProcedureAsync(procedure, workScope);
                                        }
                                    }
                                    break;
                            }     

                            // error is non-empty only when the node just run reported a failure,
                            // since any earlier failure already returned. Nodes that did not run
                            // leave it empty.
                            if(!string.IsNullOrEmpty(error))
                            {
                                // The full request parameters, including the raw records array,
                                // and the failing node and record go to the log, while the client
                                // only receives the localized message with the node's action name.
                                _logger.LogInformation(string.Format("Invoke error of template action, " +
                                    "id={0},uid={1},templateId={2},records={3},stopped at action.id={4},action.name={5},rid={6}, error={7}",
                                    id, uid, templateId, string.Join(',', records), node.ActionId, node.ActionName, rid, error));

                                // The first failing node stops all remaining nodes and records.
                                // Work done by earlier nodes or records is not undone in this
                                // method.
                                return Conflict(_stringLocalizer.GetString(LoggingEvents.InvokeActionError, node.ActionName));
                            }
                        }            
                    }
                }

                return Ok();
            }
            finally
            {
                // The null-conditional call means a missing injected work scope does not raise a
                // second exception from inside the finally block.
                workScope?.Dispose();
            }
        }
    }
}
