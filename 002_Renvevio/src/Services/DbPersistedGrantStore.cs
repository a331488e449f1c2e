/*
 * Keeps IdentityServer persisted grants as documents in one LiteDB collection named "grant", taken
 * from the injected database store on each call. Every method does its work synchronously and
 * returns an already completed Task. Reads and deletes filter by key, subject, client or grant
 * type. The constructor ensures an index on Key, the field that single-grant reads, deletes and
 * the delete-before-insert in StoreAsync match on. Each delete logs how many documents it removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4.Models;
using IdentityServer4.Stores;
using LiteDB;
using Microsoft.Extensions.Logging;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public sealed class DbPersistedGrantStore : IPersistedGrantStore
    {
        private const string GrantCollectionName = "grant";
        private readonly ILogger _logger;
        private readonly ILiteDatabaseStore _store;

        public DbPersistedGrantStore(ILogger<IPersistedGrantStore> logger, ILiteDatabaseStore databaseStore)
        {
            _logger = logger;
            _store = databaseStore;
            // EnsureIndex only creates the index when it is missing, so building this store more
            // than once is harmless.
            _store.Database.GetCollection<PersistedGrant>(GrantCollectionName).EnsureIndex(x => x.Key);
        }

        public Task<IEnumerable<PersistedGrant>> GetAllAsync(string subjectId)
        {
            // A subject with no grants yields an empty sequence, not null.
            return Task.FromResult(_store.Database.GetCollection<PersistedGrant>(GrantCollectionName)
                .Query().Where(x => x.SubjectId == subjectId)
                .ToEnumerable());
        }

        public Task<PersistedGrant> GetAsync(string key)
        {
            // Returns null when no grant has the key; StoreAsync keeps at most one document per
            // key.
            return Task.FromResult(_store.Database.GetCollection<PersistedGrant>(GrantCollectionName)
                .Query().Where(x => x.Key == key)
                .FirstOrDefault());
        }

        public Task RemoveAllAsync(string subjectId, string clientId)
        {
            var deleted = _store.Database.GetCollection<PersistedGrant>(GrantCollectionName)
                .DeleteMany(x => x.SubjectId == subjectId && x.ClientId == clientId);
            // deleted is the number of removed documents; it is zero when nothing matched, and the
            // call still completes normally.
            _logger.LogInformation($"Remove {deleted} grants with subjectId={subjectId},clientId={clientId}");
            return Task.CompletedTask;
        }

        public Task RemoveAllAsync(string subjectId, string clientId, string type)
        {
            var deleted = _store.Database.GetCollection<PersistedGrant>(GrantCollectionName)
                .DeleteMany(x => x.SubjectId == subjectId && x.ClientId == clientId && x.Type == type);
            _logger.LogInformation($"Remove {deleted} grants with subjectId={subjectId},clientId={clientId},type={type}");
            return Task.CompletedTask;
        }

        public Task RemoveAsync(string key)
        {
            var deleted = _store.Database.GetCollection<PersistedGrant>(GrantCollectionName)
                .DeleteMany(x => x.Key == key);
            _logger.LogInformation($"Remove {deleted} grants with key={key}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Any grant already stored under the same key is removed before the insert, so storing
        /// the same key twice leaves one document.
        /// </summary>
        public Task StoreAsync(PersistedGrant grant)
        {
            _store.Database.GetCollection<PersistedGrant>(GrantCollectionName)
                .DeleteMany(x => x.Key == grant.Key);
            // Insert returns the id LiteDB assigned to the new document, which is logged next to
            // the key.
            var bsonId = _store.Database.GetCollection<PersistedGrant>(GrantCollectionName)
                .Insert(grant);
            _logger.LogInformation($"Store grants with key={grant.Key}, bsonId={bsonId}");
            return Task.CompletedTask;
        }
    }
}
