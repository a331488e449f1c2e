/*
 * Declares asynchronous data access for messages: paged listing, single lookup, status and
 * send-status updates, deletion, marking, and a DataTable query that also takes the caller's
 * UserContext; it extends IRepositoryBase.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
    public interface IMessageRepository:IRepositoryBase
    {
        Task<PagingResult<MessageEntity>> GetMessageListAsync(MessagePagingRequest request);
        Task<MessageEntity> GetMessageAsync(string id);
        Task UpdateMessageStatusAsync(MessageEntity entity);
        Task DeleteMessageAsync(int uid, IList<string> list);
        Task<DataTable> GetMessageDataAsync(MessageEntity entity, UserContext profile);
        Task UpdateMessageSendStatus(IEnumerable<KeyValuePair<string, int>> enumerable);
        /// <summary>
        /// Takes a read-only collection of string ids together with a markall flag; the declaration
        /// leaves how the two interact to implementations.
        /// </summary>
        Task MarkMessageAsync(int uid, IReadOnlyCollection<string> list, bool markall);
    }
}
