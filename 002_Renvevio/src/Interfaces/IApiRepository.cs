/*
 * Declares the asynchronous contract for two kinds of record on top of IRepositoryBase:
 * ApiServerEntity and ApiCallEntity. Each kind gets paged listing, lookup by expression predicate,
 * add, update and delete. Call records also work with DataSheetEntity objects, and a JToken can be
 * turned into a DataTable. Invoking a call takes both a server and a call and returns the raw
 * HttpResponseMessage.
 */
using System.Data;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Net.Http;

using Newtonsoft.Json.Linq;

using Renvevio.Request;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IApiRepository : IRepositoryBase
    {

        #region Server

        Task<PagingResult<ApiServerEntity>> GetApiListAsync(ApiPagingRequest request);

        Task<ApiServerEntity> GetApiEntityAsync(Expression<System.Func<ApiServerEntity, bool>> predicate);

        Task AddApiServerAsync(ApiServerEntity entity);

        Task DeleteApiServerAsync(ApiServerEntity entity);

        Task UpdateApiServerAsync(ApiServerEntity entity);

        #endregion

        #region Call

        Task<PagingResult<ApiCallEntity>> GetApiCallListAsync(ApiPagingRequest request);

        Task<ApiCallEntity> GetApiCallEntityAsync(Expression<System.Func<ApiCallEntity, bool>> predicate);

        Task AddApiCallAsync(ApiCallEntity entity);

        /// <summary>
        /// Unlike the server update, this one also takes the related DataSheetEntity alongside the
        /// call record.
        /// </summary>
        Task UpdateApiCallAsync(ApiCallEntity entity, DataSheetEntity sheet);

        Task DeleteApiCallAsync(ApiCallEntity entity);

        Task<DataSheetEntity> GetApiCallFakeSheet(ApiCallEntity entity);

        Task DeleteApiCallTableAsync(DataSheetEntity sheet);

        Task<DataTable> CollectionApiCallDataAsync(ApiCallEntity entity, JToken json);

        Task<HttpResponseMessage> InvokeApiCallAsync(ApiServerEntity server, ApiCallEntity call);

        #endregion

    }
}
