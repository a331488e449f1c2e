/*
 * Declares the operations that a linked-server back end provides. It lists catalogs and objects,
 * tests connections and reads object columns. It creates, updates and deletes the view or table
 * behind a registered object, and adds or removes the server itself.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
    public interface ILinkedServerHelper
    {
        Task<IList<string>> GetLinkServerCatalogs(LinkedServerEntity entity);
        Task<PagingResult<LinkServerObject>> GetLinkServerObjectList(LinkServerObjectPagingRequest request);
        /// <summary>
        /// Item1 of the tuple carries the success flag and Item2 an exception, so callers must read
        /// both fields.
        /// </summary>
        Task<Tuple<bool, Exception>> TestLinkServerConnection(LinkedServerEntity entity);
        Task<Tuple<bool, Exception>> TestDatabaseServerConnection(LinkedServerEntity entity);
        Task<IList<LinkServerObjectColumns>> GetLinkServerObjectColumns(LinkedServerEntity entity, string tableName, string schema);
        Task DeleteLinkServerObjectTableView(LinkServerObjectRegistration entity);
        Task CreateLinkServerObjectDataView(LinkServerObjectRegistration entity);
        Task CreateLinkServerObjectDataTable(LinkServerObjectRegistration entity);
        Task UpdateLinkServerObjectDataView(LinkServerObjectRegistration entity, DataSheetEntity sheet);
        Task UpdateLinkServerObjectDataTable(LinkServerObjectRegistration entity, DataSheetEntity sheet);
        Task UpdateLinkServerObjectCollection(LinkServerObjectRegistration entity);
        /// <summary>
        /// This is the only member returning a connection object, and DbConnection is IDisposable,
        /// so whoever receives it must dispose of it.
        /// </summary>
        DbConnection BuildDatabaseConnection(LinkedServerEntity entity);
        Task AddLinkServerImp(LinkedServerEntity entity);
        Task<bool> DeleteLinkServerImp(LinkedServerEntity entity);
        Task<bool> IsSupportCollectAsync(LinkedServerEntity entity);
        Task<bool> IsSupportLinkServerAsync(LinkedServerEntity entity);
        /// <summary>
        /// The result is keyed by int, so each int code maps to at most one string.
        /// </summary>
        Task<Dictionary<int, string>> GetLinkServerSupportType();
        string GetFormatViewName(LinkServerObjectRegistration entity);
    }

}
