/*
 * Declares credential records keyed by user id, target and CredentialType: creation, validation,
 * removal and updates. Lookup, deletion and bulk update also come in expression-based variants. It
 * inherits IDisposable, so whoever holds an instance is responsible for disposing it.
 */
using System;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Collections.Generic;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{

    public interface ICredentialRepository : IRepositoryBase, IDisposable
    {
        TimeSpan IntervalSpan(TimeSpanType type);

        Task<CredentialEntity> Get(Expression<Func<CredentialEntity, bool>> predicate);

        Task Delete(CredentialEntity entity);

        Task DeleteAsync(Expression<Func<CredentialEntity, bool>> predicate);

        Task<string> Add(int uid, int target, CredentialType type);

        /// <summary>
        /// When omitted, threshold is default(TimeSpan), which is zero; the shorter Add overload
        /// returns only a string instead of the entity.
        /// </summary>
        Task<CredentialEntity> Add(int uid, int target, CredentialType type, string value, TimeSpan threshold = default);

        Task<bool> TryDelete(int uid, int target, CredentialType type);

        Task<bool> ValidateAndRemove(int uid, int target, CredentialType type, string credential);

        Task<string> Validate(int uid, int target, CredentialType type, TimeSpan timeSpan = default);

        Task DeleteCredential(int uid, string credential);

        /// <summary>
        /// The new values are given as an expression mapping an entity to an entity, not as a
        /// modified instance.
        /// </summary>
        Task UpdateCredential(Expression<Func<CredentialEntity, bool>> predicate, Expression<Func<CredentialEntity, CredentialEntity>> update);

        Task<int> DeleteCredential(Expression<Func<CredentialEntity, bool>> predicate);

        Task Add(int uid, ICollection<int> target, CredentialType type);

    }

}
