/*
 * Tracks which user ids are signed in to each named solution within a category, and enforces a cap
 * on how many are active at once. HashProvider turns a category and solution name into an int key,
 * and _hashBuckets holds one Bucket of per-user timestamps under each key. IdentityAttach checks
 * the cap and records a login, IdentityRefresh records heartbeats and drops expired entries, and
 * the two IdentityDetach overloads remove a single user or whole solutions. All state lives in
 * memory, so a new service instance starts empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
// ReSharper disable InconsistentNaming

namespace Renvevio.Services
{
    public class UserStaticsService : Interfaces.IUserStatics
    {
        private readonly ILogger _logger;
        /// <summary>
        /// An entry counts as active while its WhenRefreshed is less than this span old.
        /// </summary>
        private readonly TimeSpan _tokenLifeSpan = TimeSpan.FromHours(1);
        /// <summary>
        /// Keys are values from _hashProvider, so they are unique across categories.
        /// </summary>
        private readonly ConcurrentDictionary<int, Bucket> _hashBuckets = new ConcurrentDictionary<int, Bucket>();
        private readonly HashProvider _hashProvider = new HashProvider();

        private class HashProvider
        {
            /// <summary>
            /// One map per category, from solution name to key. Names are compared without regard
            /// to case, so "Abc" and "ABC" share a key.
            /// </summary>
            private readonly ConcurrentDictionary<string, int> _cliMapping =
                new ConcurrentDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

            private readonly ConcurrentDictionary<string, int> _desMapping =
                new ConcurrentDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

            private readonly ConcurrentDictionary<string, int> _appMapping =
                new ConcurrentDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

            /// <summary>
            /// Shared by every category and accessed under a lock on itself, since it is not a
            /// concurrent collection.
            /// </summary>
            private readonly HashSet<string> _solutionSet =
                new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            /// <summary>
            /// A single counter feeds all three maps, so no two categories ever receive the same
            /// key.
            /// </summary>
            private int _generation;

            private ConcurrentDictionary<string, int> GetDictionary(int category)
            {
                switch (category)
                {
                    case 1:// 客户端 
                        return _cliMapping;
                    case 2:// DES 
                        return _desMapping;
                    case 4: // API 
                        return _appMapping;
                }
                // Any category other than 1, 2 or 4 has no map.
                return null;
            }

            private int GetNextHashValue() { return Interlocked.Increment(ref _generation); }

            public int GetHash(int category, string value)
            {
                var dict = GetDictionary(category);

                // Every unknown category yields key 0, so such callers all share bucket 0.
                if (dict == null) return 0;

                string canonicalString;


                lock (_solutionSet)
                {
                    if (!_solutionSet.TryGetValue(value, out canonicalString))
                    {
                        // The first spelling seen is kept, and later case variants resolve to it.
                        _solutionSet.Add(value);
                        canonicalString = value;
                    }
                }

                int hashValue;

                if (!dict.TryGetValue(canonicalString, out hashValue))
                {
                    // A name that is new to this category takes the next counter value, starting
                    // from 1.
                    hashValue = GetNextHashValue();
                    dict[canonicalString] = hashValue;
                }

                return hashValue;
            }

            /// <summary>
            /// Returns every key registered for the category, which means one per solution seen. It
            /// returns an empty list for an unknown category.
            /// </summary>
            public IReadOnlyList<int> GetHash(int category) { return GetDictionary(category)?.Values.ToList() ?? Enumerable.Empty<int>().ToList(); }
        }

        private class TimestampedValue
        {
            /// <summary>
            /// Reset on a login, but kept when a live entry is only refreshed.
            /// </summary>
            public DateTime WhenLoaded;

            public DateTime WhenRefreshed;
            /// <summary>
            /// Written by IdentityRefresh heartbeats, which do not touch WhenRefreshed.
            /// </summary>
            public DateTime LastHeartBeat;

            public TimestampedValue() { LastHeartBeat = WhenRefreshed = WhenLoaded = DateTime.UtcNow; }
        }

        private class Bucket
        {
            public readonly ConcurrentDictionary<int, TimestampedValue> Data =
                new ConcurrentDictionary<int, TimestampedValue>();
        }

        public UserStaticsService(ILogger<UserStaticsService> logger) { _logger = logger; }

        /// <summary>
        /// Counts the entries in all of the category's buckets that were refreshed at or after
        /// dateTime, and reports whether that count reaches limit.
        /// </summary>
        private bool ExceedConcurrentLimit(int category, int limit, DateTime dateTime)
        {
            var active = 0;
            var total = 0;
            HashSet<int> result = null;

            var categories = _hashProvider.GetHash(category);
            if (categories.Count > 0)
            {
                total = _hashBuckets.Where(e => categories.Contains(e.Key)).Sum(e => e.Value.Data.Count);
                // Below 100, a user active in several solutions is counted once, and the ids are
                // also logged. At 100 or above, each bucket entry counts separately.
                if (limit < 100)
                {
                    result = new HashSet<int>(
                        _hashBuckets.Where(e => categories.Contains(e.Key)).SelectMany(
                            (p => p.Value.Data.Where(t => t.Value.WhenRefreshed >= dateTime).Select(t => t.Key))));
                    active = result.Count;
                }
                else
                {
                    active = _hashBuckets.Where(e => categories.Contains(e.Key)).Sum(e =>
                        e.Value.Data.Count(t => t.Value.WhenRefreshed >= dateTime));
                }
            }

            var users = result != null ? string.Join(',', result) : string.Empty;
            _logger.LogInformation($"Concurrent check category={category}, limit={limit}, active={active}, total={total}, set={users}");
            return active >= limit;
        }


        public int IdentityAttach(string solution, int category, int id, int limit, bool refresh)
        {
            // limit is total activated users to support login

            if (id <= 0) throw new ArgumentException("id user id should not less equal than 0");
            if (string.IsNullOrEmpty(solution)) throw new ArgumentException("solution should not empty");

            // Calling this registers the solution name if it is new.
            var key = _hashProvider.GetHash(category, solution);

            if (!_hashBuckets.TryGetValue(key, out var bucket))
            {
                bucket = new Bucket();
                _hashBuckets[key] = bucket;
            }


            var result = 0;
            var stamp = DateTime.UtcNow;

            // if user is already attached, consider its normal
            // non stopped refresh request
            
            var userReLogin = bucket.Data.Any() && bucket.Data.TryGetValue(id, out var val) && (val.WhenRefreshed + _tokenLifeSpan > stamp) ? 1 : 0;
            // Refresh calls skip the cap, and so does any negative limit.
            if (!refresh && limit >= 0 && ExceedConcurrentLimit(category, limit + userReLogin, stamp - _tokenLifeSpan))
            {
                // -1 means rejected, and the user is not recorded.
                result = -1;
            }
            else
            {
                // A new entry leaves result at 0. An existing entry sets result to 1 if it was
                // still live and 0 if it had expired.
                bucket.Data.AddOrUpdate(id, new TimestampedValue(), (key, old) =>
                {
                    result = (stamp - old.WhenRefreshed < _tokenLifeSpan ? 1 : 0);

                    // A refresh of a live entry keeps its original WhenLoaded.
                    if (refresh && result != 0)
                    {
                        // only update time stamp if login request
                        // refresh request will refresh old lifetime
                    }
                    else
                    {
                        old.WhenLoaded = stamp;
                    }

                    old.WhenRefreshed = stamp;
                    old.LastHeartBeat = stamp;
                    return old;
                });
            }

            _logger.LogInformation(
                $"user {id} attach to bucket {solution} of category {category} at {DateTime.UtcNow} result in {result}");
            return result;
        }

        /// <summary>
        /// Removes one user from the solution's bucket and always returns 0, whether or not the
        /// user was present.
        /// </summary>
        public int IdentityDetach(string solution, int category, int id)
        {
            var key = _hashProvider.GetHash(category, solution);

            if (_hashBuckets.TryGetValue(key, out var bucket) && bucket != null)
            {
                var removed = bucket.Data.TryRemove(id, out _);
                if (removed)
                {
                    _logger.LogInformation(
                        $"user {id} detach from bucket {solution} of category {category} at {DateTime.UtcNow}");
                }
            }

            return 0;
        }

        /// <summary>
        /// Records a heartbeat for the user, adding an entry if absent, then purges entries in this
        /// bucket that have not been refreshed for over an hour plus five minutes. Returns the
        /// purged ids. If the bucket does not exist, nothing is recorded.
        /// </summary>
        public IReadOnlyList<int> IdentityRefresh(string solution, int category, int id)
        {
            var stales = new List<int>();
            var key = _hashProvider.GetHash(category, solution);

            if (!_hashBuckets.TryGetValue(key, out var bucket) || bucket == null) return stales;

            var stamp = DateTime.UtcNow;
            bucket.Data.AddOrUpdate(id, new TimestampedValue(),
                (key, value) => { value.LastHeartBeat = stamp; return value; });

            // The cutoff is five minutes past token expiry, so recently expired users survive a
            // little longer before removal.
            stamp = stamp.AddMinutes(-5).Subtract(_tokenLifeSpan);

            //gc stale item
            var items = bucket.Data.Where(e => e.Value.WhenRefreshed < stamp);
            stales.AddRange((items.Select(e => e.Key)));
            foreach (var item in stales) bucket.Data.TryRemove(item, out _);

            return stales;
        }

        /// <summary>
        /// Drops the solution's bucket in each of the three categories and returns, per category,
        /// the user ids that bucket held. Categories with no bucket, or an empty one, are left out
        /// of the result.
        /// </summary>
        public IReadOnlyDictionary<int, IReadOnlyCollection<int>> IdentityDetach(string solution)
        {
            var detachIds = new[] {1, 2, 4};

            var detachResult = new Dictionary<int, IReadOnlyCollection<int>>();

            foreach (var detachId in detachIds)
            {
                var key = _hashProvider.GetHash(detachId, solution);

                // The key mapping stays in _hashProvider, so a later attach to the same solution
                // reuses this key.
                if (!_hashBuckets.Remove(key, out var bucket) || !bucket.Data.Any()) continue;
                detachResult[detachId] = bucket.Data.Keys.ToList();
            }

            return detachResult;
        }
    }
}
