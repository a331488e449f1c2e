/*
 * Admin HTTP API that reports host details, sets up the admin account and manages stored projects
 * through the injected project manager. Project-changing actions look up a project by id, check
 * its state and flags, inject it into a DI scope's current-connection service, then call the
 * manager's factories. Add, upgrade and start build a chain of task continuations and return
 * before it finishes. That chain moves the project through transitional states, runs the upgrade
 * or initialize, post-initialize and scheduler-start steps in that order, and disposes the scope
 * at the end.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebApplication.Controllers.Admin
{
    /// <summary>
    /// Four filters run in their given Order, 1 to 4, and every action also needs a caller
    /// authenticated by the Bearer scheme.
    /// </summary>
    [ApiController]
    [ProducesAttribute("application/json")]
    [TypeFilter(typeof(Filters.TokenFilterAttribute), Order = 1, IsReusable = true)]
    [TypeFilter(typeof(Filters.ConsoleFilterAttribute), Order = 2, IsReusable = true)]
    [TypeFilter(typeof(Filters.ClientIpCheckFilterAttribute), Order = 3, IsReusable = true)]
    [TypeFilter(typeof(Filters.KnownExceptionFilterAttribute), Order = 4, IsReusable = true)]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Route("api/v1/admin/solutions")]
    public class SolutionManageController : Controller
    {
        /// <summary>
        /// Resolves the error messages that are returned in the Conflict, BadRequest and NotFound
        /// responses.
        /// </summary>
        private readonly Renvevio.Interfaces.IStringLocalizer _localizer;
        /// <summary>
        /// Holds the project collection and every lifecycle operation. It is queried with LINQ
        /// (Skip, Any, FirstOrDefault) and is also called to create, add, update, move and reset
        /// projects.
        /// </summary>
        private readonly Renvevio.Interfaces.IProjectManager _projectManager;
        public SolutionManageController(
            Renvevio.Interfaces.IStringLocalizer localizer,
            Renvevio.Interfaces.IProjectManager projectManager)
        {
            _localizer = localizer;
            _projectManager = projectManager;
        }

        /// <summary>
        /// The leading slash makes this route absolute, so it ignores the controller's
        /// "api/v1/admin/solutions" prefix.
        /// </summary>
        [Route("/api/v1/admin/summary")]
        [HttpGet]
        public IActionResult ServerSummary([FromServices] Renvevio.Interfaces.IAbstractPlatformFactory factory)
        {
            JObject json = new JObject();
            // OSVersion.Platform is sent as its numeric enum value, not as its name.
            json["os"] = (int)Environment.OSVersion.Platform;
            json["osversion"] = Environment.OSVersion.ToString();
            json["machineName"] = Environment.MachineName;
            json["processorCount"] = Environment.ProcessorCount;
            json["serverTime"] = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            // Falls back to an empty string when the factory returns no platform or the platform
            // returns no id.
            json["serverId"] = factory.Create()?.GetServiceId() ?? string.Empty;
            // IPv6 link-local addresses are dropped from the host's resolved addresses, and the
            // rest are sent as strings.
            json["ipaddress"] = new JArray(Dns.GetHostAddresses(Dns.GetHostName()).Where(e => !e.IsIPv6LinkLocal)
                    .Select(e => e.ToString()).ToList());
            var process = Process.GetCurrentProcess();
            TimeSpan time = DateTime.Now - process.StartTime;
            // Hours come from TotalHours, so they are not capped at 24. For example, 26 hours, 5
            // minutes and 3 seconds gives "26h:5m:3s", with minutes and seconds not zero-padded.
            json["runTime"] = string.Format("{0}h:{1}m:{2}s", Math.Floor(time.TotalHours), time.Minutes, time.Seconds);
            json["workingPath"] = Directory.GetCurrentDirectory();
            return Ok(json);
        }

        /// <summary>
        /// Absolute route outside the controller prefix. It creates the account the first time and
        /// changes it later when Reset is set.
        /// </summary>
        [Route("/api/v1/admin/account")]
        [HttpPost]
        async public Task<IActionResult> SetupAccount([FromForm]AccountRequest request
            , [FromServices] Renvevio.Interfaces.IPasswordHasher passwordHasher)
        {
            // An account name and a new password are both required in every case.
            if (string.IsNullOrEmpty(request.Account) || string.IsNullOrEmpty(request.Password))
            {
                return BadRequest(_localizer.GetString(Renvevio.Logging.LoggingEvents.ParameterError));
            }
            if (request.Reset)
            {
                // A reset must first pass validation of the original password. The account
                // argument is null, so only the password is checked.
                if(!_projectManager.ValidateAccount(passwordHasher, null, request.OrignalPassword))
                {
                    return Conflict(_localizer.GetRawString(Renvevio.Logging.LoggingEvents.AccountPasswordError));
                }
            } 
            else if(_projectManager.IsAccountSetup())
            {
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.InvalidOperation));
            }
            // The manager returns the exception it hit, or null on success. The exception itself
            // is not sent to the client, only a localized message.
            var exc = await _projectManager.SetupAccount(passwordHasher, request.Account, request.Password);
            if (exc != null)
            {
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.SaveServerError));
            }
            return Ok();
        }

        [HttpGet]
        public IActionResult Index([FromQuery] Renvevio.Request.PagingRequestBase request)
        {
            // PageIndex counts from 1, and values of 0 or below are treated as page 1. For
            // example, PageIndex 3 with PageSize 10 skips 20 projects, and PageIndex 0 skips 0.
            var skip = Math.Max(0, request.PageIndex - 1) * request.PageSize;
            var model = _projectManager.Skip(skip).Take(request.PageSize);
            int total = _projectManager.Count();
            var paging = new Renvevio.DomainModels.PagingResult<Renvevio.DomainModels.RenvevioProject>(
                request.PageIndex, request.PageSize, total, model);
            // Paging metadata goes into a response header, while the body holds only the list of
            // projects for this page.
            Response.Headers.AddXPagination(paging);
            IList<Renvevio.DomainModels.RenvevioProject> list = paging;
            return Ok(list);
        }

        [HttpPost]
        async public Task<IActionResult> AddSolution([FromBody]Renvevio.DomainModels.RenvevioProject data
            , [FromServices] IServiceScopeFactory scopeFactory)
        {
            // Create signals bad input in two ways: it returns null, or it returns a project whose
            // Error is set.
            var pro = _projectManager.Create(data.Name, data.DatabaseType, data.Connection);
            if (pro == null)
            {
                return BadRequest(_localizer.GetString(Renvevio.Logging.LoggingEvents.ParameterError));
            }
            if(pro.Error != null)
            {
                return BadRequest(pro.Error);
            }
            // Rejects a new project whose connection equals the connection of any project already
            // in the manager.
            if(_projectManager.Any(e => e.Connection.Equals(pro.Connection)))
            {
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.ParameterError));
            }
            // The scope is not disposed here. When the startup chain below is built, its last
            // continuation disposes it.
            var scope = scopeFactory.CreateScope();
            // Services resolved from this scope work against the new project, so the connection
            // must be injected before any manager call that receives the scope.
            scope.ServiceProvider.GetService<Renvevio.Interfaces.ICurrentDbConnection>().Inject(pro);
            await _projectManager.TryProcessForLocalDb(scope, pro);
            await _projectManager.InspectAsync(scope, pro); 
            // Background startup is set up only when the inspection leaves State at 0 and both
            // connection and authorization checks have passed.
            if(pro.State == 0 && pro.Control.ConnectionState && pro.Control.AuthorizationState)
            {
                Task task = Task.CompletedTask;
                // Upgrading is tried first. Initializing is tried only when entering Upgrading
                // fails, so at most one of the two runs.
                if (pro.Control.EnterTransitionalState(Renvevio.DomainModels.ProjectState.Upgrading))
                { 
                    var updateFactory = _projectManager.CreateUpdateTaskFactory(scope, pro);
                    task = task.ContinueWith(task => updateFactory()).Unwrap();
                } 
                else if (pro.Control.EnterTransitionalState(Renvevio.DomainModels.ProjectState.Initializing))
                {
                    var initializeFactory = _projectManager.CreateInitializeTaskFactory(scope, pro);
                    task = task.ContinueWith(task => initializeFactory()).Unwrap();
                }
                // Hands the result of the upgrade or initialize step to the move into Stop, which
                // runs whether that step succeeded or failed.
                task = task.ContinueWith(task => pro.Control.EnterTransitionalState(Renvevio.DomainModels.ProjectState.Stop, task));
                var postInitializeFactory = _projectManager.CreatePostInitializeTaskFactory(scope, pro); 
                task = task.ContinueWith(task => postInitializeFactory()).Unwrap()
                    .ContinueWith(task => _projectManager.CheckStartupConflict(pro));
                var startScheduler = _projectManager.CreateShedulerStartTaskFactory(scope, pro);
                // When the startup-conflict continuation does not run to completion, the scheduler
                // start is cancelled. The later continuations still run with default options: they
                // pass the cancelled task to the move into Active, save the project and dispose
                // the scope.
                task = task.ContinueWith(task => startScheduler(), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap()
                    .ContinueWith(task => pro.Control.EnterTransitionalState(Renvevio.DomainModels.ProjectState.Active, task))
                    .ContinueWith(task => _projectManager.Update(pro))
                    .ContinueWith(task => scope.Dispose());
            }
            // The chain above is not awaited, so the project is added and returned at once while
            // the background steps may still be running.
            _projectManager.Add(pro);
            return Ok(pro);
        }

        [HttpPut("{id}")]
        async public Task<IActionResult> UpdateSolution(string id, [FromBody] Renvevio.DomainModels.RenvevioProject data
            , [FromServices] IServiceScopeFactory scopeFactory)
        {
            // Only Connection is checked for null before the lookup. Name and database type are
            // checked later by Create.
            if(data.Connection == null)
            {
                return BadRequest(_localizer.GetString(Renvevio.Logging.LoggingEvents.ParameterError));
            }
            var pro = _projectManager.FirstOrDefault(e => e.Id == id);
            if (pro == null)
            {
                return NotFound(_localizer.GetString(Renvevio.Logging.LoggingEvents.NotExist,
                    Renvevio.DomainModels.CoreString.Project));
            }
            // In State 0 or 2 the whole project is rebuilt from the request data. In State 1 only
            // the name changes, and any other state is refused.
            if (pro.State == 0 || pro.State == 2)
            {
                var target = _projectManager.Create(data.Name, data.DatabaseType, data.Connection);
                if (target == null)
                {
                    return BadRequest(_localizer.GetString(Renvevio.Logging.LoggingEvents.ParameterError));
                }
                else if (target.Error != null)
                {
                    return BadRequest(target.Error);
                }
                // The rebuilt project keeps the stored project's Id, Key and Seq, so Update
                // replaces the same entry and keeps its position.
                target.Id = pro.Id;
                target.Key = pro.Key;
                target.Seq = pro.Seq;
                var scope = scopeFactory.CreateScope();
                scope.ServiceProvider.GetService<Renvevio.Interfaces.ICurrentDbConnection>().Inject(pro);
                Task task = Task.CompletedTask;
                // The scheduler shutdown runs in a scope bound to the old project and is awaited,
                // and that scope is disposed before the new connection is used.
                var shutdownScheduler = _projectManager.CreateShedulerShutdownTaskFactory(scope);
                await (task.ContinueWith(task => shutdownScheduler()).Unwrap()
                        .ContinueWith(task => scope.Dispose()));
                
                scope = scopeFactory.CreateScope();
                scope.ServiceProvider.GetService<Renvevio.Interfaces.ICurrentDbConnection>().Inject(target);
                // TryProcessForLocalDb, the scope and InspectAsync all use the new target.
                await _projectManager.TryProcessForLocalDb(scope, target);
                await _projectManager.InspectAsync(scope, target);
                // The rebuilt project is saved after inspection without a fresh scheduler start.
                // Only the add, upgrade and start actions build the start chain.
                _projectManager.Update(target);
                scope.Dispose();
            }
            else if(pro.State == 1)
            {
                pro.Name = data.Name;
                _projectManager.Update(pro);
            } 
            else
            {
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.InvalidToUpdateProject));
            }
            return Ok();
        }

        [HttpPut("{id}/seq")]
        public IActionResult UpdateSolutionSeq(string id, [FromBody] Renvevio.DomainModels.RenvevioProject project)
        {
            // Seq counts from 1 and Move takes an index that counts from 0. For example, Seq 1
            // moves the project to index 0.
            var index = project.Seq - 1;
            var pro = _projectManager.FirstOrDefault(e => e.Id == id);
            if (pro == null)
            {
                return NotFound(_localizer.GetString(Renvevio.Logging.LoggingEvents.NotExist, 
                    Renvevio.DomainModels.CoreString.Project));
            }
            _projectManager.Move(pro, index);
            return Ok();
        }

        [HttpGet("{id}")]
        public IActionResult GetSolution(string id)
        {
            var relation = _projectManager.FirstOrDefault(e => e.Id == id);
            if (relation == null)
            {
                return NotFound(_localizer.GetString(Renvevio.Logging.LoggingEvents.NotExist,
                    Renvevio.DomainModels.CoreString.Project));
            }
            return Ok(relation);
        }

        [HttpPost("{id}/databases")]
        async public Task<IActionResult> GetDatabases(string id, [FromBody]Renvevio.DomainModels.RenvevioProject data, 
            [FromServices] IServiceProvider serviceProvider)
        {
            // Builds a temporary project from the body only to query databases, and this project
            // is never added to the manager.
            var target = _projectManager.Create(data.Name, data.DatabaseType, data.Connection);
            if (target == null)
            {
                return BadRequest(_localizer.GetString(Renvevio.Logging.LoggingEvents.ParameterError));
            }
            else if (target.Error != null)
            {
                return BadRequest(target.Error);
            }
            // Injects into the request's own service provider rather than a new scope, so the
            // connection lasts only for this request.
            serviceProvider.GetService<Renvevio.Interfaces.ICurrentDbConnection>().Inject(target);
            var item = await _projectManager.QueryDatabaseAsync(serviceProvider) as object;
            // The query reports failure by returning an Exception object instead of throwing, so
            // the result is type-tested here.
            if (item is Exception exc)
            {
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.FailedToGetDatabases));
            }
            return Ok(item);
        }

        [HttpPost("{id}/upgrade")]
        public IActionResult UpgradeSolution(string id, [FromServices] IServiceScopeFactory scopeFactory)
        {
            var pro = _projectManager.FirstOrDefault(e => e.Id == id);
            if (pro == null)
            {
                return NotFound(_localizer.GetString(Renvevio.Logging.LoggingEvents.NotExist,
                    Renvevio.DomainModels.CoreString.Project));
            }
            // Projects that lack database authorization are refused before any change of state is
            // tried.
            if (!pro.Control.AuthorizationState)
            {
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.DatabaseNotAuthorization));
            }
            // When the project cannot enter Upgrading, the request gets a Conflict and nothing is
            // scheduled.
            if (pro.Control.EnterTransitionalState(Renvevio.DomainModels.ProjectState.Upgrading))
            {
                var scope = scopeFactory.CreateScope();
                scope.ServiceProvider.GetService<Renvevio.Interfaces.ICurrentDbConnection>().Inject(pro);
                Task task = Task.CompletedTask;
                var updateFactory = _projectManager.CreateUpdateTaskFactory(scope, pro);
                task = task.ContinueWith(task => updateFactory()).Unwrap()
                    .ContinueWith(task => pro.Control.EnterTransitionalState(Renvevio.DomainModels.ProjectState.Stop, task));
                var postInitializeFactory = _projectManager.CreatePostInitializeTaskFactory(scope, pro);
                task = task.ContinueWith(task => postInitializeFactory()).Unwrap()
                    .ContinueWith(task => _projectManager.CheckStartupConflict(pro));
                var startSheduler = _projectManager.CreateShedulerStartTaskFactory(scope, pro);
                // This chain is neither awaited nor stored, and unlike the add and start actions
                // it does not call Update after reaching Active.
                task.ContinueWith(task => startSheduler(), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap()
                    .ContinueWith(task => pro.Control.EnterTransitionalState(Renvevio.DomainModels.ProjectState.Active, task))
                    .ContinueWith(task => scope.Dispose());
            }
            else
            {
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.InvalidToUpgradeProject));
            }
            return Ok();
        }

        [HttpPost("{id}/start")]
        public IActionResult StartSolution(string id, [FromServices] IServiceScopeFactory scopeFactory)
        {
            var pro = _projectManager.FirstOrDefault(e => e.Id == id);
            if (pro == null)
            {
                return NotFound(_localizer.GetString(Renvevio.Logging.LoggingEvents.NotExist,
                    Renvevio.DomainModels.CoreString.Project));
            }
            if (!pro.Control.AuthorizationState)
            {
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.DatabaseNotAuthorization));
            }
            // A successful move into Starting is the only gate here. Start then skips upgrade and
            // initialize and runs post-initialize, the conflict check and the scheduler.
            if (pro.Control.EnterTransitionalState(Renvevio.DomainModels.ProjectState.Starting))
            {
                var scope = scopeFactory.CreateScope();
                scope.ServiceProvider.GetService<Renvevio.Interfaces.ICurrentDbConnection>().Inject(pro);
                Task task = Task.CompletedTask;
                var initializeFactory = _projectManager.CreatePostInitializeTaskFactory(scope, pro);
                task = task.ContinueWith(task => initializeFactory()).Unwrap()
                    .ContinueWith(task => _projectManager.CheckStartupConflict(pro));
                var startSheduler = _projectManager.CreateShedulerStartTaskFactory(scope, pro);
                // OnlyOnRanToCompletion skips the scheduler start when the conflict check does not
                // complete. The move into Active, the save and the scope disposal still run and
                // receive that task.
                task.ContinueWith(task => startSheduler(), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap()
                    .ContinueWith(task => pro.Control.EnterTransitionalState(Renvevio.DomainModels.ProjectState.Active, task))
                        .ContinueWith(task => _projectManager.Update(pro))
                        .ContinueWith(task => scope.Dispose()).ConfigureAwait(false);
            } 
            else
            {
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.InvalidToStartProject));
            }
            return Ok();
        }

        [HttpPost("{id}/reset")]
        async public Task<IActionResult> ResetSolutionAdmin(string id, [FromServices] IServiceProvider serviceProvider)
        {
            var pro = _projectManager.FirstOrDefault(e => e.Id == id);
            if (pro == null)
            {
                return NotFound(_localizer.GetString(Renvevio.Logging.LoggingEvents.NotExist,
                    Renvevio.DomainModels.CoreString.Project));
            }
            // Reset is allowed only in State 0 or 1, and also only when DatabaseState is 1. Each
            // check returns its own Conflict message.
            if(pro.State != 0 && pro.State != 1)
            { 
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.InvalidOperation));
            } 
            else if(pro.DatabaseState != 1 )
            { 
                return Conflict(_localizer.GetString(Renvevio.Logging.LoggingEvents.DataStructureNotMatch));
            }
            serviceProvider.GetService<Renvevio.Interfaces.ICurrentDbConnection>().Inject(pro);
            // The manager reports failure as a message string, and an empty or null string means
            // success.
            var outException = await _projectManager.ResetDatabaseAsync(serviceProvider);
            if (!string.IsNullOrEmpty(outException))
            {
                return Conflict(outException);
            }
            return Ok();
        }
    }
}
