/*
 * Serves the linked-server REST API: creating, reading, updating and deleting linked server
 * records, testing connections and listing catalogs against them, registering remote tables or
 * views as objects owned by a server, and editing per-object collection settings that drive Quartz
 * sync jobs. Most actions follow one shape: check that the server or object exists through the
 * repository, map the request resource with AutoMapper, stage changes on the repository, and
 * commit with SaveAsync. Data tables or views are built, fake sheets updated and the scheduler
 * touched only after a successful commit. Recurring sync jobs live in the Quartz group "SyncJob"
 * and one-shot runs in "manualSyncJob", each keyed by the registration Id and carrying the
 * caller's solution under the job data key "key". Writes to linked servers also stage a LogEntity
 * in the same commit and write a structured log line after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl.Matchers;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Filters;


namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action needs a caller authenticated by the Bearer scheme and passes through
    /// TokenFilterAttribute and KnownExceptionFilterAttribute. Write actions cast HttpContext.User
    /// to Models.UserPrincipal to read the profile, so a principal of any other type throws
    /// InvalidCastException at that cast.
    /// </summary>
    [ApiController]
    [Route("api/v1/linkservers")]
    [Produces("application/json")]
    [Authorize( AuthenticationSchemes = "Bearer" )]
    [TypeFilter( typeof( TokenFilterAttribute ), IsReusable = true )]
    [TypeFilter( typeof( KnownExceptionFilterAttribute ), IsReusable = true )]
    public class LinkServerController : Controller
    {
        private readonly ILogger         _logger;
        /// <summary>
        /// Handles linked servers, their object registrations, system logs and the single SaveAsync
        /// commit used by every write action here.
        /// </summary>
        private readonly ILinkedServerRepository    _repository;
        /// <summary>
        /// Used only for fake data sheets: updating their table name, checking references before
        /// deletion, and deleting the fake template.
        /// </summary>
        private readonly IDataSheetRepository    _sheetRepository;
        /// <summary>
        /// Supplies every error message returned in 404, 409 and 500 bodies, keyed by LoggingEvents
        /// and CoreString constants.
        /// </summary>
        private readonly IStringLocalizer _stringLocalizer;
        private readonly AutoMapper.IMapper               _mapper;
        /// <summary>
        /// Shared by all the job helpers at the bottom of the class; each helper starts it first if
        /// it is not yet started.
        /// </summary>
        private readonly IScheduler      _scheduler;

        /// <summary>
        /// Constructor of LinkServerController
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="repository"></param>
        /// <param name="stringLocalizer"></param>
        /// <param name="scheduler"></param>
        /// <param name="mapper"></param>
        public LinkServerController( ILogger<LinkServerController> logger, ILinkedServerRepository repository, IDataSheetRepository sheetRepository, IStringLocalizer stringLocalizer, ICurrentScheduler scheduler, AutoMapper.IMapper mapper )
        {
            // Only the ILogger<LinkServerController> parameter is stored as the untyped ILogger;
            // the log category stays the controller type.
            _logger          = logger;
            _repository      = repository;
            _sheetRepository = sheetRepository;
            _stringLocalizer = stringLocalizer;
            // The scheduler is taken once per controller instance from SolutionInstance, not from
            // the ICurrentScheduler wrapper on each call.
            _scheduler       = scheduler.SolutionInstance;
            _mapper          = mapper;
        }
        
        /// <summary>
        /// Get all linked servers, if no any servers, it will return empty linked server.
        /// Method GET
        /// </summary>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] LinkServerPagingRequest request)
        {
            //grab pagedlist entity and resource
            var linkserverList = await _repository.GetLinkServerListAsync( request );
            // Only the page's items are mapped into the short resource list; the paging metadata
            // is not part of the body.
            var linkserversRsc = _mapper.Map<IList<ShortLinkServerResource>>( linkserverList );

            //add paging in response head
            Response.Headers.AddXPagination( linkserverList );

            // The body is a plain JSON array; clients read totals and page positions from the
            // X-Pagination header added just above.
            return Ok( linkserversRsc );
        }
        
        /// <summary>
        /// Create an new link server.
        /// </summary>
        /// <param name="resource"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpPost( Name = nameof( CreateLinkServer ) )]
        public async Task<IActionResult> CreateLinkServer( [FromBody] LinkServerResource resource )
        {
            // grab  resource
            LinkedServerEntity newLinkServer = _mapper.Map<LinkedServerEntity>( resource );

            // Input is invalid.
            if ( !await _repository.IsSupportLindServerAsync( newLinkServer ) )
            {
                // An unsupported server configuration is reported as 409 Conflict, not 400, with a
                // message that names no field.
                return Conflict( _stringLocalizer.GetString( LoggingEvents.UnSupportedFunction ) );
            }
            
            // Name conflict
            if ( !string.IsNullOrWhiteSpace( newLinkServer.Name ) )
            {
                // A blank or whitespace name skips the uniqueness check entirely. Otherwise any
                // other row with the same name, excluding a row with the same Id as the mapped
                // resource, makes this return 409.
                if ( await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id != newLinkServer.Id && e.Name == newLinkServer.Name ) )
                    return Conflict( _stringLocalizer.GetString( LoggingEvents.NameConflict, CoreString.LinkServer ) );
            }

            // Name not conflict, create them
            newLinkServer.State = true;
            // AddLinkServer only stages the row; nothing reaches the database until SaveAsync
            // further down, together with the system log.
            await _repository.AddLinkServer( newLinkServer );

            //user log
            var profile = ( ( Models.UserPrincipal )HttpContext.User ).Profile;
            // The log entity records the localized operation text plus the new server's Id and
            // Name, read from the entity before the commit.
            var slog = new LogEntity
            {
                // operation : create a linked server *whose id is * and name is
                Operation  = _stringLocalizer.GetString( CoreString.OpObjectCreate, CoreString.LinkServer ),
                ObjectId   = newLinkServer.Id,
                ObjectName = newLinkServer.Name,
            };
            // Staged on the same repository as the server, so the server row and its log row are
            // committed or reported as failed together.
            await _repository.AddSystemLog( slog );

            // save data
            if ( await _repository.SaveAsync() <= 0 )
            {
                // A commit that reports zero or fewer written rows becomes a 500 through the
                // ServerError extension; the log message after it is then skipped.
                return this.ServerError( _stringLocalizer.GetString( LoggingEvents.AddServerError, CoreString.LinkServer ) );
            }

            // Logged only after a successful commit, with the acting user's Id, Name and Solution
            // from the principal's profile.
            _logger.LogInformation( "LinkServer {id} {name} created by {uid} {username} in {solution}", newLinkServer.Id,
                                    newLinkServer.Name, profile.Id, profile.Name, profile.Solution );
            //201
            return CreatedAtRoute( nameof( GetLinkServer ), new
            {
                id = newLinkServer.Id
            }, newLinkServer );
        }

        /// <summary>
        /// Get a linked server.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpGet( "{id}", Name = nameof( GetLinkServer ) )]
        public async Task<IActionResult> GetLinkServer( int id )
        {
            // Zero and negative ids are rejected with 400 before any query runs.
            if ( id <= 0 )
            {
                return BadRequest( _stringLocalizer.GetString( LoggingEvents.ParameterError ) );
            }

            // Object conflict check
            var exist = await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id == id );
            // Existence is checked by one query and the row loaded by a second; a missing row
            // gives 404 before the load happens.
            if ( !exist )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }

            // exist, go ahead to select them.
            var linkServer = await _repository.GetEntityAsync<LinkedServerEntity>( e => e.Id == id, tracking : true );
            // The full LinkServerResource is returned here, unlike the short resource used by the
            // list action.
            var serverRsc  = _mapper.Map<LinkServerResource>( linkServer );

            return Ok( serverRsc );
        }

        /// <summary>
        /// Update a linked server.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpPut( "{id}", Name = nameof( UpdateLinkServer ) )]
        public async Task<IActionResult> UpdateLinkServer( int id, [FromBody] LinkServerResource resource )
        {
            // Object not existed check
            var oldEntity = await _repository.GetEntityAsync<LinkedServerEntity>( e => e.Id == id, tracking : false );
            // The stored row is read untracked, so it serves as a source of values to copy, not as
            // the instance that gets saved.
            if ( oldEntity == null )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }
            
            // grab resource
            LinkedServerEntity entity = _mapper.Map<LinkedServerEntity>( resource );

            // Input is invalid.
            if ( !await _repository.IsSupportLindServerAsync( entity ) )
            {
                // The unsupported check runs on the incoming values before the name check, so an
                // unsupported body returns 409 even if its name is free.
                return Conflict( _stringLocalizer.GetString( LoggingEvents.UnSupportedFunction ) );
            }
            
            // Name conflict
            if ( !string.IsNullOrWhiteSpace( entity.Name ) )
            {
                // Uniqueness is judged against rows whose Id differs from the route id, so keeping
                // the server's own name does not conflict.
                if ( await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id != id && e.Name == entity.Name ) )
                    return Conflict( _stringLocalizer.GetString( LoggingEvents.NameConflict, CoreString.LinkServer ) );
            }

            // Name not conflict, update them
            // restore needed infomation
            entity.Id          = oldEntity.Id;
            // Anonymous, State, LocalDb, ParentId and Note are taken from the stored row, so
            // values sent for them in the body are discarded; the remaining mapped fields come
            // from the request.
            entity.Anonymous   = oldEntity.Anonymous;
            entity.State       = oldEntity.State;
            entity.LocalDb     = oldEntity.LocalDb;
            entity.ParentId    = oldEntity.ParentId;
            entity.Note        = oldEntity.Note;

            // 处理动态链接新建方式冲突
            oldEntity.Id = 0;
            
            // The untracked old copy, with its Id set to 0 on the line above, goes to
            // DeleteLinkServer before UpdateLinkServer stages the replacement carrying the
            // original Id; both are committed by the one SaveAsync below.
            await _repository.DeleteLinkServer( oldEntity );
            
            // Stages the mapped entity, which now holds the original Id and the preserved fields,
            // as the updated server.
            await _repository.UpdateLinkServer( entity );

            // user log
            var profile = ( ( Models.UserPrincipal )HttpContext.User ).Profile;
            // The log entry uses the route id and the new name, so a rename is logged under the
            // server's final name.
            var slog = new LogEntity
            {
                Operation  = _stringLocalizer.GetString( CoreString.OpObjectUpdate, CoreString.LinkServer ),
                ObjectId   = id,
                ObjectName = entity.Name,
            };
            await _repository.AddSystemLog( slog );

            // save data
            if ( await _repository.SaveAsync() <= 0 )
            {
                // On a failed commit the update log line is skipped and the client receives 500.
                return this.ServerError( _stringLocalizer.GetString( LoggingEvents.UpdateServerError, CoreString.LinkServer ) );
            }

            // entity.Id equals the route id here because it was copied from the stored row.
            _logger.LogInformation( "LinkServer {id} {name} updated by {uid} {username} in {solution}", entity.Id,
                                    entity.Name, profile.Id, profile.Name, profile.Solution );

            // A successful update returns 204 with no body; clients reload the server with GET to
            // see stored values.
            return NoContent();
        }

        /// <summary>
        /// Delete a linked server.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpDelete( "{id}", Name = nameof( DeleteLinkServer ) )]
        public async Task<IActionResult> DeleteLinkServer( int id )
        {
            // Object not existed check
            var linkServer = await _repository.GetEntityAsync<LinkedServerEntity>( e => e.Id == id, tracking : true ); 
            // entity is another name for the loaded server; it is the one read by the checks and
            // the log below.
            var entity     = linkServer;
            if ( entity == null )
            {
                // A missing server returns 404 before the registration check.
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }
            // Deletion is refused with 409 while any LinkServerObjectRegistration has this server
            // as Owner; those registrations must first be removed through
            // DeleteObjectRegistration.
            if ( await _repository.CheckConflictAsync<LinkServerObjectRegistration>( e => e.Owner == entity.Id ) )
                return Conflict( _stringLocalizer.GetString( LoggingEvents.NotDeleteRegisteredObject ) );

            // The tracked server is staged for removal and leaves the database only when SaveAsync
            // succeeds.
            await _repository.DeleteLinkServer( entity );
            
            // user log 
            var profile = ( ( Models.UserPrincipal ) HttpContext.User ).Profile;
            // The log entry keeps the server's name from before deletion, read from the tracked
            // entity.
            var slog    = new LogEntity
            {
                Operation  = _stringLocalizer.GetString( CoreString.OpObjectDelete, CoreString.LinkServer ),
                ObjectId   = id,
                ObjectName = entity.Name,
            };
            // Committed in the same SaveAsync as the deletion.
            await _repository.AddSystemLog( slog );

            // save data
            if ( await _repository.SaveAsync() <= 0 )
            {
                // On a failed commit no deletion log line is written and the client receives 500.
                return this.ServerError( _stringLocalizer.GetString( LoggingEvents.DeleteServerError, CoreString.LinkServer ) );
            }

            // Written only after the server row and its log entry were committed.
            _logger.LogInformation( "LinkServer {id} {name} deleted by {uid} {username} in {solution}", entity.Id,
                                    entity.Name, profile.Id, profile.Name, profile.Solution );

            //204
            return NoContent();
        }

        /// <summary>
        /// Test link server connection.
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="resource">link server resource</param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpPost( "{id}/connection", Name = nameof( TestLinkServerConnection ) )]
        public async Task<IActionResult> TestLinkServerConnection( int id, [FromBody] LinkServerResource resource )
        {
            // Id 0 is allowed and stands for a server that is not saved yet; only negative ids are
            // rejected.
            if ( id < 0 )
            {
                return BadRequest( _stringLocalizer.GetString( LoggingEvents.ParameterError ) );
            }

            // For a positive id the stored server is loaded; if no row has that id, entity stays
            // null and the test falls to the raw database connection branch.
            var entity  = id > 0 ? await _repository.GetEntityAsync<LinkedServerEntity>( e => e.Id == id, tracking : true ) : null;
            // The submitted values are mapped into an entity so both test branches and the support
            // check can use them.
            var current = _mapper.Map<LinkedServerEntity>( resource );

            // Input is invalid.
            if ( !await _repository.IsSupportLindServerAsync( current ) )
            {
                // An unsupported configuration returns 409 before any connection attempt.
                return Conflict( _stringLocalizer.GetString( LoggingEvents.UnSupportedFunction ) );
            }
            // Holds whether the test passed and, on failure, the exception whose message is
            // returned.
            Tuple<bool, Exception> result = null;

            // old link server is not pass test
            if ( entity != null && entity.Server == current.Server && entity.Port == current.Port &&
                 entity.LoginName == current.LoginName && entity.LoginPassword == current.LoginPassword )
            {
                // Taken only when the stored server matches the submitted Server, Port, LoginName
                // and LoginPassword; the existing linked server is then tested. For example,
                // stored port 1433 with submitted port 1434 skips this branch.
                result = await _repository.TestLinkServerConnection( entity );
            }
            else // link server base info is changed
            {
                // Any change in address or credentials, or a new server with id 0, tests a direct
                // connection with the submitted values.
                result = await _repository.TestDatabaseServerConnection( current );
            }

            // Success returns 200 with no body; failure returns 409 carrying result.Item2.Message.
            if ( result.Item1 ) return Ok();

            //409
            return Conflict( result.Item2.Message );
        }

        /// <summary>
        /// Get link server catalogs.
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="resource">link server resource</param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpGet( "{id}/catalogs", Name = nameof( GetLinkServerCatalogs ) )]
        public async Task<IActionResult> GetLinkServerCatalogs( int id, [FromQuery] LinkServerResource resource )
        {
            // As with the connection test, id 0 means an unsaved server and only negative ids are
            // rejected.
            if ( id < 0 )
            {
                return BadRequest( _stringLocalizer.GetString( LoggingEvents.ParameterError ) );
            }

            // A positive id with no matching row leaves entity null, so the submitted values are
            // used.
            var entity  = id > 0 ? await _repository.GetEntityAsync<LinkedServerEntity>( e => e.Id == id, tracking : true ) : null;
            // The server details arrive in the query string for this GET and are mapped like a
            // body resource.
            var current = _mapper.Map<LinkedServerEntity>( resource );

            // Input is invalid.
            if ( !await _repository.IsSupportLindServerAsync( current ) )
            {
                // An unsupported configuration returns 409 before any catalog query.
                return Conflict( _stringLocalizer.GetString( LoggingEvents.UnSupportedFunction ) );
            }
            
            // Filled by one of the two branches below; the repository result is returned as is.
            IList<string> catalogs;

            // old link server is not pass test
            if ( entity != null && entity.Server == current.Server && entity.Port == current.Port &&
                 entity.LoginName == current.LoginName && entity.LoginPassword == current.LoginPassword )
            {
                // Unchanged address and credentials list the catalogs through the existing linked
                // server.
                catalogs = await _repository.GetLinkServerCatalogs( entity );
            }
            else // link server base info is changed
            {
                // Changed or new connection details list catalogs straight from the database
                // server with the submitted values.
                catalogs = await _repository.GetDatabaseServerCatalogs( current );
            }

            // Returns the catalog names as a JSON array; an empty list is still 200.
            return Ok(catalogs);
        }

        /// <summary>
        /// Get link server objects.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpGet( "{id}/objects", Name = nameof( GetLinkServerObjectList ) )]
        public async Task<IActionResult> GetLinkServerObjectList( int id, [FromQuery] LinkServerObjectPagingRequest request )
        {
            // Object conflict check
            var exist = await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id == id );
            // A missing server returns 404 before any object query.
            if ( !exist )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }

            // exist, go ahead to select them.
            request.Owner = id;
            // Owner was just overwritten with the route id, so the listing is scoped to this
            // server whatever Owner the query string carried.
            var objectList = await _repository.GetLinkServerObjectList( request );
            //add paging in response head
            Response.Headers.AddXPagination( objectList );
            // Paging metadata goes to the header; the body holds only the mapped page items.
            var objectRsc  = _mapper.Map<IList<LinkServerObjectResource>>( objectList );
            return Ok( objectRsc );
        }

        /// <summary>
        /// Get link server object.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpGet( "{id}/objects/{objectId}", Name = nameof( GetLinkServerObject ) )]
        public async Task<IActionResult> GetLinkServerObject( int id, int objectId, [FromQuery] string tableName, [FromQuery] string schema )
        {
            // Needs either a positive objectId or a non-blank tableName. objectId 0 with tableName
            // empty gives 400; objectId 0 with tableName set previews an unregistered table; a
            // positive objectId reads the registration.
            if ( objectId <= 0 && string.IsNullOrWhiteSpace(tableName) )
            {
                return BadRequest( _stringLocalizer.GetString( LoggingEvents.ParameterError ) );
            }

            // Object conflict check
            var current = await _repository.GetEntityAsync<LinkedServerEntity>( e => e.Id == id, tracking : true );
            // The server row is needed below to read live column definitions, so a missing server
            // returns 404.
            if ( current == null )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }

            // A positive objectId takes the registered-object path; zero or negative with a table
            // name takes the preview path.
            if ( objectId > 0 )
            {
                // The registration is looked up by its Id alone; a missing one returns 404 with
                // the registered-object message.
                var exist = await _repository.CheckConflictAsync<LinkServerObjectRegistration>( e => e.Id == objectId );
                if ( !exist )
                    return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.RegisteredObject ) );
            
                // Loaded untracked, so the column list replaced below changes only the response,
                // not stored data.
                var objectEntity = await _repository.GetRegisteredObjectAsync( e => e.Id == objectId, false );

                //Update columns
                var columns = await _repository.GetLinkServerObjectColumns( current, objectEntity.Name, objectEntity.Schema );
                // The fake sheet supplies display names for columns; it may be null, which the
                // loop tolerates.
                var sheet   = await _repository.GetLinkServerObjectFakeSheet( objectEntity );

                // Merges the live remote columns with the saved ones by ColumnName: a match takes
                // the saved Id, Owner and Type and has State set to true, while a live column with
                // no saved match keeps what GetLinkServerObjectColumns returned.
                foreach ( var column in columns )
                {
                    var setColumn = objectEntity.Columns.FirstOrDefault( e => e.ColumnName == column.ColumnName );
                    if ( setColumn != null )
                    {
                        column.Id    = setColumn.Id;
                        column.Owner = setColumn.Owner;
                        column.State = true;
                        column.Type  = setColumn.Type;
                    }

                    // When the fake sheet has a child field bound to the same column, that field's
                    // Name becomes the column's display name.
                    var dataField = sheet?.Children.FirstOrDefault( e => e.Column == column.ColumnName );
                    if(dataField != null) column.Name = dataField.Name;
                    
                }

                // The response lists every live column, registered or not; nothing is saved by
                // this GET.
                objectEntity.Columns = columns;

                // exist, go ahead to select them.
                var objectRsc = _mapper.Map<LinkServerObjectResource>( objectEntity );
                // The mapped resource includes the merged columns, so clients see which remote
                // columns are already registered.
                return Ok( objectRsc );
            }
            else
            {
                //add a db server test object
                var objectEntity = new LinkServerObjectRegistration
                {
                    Id         = objectId,
                    Owner      = id,
                    Name       = tableName,
                    NativeName = tableName,
                    Schema     = schema,
                    State      = false,
                };
                
                //Update columns
                var columns = await _repository.GetLinkServerObjectColumns( current, tableName, schema );

                // The preview object is built in memory with State false and the given objectId,
                // and is never staged or saved.
                objectEntity.Columns = columns;

                // The resource gives clients the live columns of a table before it is registered.
                var objectRsc = _mapper.Map<LinkServerObjectResource>( objectEntity );
                return Ok( objectRsc );
            }
        }

        /// <summary>
        /// Get link server resource collect setting.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="objectId"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpGet( "{id}/objects/{objectId}/collection", Name = nameof( GetObjectCollection ) )]
        public async Task<IActionResult> GetObjectCollection( int id, int objectId )
        {
            // Object conflict check
            var exist = await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id == id );
            // A missing server returns 404 before the registration is read.
            if ( !exist )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }

            // Loaded untracked, read only to build the response.
            var objectEntity = await _repository.GetRegisteredObjectAsync( e => e.Id == objectId, false );
            // A missing registration returns 404 with the registered-object message.
            if ( objectEntity == null )
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.RegisteredObject ) );


            // Mapped to the collection resource, which covers the collection settings rather than
            // the full registration.
            var objectRsc = _mapper.Map<LinkServerObjectCollectionResource>( objectEntity );
            return Ok( objectRsc );
        }

        /// <summary>
        /// Update link server resource collect setting.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="objectId"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpPut( "{id}/objects/{objectId}/collection", Name = nameof( UpdateObjectCollection ) )]
        public async Task<IActionResult> UpdateObjectCollection( int id, int objectId, [FromBody] LinkServerObjectCollectionResource resource )
        {
            // Object conflict check
            var exist = await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id == id );
            // A missing server returns 404 before the registration check.
            if ( !exist )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }

            // The registration is checked by Id alone, in a query separate from the tracked load
            // below.
            var exists = await _repository.CheckConflictAsync<LinkServerObjectRegistration>( e => e.Id == objectId );

            // A missing registration returns 404 before any support check or column query.
            if ( !exists )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.RegisteredObject ) );
            }

            // The tracked server row is needed for the support check and for reading live columns.
            var linkEntity = await _repository.GetEntityAsync<LinkedServerEntity>( e => e.Id == id, tracking : true );

            // Collection support is judged on this stored server; unsupported returns 409 and
            // nothing is changed.
            if ( !await _repository.IsSupportCollectAsync( linkEntity ) )
            {
                return Conflict( _stringLocalizer.GetString( LoggingEvents.UnSupportedFunction ) );
            }

            // The resource is mapped into a registration only to read its collection fields; its
            // other fields are ignored.
            var entity = _mapper.Map<LinkServerObjectRegistration>( resource );
            
            // Get old 
            var oldEntity  = await _repository.GetRegisteredObjectAsync( e => e.Id == objectId, true );
            // The previous Collect flag is kept so that the steps after the commit can tell
            // off-to-on from on-to-off.
            var oldCollect = oldEntity.Collect;

            // Only Collect, Mode, Schedule, Filter and RawFilter are copied onto the tracked
            // registration; its name, schema, view and table stay as stored.
            oldEntity.Collect   = entity.Collect;
            oldEntity.Mode      = entity.Mode;
            oldEntity.Schedule  = entity.Schedule;
            oldEntity.Filter    = entity.Filter;
            oldEntity.RawFilter = entity.RawFilter;

            // Live columns are read from the remote server by the registration's stored Name and
            // Schema.
            var columns   = await _repository.GetLinkServerObjectColumns( linkEntity, oldEntity.Name, oldEntity.Schema );
            // The fake sheet is read before the commit; its TableName is rewritten after the data
            // table or view is created.
            var fakeSheet = await _repository.GetLinkServerObjectFakeSheet( oldEntity );

            // Same merge as in GetLinkServerObject: a live column matched by ColumnName takes the
            // saved Id, Owner and Type and has State set to true; fake sheet fields supply display
            // names.
            foreach ( var column in columns )
            {
                var setColumn = oldEntity.Columns.FirstOrDefault( e => e.ColumnName == column.ColumnName );
                if ( setColumn != null )
                {
                    column.Id    = setColumn.Id;
                    column.Owner = setColumn.Owner;
                    column.State = true;
                    column.Type  = setColumn.Type;
                }

                var dataFeild = fakeSheet?.Children.FirstOrDefault( e => e.Column == column.ColumnName );
                if ( dataFeild != null ) column.Name = dataFeild.Name;
            }

            // Only columns whose Id is positive after the merge are kept. If unmatched live
            // columns come back with Id 0, live A and C against saved A (Id 3) and B (Id 4) keep
            // only A.
            oldEntity.Columns   = columns.Where( e => e.Id > 0 ).ToList();
            
            // do the task
            await _repository.UpdateLinkServerObjectCollection( oldEntity );

            // save data
            if ( await _repository.SaveAsync() <= 0 )
            {
                // If the commit writes nothing, 500 is returned before any table, view, sheet or
                // job work.
                return this.ServerError( _stringLocalizer.GetString( LoggingEvents.UpdateServerError, CoreString.Collection ) );
            }

            // Turning collection on (false to true) creates the data table that collected rows are
            // written to.
            if ( !oldCollect && entity.Collect )
            {
                await _repository.CreateLinkServerObjectDataTable( oldEntity );
            }

            // Turning collection off (true to false) creates the data view instead.
            if ( oldCollect && !entity.Collect )
            {
                await _repository.CreateLinkServerObjectDataView( oldEntity );
            }
            // update fake sheet
            if ( fakeSheet != null )
            {
                // The fake sheet then points at the data table while collecting and at the view
                // otherwise.
                fakeSheet.TableName = oldEntity.Collect ? oldEntity.Table: oldEntity.View;
                // Passes the sheet with its new TableName to the sheet repository.
                await _sheetRepository.UpdateDataSheet( fakeSheet );
            }

            // When collection is switched on with a valid cron schedule, one immediate manual run
            // is queued as well as the recurring job below.
            if ( !oldCollect && entity.Collect && CronExpression.IsValidExpression( oldEntity.Schedule ) )
            {
                await StartManualCollectAsync( oldEntity );
            }

            // While Collect is true and the schedule parses as a cron expression, the recurring
            // job is replaced with one on the new schedule.
            if ( entity.Collect && CronExpression.IsValidExpression( oldEntity.Schedule ) )
            {
                await UpInsertCollectAsync( oldEntity );
            }
            else
            {
                // Collection off, or on with an invalid or empty schedule, removes any recurring
                // job for this registration.
                await DeleteCollectAsync( oldEntity );
            }

            // Returns 204 once the table, view, sheet and scheduler changes have been awaited.
            return NoContent();
        }

        /// <summary>
        /// Add link server resource collect setting.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="objectId"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpPost( "{id}/objects/{objectId}/collection", Name = nameof( AddObjectCollection ) )]
        public async Task<IActionResult> AddObjectCollection( int id, int objectId )
        {
            // Collect support check
            if ( !await _repository.IsSupportCollectAsync( new LinkedServerEntity() ) )
            {
                // The support check is asked with a new, empty LinkedServerEntity, not the stored
                // server; unsupported returns 409.
                return Conflict( _stringLocalizer.GetString( LoggingEvents.UnSupportedFunction ) );
            }

            // Object conflict check
            var exist = await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id == id );
            // A missing server returns 404.
            if ( !exist )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }

            // The registration is checked by Id alone; its Owner is not compared with the route
            // id.
            var exists = await _repository.CheckConflictAsync<LinkServerObjectRegistration>( e => e.Id == objectId );

            // A missing registration returns 404 before anything is queued.
            if ( !exists )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.RegisteredObject ) );
            }

            // Loaded untracked; only its Id is used for the job key.
            var entity = await _repository.GetRegisteredObjectAsync( e => e.Id == objectId,false );

            // Queues a one-shot run whatever the registration's Collect flag or schedule; no
            // repository commit takes place.
            await StartManualCollectAsync( entity );

            // Returns 204 once the run is queued.
            return NoContent();
        }

        /// <summary>
        /// Get link server object.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="objectId"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpGet( "{id}/objects/{objectId}/registration", Name = nameof( GetObjectRegistration ) )]
        public async Task<IActionResult> GetObjectRegistration( int id, int objectId )
        {
            // Object conflict check
            var exist = await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id == id );
            // A missing server returns 404 before the registration is read.
            if ( !exist )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }

            // Loaded untracked, read only to build the response.
            var entity = await _repository.GetRegisteredObjectAsync( e => e.Id == objectId, false );
            // A missing registration returns 404 with the registered-object message.
            if ( entity == null )
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.RegisteredObject ) );


            // Mapped to the full object resource, the same shape that CreateObjectRegistration
            // returns.
            var objectRsc = _mapper.Map<LinkServerObjectResource>( entity );
            return Ok( objectRsc );
        }

        /// <summary>
        /// Add link server object registration.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpPost( "{id}/objects/{objectId}/registration", Name = nameof( CreateObjectRegistration ) )]
        public async Task<IActionResult> CreateObjectRegistration( int id, int objectId, [FromBody] LinkServerObjectResource resource )
        {
            // Link server conflict check
            var exist = await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id == id );
            // A missing server returns 404 before any name checks.
            if ( !exist )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }

            // grab  resource
            var entity = _mapper.Map<LinkServerObjectRegistration>( resource );

            // Object name conflict
            if ( await _repository.CheckConflictAsync<DataSheetEntity>( e => e.Name == entity.NativeName ) )
                return Conflict( _stringLocalizer.GetString( LoggingEvents.NameConflict, CoreString.Sheet ) );

            // Object conflict
            if ( await _repository.CheckConflictAsync<LinkServerObjectRegistration>( e => e.NativeName == entity.NativeName && e.Schema == entity.Schema ) )
                return Conflict( _stringLocalizer.GetString( LoggingEvents.SameRegisteredObject ) );
            
            // Owner always comes from the route, and the collection fields are reset, so a new
            // registration starts uncollected with no schedule, filter or select; collection is
            // enabled later through the collection PUT.
            entity.Owner      = id;
            entity.Collect    = false;
            entity.Mode       = 0;
            entity.Schedule   = string.Empty;
            entity.Schedule   = string.Empty;
            entity.Filter     = string.Empty;
            entity.Select     = string.Empty;

            // A delegate handed to AddLinkServerObjectRegistration and called after the commit to
            // decide whether the data view is built; as written here it returns true.
            Func<bool> guard = () => true;
            //do the task
            await _repository.AddLinkServerObjectRegistration( entity, guard );

            // save
            if ( await _repository.SaveAsync() <= 0 )
            {
                // If the commit writes nothing, 500 is returned and no view is created.
                return this.ServerError( _stringLocalizer.GetString( LoggingEvents.RegisterServerError, CoreString.RegisteredObject ) );
            }

            // The view is built only after a successful commit.
            if ( guard() )
            {
                // Every new registration starts with Collect false, so it is read through a view
                // rather than a data table.
                await _repository.CreateLinkServerObjectDataView( entity );
            }

            // go ahead to select them.
            var entityRsc = _mapper.Map<LinkServerObjectResource>( entity );

            //201
            return CreatedAtRoute( nameof( GetObjectRegistration ), new
            {
                id       = id,
                objectId = entity.Id
            }, entityRsc );
        }

        /// <summary>
        /// Update link server object registration.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpPut( "{id}/objects/{objectId}/registration", Name = nameof( UpdateObjectRegistration ) )]
        public async Task<IActionResult> UpdateObjectRegistration( int id, int objectId, [FromBody] LinkServerObjectResource resource, [FromServices] ITemplateRepository templateRepository )
        {
            // Link server conflict check
            var exist = await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id == id );
            // A missing server returns 404 before the resource is mapped.
            if ( !exist )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }
            // grab  resource
            var entity = _mapper.Map<LinkServerObjectRegistration>( resource );

            // Object not existed check
            var oldEntity = await _repository.GetRegisteredObjectAsync( e => e.Id == objectId, (false) );
            // A missing registration returns 404 before any conflict checks.
            if ( oldEntity == null )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.RegisteredObject ) );
            }

            //restore columns
            entity.Id    = oldEntity.Id;
            // View and Table, with Id on the line above, are taken from the stored registration,
            // so the body cannot rename the data view or table.
            entity.View  = oldEntity.View;
            entity.Table = oldEntity.Table;

            // The sheet is loaded twice for the same registration: oldSheet is later passed as the
            // before list and sheet, after UpdateLinkServerObjectRegistration, as the after list
            // to UpdateTableFieldName.
            var oldSheet = await _repository.GetLinkServerObjectFakeSheet( oldEntity );
            var sheet    = await _repository.GetLinkServerObjectFakeSheet( oldEntity );

            // Object name conflict
            if ( sheet != null && await _repository.CheckConflictAsync<DataSheetEntity>( e => e.Id != sheet.Id && ( e.Name == entity.NativeName || e.TableName == entity.View || e.TableName == entity.Table) ) )
                return Conflict( _stringLocalizer.GetString( LoggingEvents.NameConflict, CoreString.Sheet ) );

            // Object conflict
            if ( await _repository.CheckConflictAsync<LinkServerObjectRegistration>( e => e.Id != entity.Id && e.NativeName == entity.NativeName && e.Schema == entity.Schema ) )
                return Conflict( _stringLocalizer.GetString( LoggingEvents.SameRegisteredObject ) );

            // Stages the registration update together with the fake sheet; a registration without
            // a sheet passes null.
            await _repository.UpdateLinkServerObjectRegistration( entity, sheet );

            // update template
            await templateRepository.UpdateTableFieldName( new List<DataSheetEntity> { oldSheet }, new List<DataSheetEntity> { sheet } );

            // save
            if ( await _repository.SaveAsync() <= 0 )
            {
                // If the commit writes nothing, 500 is returned and the data table or view is left
                // as it was.
                return this.ServerError( _stringLocalizer.GetString( LoggingEvents.RegisterServerError, CoreString.RegisteredObject ) );
            }

            // 处理动态链接新建方式冲突
            if ( oldEntity.Collect )
            {
                // A registration that was collecting has its data table rebuilt to match the
                // update.
                await _repository.UpdateLinkServerObjectDataTable( entity, sheet );
            }
            else
            {
                // Otherwise the data view is rebuilt; the choice follows the stored Collect flag,
                // since the body's Collect value is not used here.
                await _repository.UpdateLinkServerObjectDataView( entity, sheet );
            }

            // go ahead to select them.
            var entityRsc = _mapper.Map<LinkServerObjectResource>( entity );

            //200
            return Ok( entityRsc );
        }

        /// <summary>
        /// Delete link server object registration.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="objectId"></param>
        /// <returns></returns>
        [TypeFilter( typeof( DesignerFilterAttribute ), IsReusable = true )]
        [HttpDelete( "{id}/objects/{objectId}/registration", Name = nameof( DeleteObjectRegistration ) )]
        public async Task<IActionResult> DeleteObjectRegistration( int id, int objectId )
        {
            // Link server conflict check
            var exist = await _repository.CheckConflictAsync<LinkedServerEntity>( e => e.Id == id );
            // A missing server returns 404 before the registration is read.
            if ( !exist )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.LinkServer ) );
            }
            
            // Object not existed check
            var entity = await _repository.GetRegisteredObjectAsync( e => e.Id == objectId, false );
            // A missing registration returns 404 before any sheet checks.
            if ( entity == null )
            {
                return NotFound( _stringLocalizer.GetString( LoggingEvents.NotExist, CoreString.RegisteredObject ) );
            }

            // Fake sheet delete check
            var sheet = await _repository.GetLinkServerObjectFakeSheet( entity );
            // A fake sheet still referenced elsewhere blocks deletion: a non-blank message from
            // CheckSheetReference is returned as 409.
            if ( sheet != null )
            {
                var errorMsg = await _sheetRepository.CheckSheetReference( sheet );
                if ( !string.IsNullOrWhiteSpace( errorMsg ) ) return Conflict( errorMsg );
            }

            //remove fake sheet
            await _sheetRepository.DeleteFakeTemplate( sheet );
            //do the task
            await _repository.DeleteLinkServerObjectRegistration( entity );

            // save
            if ( await _repository.SaveAsync() <= 0 )
            {
                // If the commit writes nothing, 500 is returned and the table or view and any job
                // stay in place.
                return this.ServerError( _stringLocalizer.GetString( LoggingEvents.UpdateServerError, CoreString.Sheet ) );
            }

            // 处理动态链接新建方式冲突
            await _repository.DeleteLinkServerObjectTableView( entity );

            // Only the recurring job in "SyncJob" is removed, and only when the registration was
            // collecting; a queued manual run is left alone.
            if ( entity.Collect )
                await DeleteCollectAsync( entity );
            
            //204
            return NoContent();
        }

        /// <summary>
        /// Unlike the other actions this one carries no DesignerFilterAttribute, so only the
        /// class-level filters apply.
        /// </summary>
        [HttpGet( "supporttype" )]
        public async Task<IActionResult> GetLinkServerSupportType()
        {
            // Returns whatever the repository gives for dicty as JSON.
            var dicty = await _repository.GetLinkServerSupportType();
            return Ok( dicty );
        }

        /// <summary>
        /// Creates or replaces the recurring cron job for one registration. The job and its trigger
        /// both use the registration Id as name in group "SyncJob"; the job data "key" holds the
        /// caller's solution, and RequestRecovery asks Quartz to re-run the job after a recovery or
        /// fail-over.
        /// </summary>
        private async Task UpInsertCollectAsync( LinkServerObjectRegistration entity )
        {
            // The solution comes from the current request's principal, so this needs an
            // authenticated HTTP context.
            var key = ( ( Models.UserPrincipal )HttpContext.User ).Profile.Solution;
            // 判断Job是否开始
            if ( !_scheduler.IsStarted )
                await _scheduler.Start();
            // The key carries the solution, so the job can tell which solution the run belongs to.
            IJobDetail jobDetail = JobBuilder.Create<SyncJob>()
                                             .WithIdentity( entity.Id.ToString(), "SyncJob" )
                                             .UsingJobData( "key", key )
                                             .RequestRecovery()
                                             .Build();

            // 如果已存在相同JobKey 的任务，在处理之
            await DeleteExistJob( jobDetail.Key );

            // StartNow with a cron schedule makes the first firing the next time the cron
            // expression matches from now on; the expression was checked by the caller.
            ITrigger trigger = TriggerBuilder.Create()
                                             .WithIdentity( entity.Id.ToString(), "SyncJob" )
                                             .ForJob( jobDetail )
                                             .StartNow()
                                             .WithCronSchedule( entity.Schedule )
                                             .Build();

            // 任务计划开始
            await _scheduler.ScheduleJob( jobDetail, trigger );
        }

        /// <summary>
        /// Removes the recurring job whose name is the registration Id in group "SyncJob"; jobs in
        /// "manualSyncJob" are not touched, and nothing happens if no job matches.
        /// </summary>
        private async Task DeleteCollectAsync( LinkServerObjectRegistration entity )
        {
            // 判断Job是否开始
            if ( !_scheduler.IsStarted )
                await _scheduler.Start();

            // Job keys in group "SyncJob" are scanned for the name matching the registration Id.
            var syncJob = ( await _scheduler.GetJobKeys( GroupMatcher<JobKey>.GroupEquals( "SyncJob" ) ) )
               .FirstOrDefault( e => e.Name == entity.Id.ToString() );
            // A missing job is normal, for example when collection was never scheduled.
            if ( syncJob != null )
            {
                // 如果已存在相同JobKey 的任务，在处理之
                await DeleteExistJob( syncJob );
            }
        }

        /// <summary>
        /// Queues one immediate sync run for a registration. If a recurring job exists it is
        /// paused, a one-shot job named by the registration Id in group "manualSyncJob" is
        /// scheduled, and the recurring job is resumed.
        /// </summary>
        private async Task StartManualCollectAsync(LinkServerObjectRegistration entity)
        {
            //操作手动执行计划，去唤起正常执行计划
            var solution = ( ( Models.UserPrincipal )HttpContext.User ).Profile.Solution;
            // 判断Job是否开始
            if ( !_scheduler.IsStarted )
                await _scheduler.Start();

            // Same lookup as DeleteCollectAsync, finding the recurring job for this registration,
            // if any.
            var syncJob = (await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("SyncJob"))).FirstOrDefault(e => e.Name == entity.Id.ToString());
            // With no recurring job there is nothing to pause, and the resume step is skipped too.
            if ( syncJob != null )
            {
                // 先停止正在进行的任务计划
                await _scheduler.PauseJob( syncJob );
            }

            // Uses the same job class and "key" data as the recurring job, but in its own group,
            // so both can exist for one registration.
            IJobDetail jobDetail = JobBuilder.Create<SyncJob>()
                                             .WithIdentity( entity.Id.ToString(), "manualSyncJob" )
                                             .UsingJobData( "key", solution )
                                             .RequestRecovery()
                                             .Build();

            // 如果已存在相同JobKey 的任务，在处理之
            await DeleteExistJob( jobDetail.Key );

            // A trigger with only StartNow and no schedule fires once.
            ITrigger trigger = TriggerBuilder.Create()
                                             .WithIdentity( entity.Id.ToString(), "manualSyncJob" )
                                             .StartNow()
                                             .Build();
            

            // 任务计划开始
            await _scheduler.ScheduleJob( jobDetail, trigger);

            // Resumes only the job that was paused above.
            if ( syncJob != null )
            {
                // 再启动正常的任务计划
                await _scheduler.ResumeJob( syncJob );
            }
        }


        /// <summary>
        /// Clears a job key so ScheduleJob can reuse it; Quartz rejects storing a job under a key
        /// that already exists. Nothing happens when the key is absent.
        /// </summary>
        private async Task DeleteExistJob( JobKey jobKey )
        {
            // Only existing jobs are deleted; the trigger cleanup runs only in that case.
            if ( await _scheduler.CheckExists( jobKey ) )
            {
                // 删除已存在的任务
                await _scheduler.DeleteJob( jobKey );

                // remove exist basic old applicant tasks
                var exitList = await _scheduler.GetTriggersOfJob( jobKey );
                // Each trigger returned for the job key is paused and then unscheduled.
                foreach ( var item in exitList )
                {
                    await _scheduler.PauseTrigger( item.Key );
                    // Unscheduling removes the trigger by its key.
                    await _scheduler.UnscheduleJob( item.Key );
                }
            }
        }
    }
}
