/*
 * Issues, checks and removes short-lived credentials stored as CredentialEntity rows through
 * Entity Framework Core. Token credentials are random GUIDs handed back to the caller, while the
 * row keeps only a hex digest of the token plus the per-machine salt, and ValidateAndRemove and
 * DeleteCredential rebuild that digest the same way to find the row. Value credentials store the
 * given or a random string as is. Adds and removes through the base class or the DbSet take effect
 * when the context saves, while the Z.EntityFramework.Plus batch calls run in the database at
 * once. Static state (the span table, DefaultThreshold, the salt) is built once in the static
 * constructor.
 */
#region

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;

using Z.EntityFramework.Plus;

#endregion

namespace Renvevio.Repository
{
    public class CredentialRepository : RepositoryBase, ICredentialRepository
    {
        /// <summary>
        /// Lookup table from TimeSpanType to a fixed span, filled once by the static constructor
        /// and only read afterwards.
        /// </summary>
        private static readonly Dictionary<TimeSpanType, TimeSpan> TimeSpans;
        /// <summary>
        /// Salt appended to every token before hashing. It is derived from the OS version and
        /// processor count only, so it stays the same across restarts and processes of a machine.
        /// </summary>
        private static readonly string DisturbanceFactor;
        /// <summary>
        /// Created per repository from the factory with the name "SHA1" and used by every token
        /// hash here; Dispose releases it.
        /// </summary>
        private readonly System.Security.Cryptography.HashAlgorithm _hashAlgorithm;
        private readonly Encoding _encoding;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly ICryptographyAlgorithmFactory _cryptographyAlgorithmFactory;
        /// <summary>
        /// Lifetime given to token credentials and the fallback lifetime of value credentials; the
        /// static constructor sets it to HalfWorkingDay, four hours. It is public and writable, so
        /// a change affects every instance.
        /// </summary>
        public static TimeSpan DefaultThreshold;

        private static TimeSpan NaturalHour => TimeSpan.FromHours(1);

        private static TimeSpan HalfWorkingDay => TimeSpan.FromHours(4);

        private static TimeSpan WorkingDay => TimeSpan.FromHours(8);

        private static TimeSpan HalfNaturalDay => TimeSpan.FromHours(12);

        private static TimeSpan NaturalDay => TimeSpan.FromHours(24);

        private static TimeSpan NaturalWeek => TimeSpan.FromDays(7);

        /// <summary>
        /// A month is taken as a flat 30 days, not a calendar month.
        /// </summary>
        private static TimeSpan NaturalMonth => TimeSpan.FromDays(30);

        public CredentialRepository(ILogger<CredentialRepository> logger,
            IStringLocalizer stringLocalizer, IDbContextProvider provider, ICryptographyAlgorithmFactory cryptographyAlgorithmFactory)
            : base(logger, provider)
        {
            _stringLocalizer = stringLocalizer;
            _cryptographyAlgorithmFactory = cryptographyAlgorithmFactory;
            // The same algorithm instance is reused for all hashing in this repository, so the
            // three hashing paths stay identical.
            _hashAlgorithm = cryptographyAlgorithmFactory.CreateHashAlgorithm("SHA1");
            _encoding = Encoding.UTF8;
        }

        static CredentialRepository()
        {
            TimeSpans = new Dictionary<TimeSpanType, TimeSpan>
                        {
                            { TimeSpanType.OneHour, NaturalHour },
                            { TimeSpanType.HalfWorkingDay, HalfWorkingDay },
                            { TimeSpanType.WorkingDay, WorkingDay },
                            { TimeSpanType.HalfNaturalDay, HalfNaturalDay },
                            { TimeSpanType.NaturalDay, NaturalDay },
                            { TimeSpanType.NaturalWeek, NaturalWeek },
                            { TimeSpanType.NaturalMonth, NaturalMonth }
                        };
            // Four hours: a token issued at 10:00 UTC expires at 14:00 UTC.
            DefaultThreshold = HalfWorkingDay;
            var str = Environment.OSVersion.ToString();
            var n = Environment.ProcessorCount;
            // A fixed fold of the text, not string.GetHashCode, which is randomized per process on
            // .NET Core: tokens issued before a restart still validate after it.
            var f = (str + n).Aggregate(17, (h, c) => unchecked(h * 31 + c));
            DisturbanceFactor = f.ToString();
        }

