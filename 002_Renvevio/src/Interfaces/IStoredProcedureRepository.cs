/*
 * Declares persistence for stored procedure definitions: fetch by id with optional change
 * tracking, add, update, sequence update, patch, delete, paged lists of procedures and parameters,
 * and invocation.
 */
using Renvevio.DomainModels;
using Renvevio.Request;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
     public interface IStoredProcedureRepository:IRepositoryBase
    {
        Task<StoredProcedureEntity> GetStoredProcedure(int id,bool tracking=false);         
        Task AddStoredProcedure(StoredProcedureEntity entity);
        Task DeleteStoredProcedure(StoredProcedureEntity entity);
        Task UpdateStoredProcedure(StoredProcedureEntity entity);
        Task UpdateStoredProcedureSeq(StoredProcedureEntity entity);
        Task PatchStoredProcedure(StoredProcedureEntity entity);
        Task<PagingResult<StoredProcedureParamEntity>> GetStoredProcedureParam(StoredProcedurePagingRequest request);
        Task<PagingResult<StoredProcedureEntity>> GetStoredProcedureList(StoredProcedurePagingRequest request);
        /// <summary>
        /// Patches by id and an integer state, unlike the entity-based PatchStoredProcedure.
        /// </summary>
        Task PatchStoredProcedureAsync(int id,int state);        
        /// <summary>
        /// This overload takes a template id, JSON data and a user context and returns no value.
        /// The work-scope overload returns a string.
        /// </summary>
        Task InvokeStoredProcedureAsync(StoredProcedureEntity entity, int templateId, JObject data,UserContext profile);
        Task<string> InvokeStoredProcedureAsync(StoredProcedureEntity entity, IWorkScope workScope);
    }
}
