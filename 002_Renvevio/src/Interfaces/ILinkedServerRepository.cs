/*
 * Declares the persistence side of linked servers and the objects registered on them. It covers
 * paged server and object lists, adding, updating and deleting servers, registering objects, and
 * the catalog, column, connection-test and view/table operations that ILinkedServerHelper also
 * declares. Through IRepositoryBase, an implementation must also provide the generic entity, save
 * and log members.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{

    public interface ILinkedServerRepository : IRepositoryBase
    {
        Task<PagingResult<LinkedServerEntity>> GetLinkServerListAsync(LinkServerPagingRequest request);
        /// <summary>
        /// Finds one registration by a predicate expression, and tracking defaults to false, like
        /// the tracking flag on IRepositoryBase.GetEntityAsync.
        /// </summary>
        Task<LinkServerObjectRegistration> GetRegisteredObjectAsync(Expression<Func<LinkServerObjectRegistration,bool>> predicate,bool tracking=false);
        Task AddLinkServer(LinkedServerEntity entity);
        Task UpdateLinkServer(LinkedServerEntity entity);
        Task DeleteLinkServer(LinkedServerEntity entity);
        Task<IList<string>> GetLinkServerCatalogs(LinkedServerEntity entity);
        /// <summary>
        /// Has the same shape as GetLinkServerCatalogs, taking the server entity and returning a
        /// list of strings, but ILinkedServerHelper does not declare it.
        /// </summary>
        Task<IList<string>> GetDatabaseServerCatalogs(LinkedServerEntity entity);
        Task<PagingResult<LinkServerObject>> GetLinkServerObjectList(LinkServerObjectPagingRequest request);
        Task<Tuple<bool, Exception>> TestLinkServerConnection(LinkedServerEntity entity);
        Task<Tuple<bool, Exception>> TestDatabaseServerConnection(LinkedServerEntity entity);
        Task<IList<LinkServerObjectColumns>> GetLinkServerObjectColumns(LinkedServerEntity entity, string tableName,string schema);
        /// <summary>
        /// Returns a DataSheetEntity for a registration, the same type that the Update members
        /// below take as their sheet argument.
        /// </summary>
        Task<DataSheetEntity> GetLinkServerObjectFakeSheet(LinkServerObjectRegistration entity);
        /// <summary>
        /// enableDataView is an optional Func&lt;bool&gt; that defaults to null, so the caller can
        /// supply the decision as a delegate rather than a fixed bool.
        /// </summary>
        Task AddLinkServerObjectRegistration(LinkServerObjectRegistration entity, Func<bool> enableDataView=null);
        /// <summary>
        /// Pairs the registration with a DataSheetEntity, as UpdateLinkServerObjectDataView and
        /// UpdateLinkServerObjectDataTable do.
        /// </summary>
        Task UpdateLinkServerObjectRegistration(LinkServerObjectRegistration entity,DataSheetEntity dataSheet);
        Task DeleteLinkServerObjectRegistration(LinkServerObjectRegistration entity);
        Task DeleteLinkServerObjectTableView(LinkServerObjectRegistration entity);
        Task CreateLinkServerObjectDataView(LinkServerObjectRegistration entity);
        Task CreateLinkServerObjectDataTable(LinkServerObjectRegistration entity);
        Task UpdateLinkServerObjectDataView(LinkServerObjectRegistration entity, DataSheetEntity sheet);
        Task UpdateLinkServerObjectDataTable(LinkServerObjectRegistration entity, DataSheetEntity sheet);
        Task UpdateLinkServerObjectCollection(LinkServerObjectRegistration entity);
        Task<bool> IsSupportCollectAsync(LinkedServerEntity entity);
        Task<bool> IsSupportLindServerAsync(LinkedServerEntity entity);
        Task<Dictionary<int, string>> GetLinkServerSupportType();
    }
}
