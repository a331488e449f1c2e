/*
 * Repository contract for InformationEntity records, covering expression-filtered paged listing,
 * lookup by id, add, update, sequence update, delete and state patching. Its parse, compress,
 * decompress and reverse methods follow the same expression workflow as the data spec entities.
 * Two execute methods run an entity within an IWorkScope.
 */
using System;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;
using System.Linq.Expressions;

namespace Renvevio.Interfaces
{
    public interface IInformationRepository : IRepositoryBase
    {
        Task<PagingResult<InformationEntity>> GetInformationListAsync(Expression<Func<InformationEntity, bool>> expression,
            InformationPagingRequest request);

        /// <summary>
        /// When omitted, tracking defaults to false.
        /// </summary>
        Task<InformationEntity> GetInformationEntityAsync(int id, bool tracking = false);

        Task SynchronizeUpdateEntityAsync(InformationEntity entity);

        Task AddInformationAsync(InformationEntity entity);

        Task DeleteInformationAsync(InformationEntity entity);

        Task UpdateInformationAsync(InformationEntity entity);

        Task UpdateInformationSeqAsync(InformationEntity entity);

        /// <summary>
        /// Patches by id and an int state, without needing a loaded entity.
        /// </summary>
        Task PatchInformationAsync(int id, int state);

        /// <summary>
        /// If part is omitted, it is (int)ExpressionPart.All.
        /// </summary>
        Task DecompressEntityAsync(InformationEntity entity, int part = (int)ExpressionPart.All);
        Task ReverseInformationEntityAsync(InformationEntity entity, IExpressionTreeReverseTranslator translator);

        Task<string> ParseEntityAsync(InformationEntity entity);
        Task CompressEntityAsync(InformationEntity entity);

        Task<string> CheckInformationEntityAstCommandAsync(InformationEntity entity, UserContext profile);
        Task ExecuteInformationEntityAstAsync(InformationEntity entity, IWorkScope workScope);
        Task ExecuteInformationEntityAsync(InformationEntity entity, IWorkScope workScope);
    }
}