        /// <summary>
        /// Resolves the span through the table built in the static constructor.
        /// </summary>
        public TimeSpan IntervalSpan(TimeSpanType type)
        {
            var span = DefaultThreshold;
            TimeSpans.TryGetValue(type, out span);
            return span;
        }

        public async Task<CredentialEntity> Get(System.Linq.Expressions.Expression<Func<CredentialEntity, bool>> predicate)
        {
            // Newest CreateDate first, so with several matches the most recently created one is
            // returned; it is not tracked, so changes to it are not saved.
            return await CurrentContext.Set<CredentialEntity>().AsNoTracking().OrderByDescending(e => e.CreateDate).Where(predicate)
                .FirstOrDefaultAsync();
        }

        public async Task Delete(CredentialEntity entity)
        {
            // Only marks the entity for removal through the base class; nothing is written until
            // the context saves.
            Remove(entity);
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Delete credential entity, entity.id=" + entity.Id);
            await Task.CompletedTask;
        }

        public async Task DeleteAsync(System.Linq.Expressions.Expression<Func<CredentialEntity, bool>> predicate)
        {
            // Projects only the Id into stub entities so removal does not load whole rows; an
            // empty match skips RemoveRange but is still logged.
            var range = await CurrentContext.Set<CredentialEntity>().Where(predicate).Select(e => new CredentialEntity {Id = e.Id})
                .ToListAsync();
            if (range.Any())
                RemoveRange(range);
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"Delete credential, predicate={predicate},range={string.Join(',', range.Select(e => e.Id))}");
        }

        /// <summary>
        ///     add privilege credential with crediential
        /// </summary>
        public async Task<string> Add(int uid, int target, CredentialType type)
        {
            var dt = DateTime.UtcNow;
            // The conflict check is skipped only for a login-state credential with target 0. For
            // example, target 0 with LoginState goes straight to issuing, while target 5 with
            // LoginState is checked.
            if (target != 0 || type != CredentialType.LoginState)
            {
                var typeValue = (int) type;
                // Another user's unexpired credential for the same target and type blocks issuing,
                // and the method then returns null instead of a token. The same user's own
                // credentials never block.
                var any = await CurrentContext.Set<CredentialEntity>().AsNoTracking().Where(e => e.UserId != uid
                                                                          && e.Target == target && e.Type == typeValue
                                                                          && e.ExpiredDate > dt)
                                              .AnyAsync();
                if (any)
                    return null;
            }

            // The "N" format gives 32 hex digits without dashes; validation normalises input to
            // the same format before hashing.
            var credential = Guid.NewGuid().ToString("N");
            var bytes = _encoding.GetBytes(credential + DisturbanceFactor);
            bytes = _hashAlgorithm.ComputeHash(bytes);

            var entity = new CredentialEntity
                         {
                             UserId = uid,
                             Target = target,
                             Type = (int) type,
                             Hash = BitConverter.ToString(bytes).Replace("-", string.Empty),
                             CreateDate = dt,
                             ExpiredDate = dt.Add(DefaultThreshold)
                         };
            await AddAsync(entity);
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"Add credential uid={uid},type={type},target={target},time={dt}");
            // The plain token is returned once; the caller must keep it, since only its digest is
            // stored.
            return credential;
        }

        /// <summary>
        ///     add normal credential with value
        /// </summary>
        public async Task<CredentialEntity> Add(int uid, int target, CredentialType type, string value, TimeSpan threshold)
        {
            var dt = DateTime.UtcNow;
            // A zero TimeSpan, the default, means no lifetime was given, so the four-hour default
            // is used.
            if (threshold == default)
                threshold = DefaultThreshold;
            // A null or empty value is replaced by a 32-character random string from the factory.
            // Unlike tokens, the value is stored unhashed in Hash.
            if (string.IsNullOrEmpty(value))
                value = _cryptographyAlgorithmFactory.RandomString(32);
            var entity = new CredentialEntity
                         {
                             UserId = uid,
                             Target = target,
                             Type = (int)type,
                             Hash = value,
                             CreateDate = dt,
                             ExpiredDate = dt.Add(threshold)
                         };
            await AddAsync(entity);
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"Add credential uid={uid},type={type},target={target},time={dt}");
            // The entity itself is returned so the caller can read the generated value and expiry.
            return entity;
        }

        public async Task<bool> TryDelete(int uid, int target, CredentialType type)
        {
            var typeValue = (int) type;
            // A batch delete: it runs in the database at once without SaveChanges and removes
            // expired and unexpired rows alike.
            var result = await CurrentContext.Set<CredentialEntity>().AsQueryable().Where(e => e.UserId == uid
                                                                                      && e.Target == target
                                                                                      && e.Type == typeValue)
                                             .DeleteAsync();
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"Delete credential uid={uid},type={type},target={target},time={DateTime.UtcNow},result={result}");
            // True when at least one row was deleted.
            return result > 0;
        }


        public async Task<bool> ValidateAndRemove(int uid, int target, CredentialType type, string credential)
        {
            CredentialEntity entity = null;
            var result = false;
            // TryParse accepts dashed, braced and plain forms; re-emitting with "N" makes each
            // form hash to the digest stored by Add. Input that is not a GUID skips the lookup and
            // returns false.
            if (Guid.TryParse(credential, out var guid))
            {
                var bytes = _encoding.GetBytes(guid.ToString("N") + DisturbanceFactor);
                bytes = _hashAlgorithm.ComputeHash(bytes);
                var hash = BitConverter.ToString(bytes).Replace("-", string.Empty);
                var dt = DateTime.UtcNow;

                var typeValue = (int) type;
                // The match needs the same digest, user, target and type and an expiry after now,
                // so an expired or foreign token fails.
                entity = await CurrentContext.Set<CredentialEntity>().AsNoTracking()
                                             .Where(e => e.Hash == hash && e.UserId == uid && e.Target == target
                                                                        && e.Type == typeValue
                                                                        && e.ExpiredDate > dt).FirstOrDefaultAsync();
                if (entity != null)
                {
                    // The untracked entity is attached and marked deleted, so a token succeeds
                    // once per save; the row is removed when the context saves.
                    CurrentContext.Set<CredentialEntity>().Remove(entity);
                    result = true;
                }
            }

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation(
                    $"Validate credential uid={uid},type={type},target={target},result={result}");
            return result;
        }

        public async Task<string> Validate(int uid, int target, CredentialType type, TimeSpan timeSpan = default)
        {
            string error = null;
            // Moves "now" forward by timeSpan, so the credential must stay valid at least that
            // much longer. With timeSpan of one hour, a credential expiring in 30 minutes counts
            // as missing.
            var dt = DateTime.UtcNow.Add(timeSpan);
            var typeValue = (int) type;
            // The newest unexpired credential for the target and type is chosen regardless of
            // user; its owner is compared with uid below.
            var result = await CurrentContext.Set<CredentialEntity>().AsNoTracking().Where(e => e.Target == target
                                                                                      && e.Type == typeValue
                                                                                      && e.ExpiredDate > dt)
                                             .OrderByDescending(e => e.CreateDate)
                                             .FirstOrDefaultAsync();

            // A null return means the check passed; every other outcome returns a localized
            // message.
            if (result == null)
            {
                switch (type)
                {
                    // An Admin type with no credential returns no error, unlike the other types.
                    case CredentialType.Admin:
                        break;

                    case CredentialType.ChangeEmail:
                        error = _stringLocalizer.GetString(LoggingEvents.NoCredentialWithTarget,
                            CoreString.Email);
                        break;
                    case CredentialType.Resetpwd:
                        error = _stringLocalizer.GetString(LoggingEvents.NoCredentialWithTarget,
                            CoreString.Credential);
                        break;
                    case CredentialType.RegisterActivation:
                        error = _stringLocalizer.GetString(LoggingEvents.NoCredentialWithTarget,
                            CoreString.Email);
                        break;
                    case CredentialType.ExportData:
                        error = _stringLocalizer.GetString(LoggingEvents.NoCredentialWithTarget,
                            CoreString.OpObjectExport);
                        break;
                    case CredentialType.ExportFull:
                        error = _stringLocalizer.GetString(LoggingEvents.NoCredentialWithTarget,
                            CoreString.OpObjectExport);
                        break;
                    case CredentialType.ImportData:
                        error = _stringLocalizer.GetString(LoggingEvents.NoCredentialWithTarget,
                            CoreString.OpObjectImport);
                        break;
                    default:
                        error = _stringLocalizer.GetString(LoggingEvents.NoCredential);
                        break;
                }
            }
            else if (result.UserId != uid)
            {
                // If no user row matches, name stays null and is passed to the message as null.
                var name = await CurrentContext.Set<UserEntity>().AsNoTracking().Where(e => e.Id == result.UserId)
                                               .Select(e => e.Name).FirstOrDefaultAsync();
                error = _stringLocalizer.GetString(LoggingEvents.LockConflict, name);
            }

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation(
                    $"Validate credential uid={uid},type={type},target={target},entity.id={result?.Id},entity.uid={result?.UserId},error={error}");
            return error;
        }

        public async Task DeleteCredential(int uid, string credential)
        {
            var resHash = string.Empty;
            var result = string.Empty;
            // Input that is not a GUID deletes nothing and logs an empty hash and list.
            if (Guid.TryParse(credential, out var guid))
            {
                var bytes = _encoding.GetBytes(guid.ToString("N") + DisturbanceFactor);
                bytes = _hashAlgorithm.ComputeHash(bytes);
                resHash = BitConverter.ToString(bytes).Replace("-", string.Empty);
                // Matches on digest and user only, so every target sharing this token is removed,
                // such as the rows written by the batch Add.
                var response = await CurrentContext.Set<CredentialEntity>().AsQueryable().Where(e => e.Hash == resHash && e.UserId == uid)
                                                   .Select(e => new CredentialEntity {Id = e.Id}).ToListAsync();
                RemoveRange(response);
                result = string.Join(',', response.Select(e => e.Id));
            }

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"Delete credential,uid={uid},hash={resHash},list={result}");
            await Task.CompletedTask;
        }

        public async Task UpdateCredential(System.Linq.Expressions.Expression<Func<CredentialEntity, bool>> predicate,
            System.Linq.Expressions.Expression<Func<CredentialEntity, CredentialEntity>> update)
        {
            // The count runs first, so the batch update is skipped when nothing matches; the
            // logged result is the update's affected-row count.
            var query = CurrentContext.Set<CredentialEntity>().AsQueryable().Where(predicate);
            var count = await query.CountAsync();
            if (count > 0)
                count = await query.UpdateAsync(update);
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"Update credentials,time={DateTime.UtcNow},result={count}");
        }


        public async Task<int> DeleteCredential(System.Linq.Expressions.Expression<Func<CredentialEntity, bool>> predicate)
        {
            var query = CurrentContext.Set<CredentialEntity>().AsQueryable().Where(predicate);
            var count = await query.CountAsync();
            // The synchronous batch delete of Z.EntityFramework.Plus runs in the database at once;
            // the returned count is the number of rows it removed.
            if (count > 0)
                count = query.Delete();
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"Delete credentials,time={DateTime.UtcNow},result={count}");
            return count;
        }
        public async Task Add(int uid, ICollection<int> target, CredentialType type)
        {
            var dt = DateTime.UtcNow;
            // One token and one digest serve all targets, so the same token later matches each of
            // these rows.
            var credential = Guid.NewGuid().ToString("N");
            var bytes = _encoding.GetBytes(credential + DisturbanceFactor);
            bytes = _hashAlgorithm.ComputeHash(bytes);
            // Distinct drops duplicate targets, so a list of 3, 3 and 7 adds two rows, while the
            // log line lists the targets as given.
            foreach (var t in target.Distinct())
            {
                var entity = new CredentialEntity
                             {
                                 UserId = uid,
                                 Target = t,
                                 Type = (int) type,
                                 Hash = BitConverter.ToString(bytes).Replace("-", string.Empty),
                                 CreateDate = dt,
                                 ExpiredDate = dt.Add(DefaultThreshold)
                             };
                await AddAsync(entity);
            }
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"Add credential,uid={uid},type={type},target={string.Join(',', target)}");
        }

        public void Dispose()
        {
            // Releases the hash algorithm; the repository must not hash after this call.
            _hashAlgorithm.Dispose();
        }
    }
}
